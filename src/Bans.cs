/*
 * Keeps a list of ban records, each holding who issued the ban, the reason, timing values, a
 * player name and a set of machine identifiers, and stores the whole list in one binary file.
 * SerializeRaw writes the record count and then each record's fields in a fixed order through
 * BinarySerialization. DeserializeRaw reads them back in that same order, so any field added,
 * removed or reordered must change in both methods together. A missing or unreadable file loads as
 * an empty Bans instead of raising an error.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using GrowaloneServerV1;
using GrowaloneXNAEdition;

namespace GrowaloneServerV1 {
	public class BannedPlayer {
		public string bannedBy = "";
		public string banReason = "";

		public long bannedAt;
		public long banDuration;
		public bool willExpire = false;

		public string playerName = "";

		public string userName = "";
		public string machineName = "";
		public string machineGuid = "";
		/// <summary>
		/// Starts as an empty array rather than null because SerializeRaw reads its Length for
		/// every record.
		/// </summary>
		public string[] MacAddrs = new string[0];
		public string DiskSerial = "";
		public string CpuId = "";
		public string UniqueId = "";
		public string MonitorID = "";
		public string VideoID = "";
		public string PrimaryHash = "";
		public string MotherboardSerial = "";
	}

	public class Bans {
		public List<BannedPlayer> bannedPlayerList = new List<BannedPlayer>();

		public void SerializeRaw() {
			var bs = new BinarySerialization();
			bs.AddInt(bannedPlayerList.Count);
			for (int i = 0; i < bannedPlayerList.Count; i++) {
				var bannedPlayer = bannedPlayerList[i];
				bs.AddLong(bannedPlayer.bannedAt);
				bs.AddLong(bannedPlayer.banDuration);
				bs.AddBool(bannedPlayer.willExpire);
				bs.AddString(bannedPlayer.bannedBy);
				bs.AddString(bannedPlayer.banReason);
				bs.AddString(bannedPlayer.playerName);
				bs.AddString(bannedPlayer.userName);
				bs.AddString(bannedPlayer.machineName);
				bs.AddString(bannedPlayer.machineGuid);
				// The address count goes first so the reader knows how many strings follow; a
				// record with no addresses writes just a zero.
				bs.AddInt(bannedPlayer.MacAddrs.Length);
				for (int j = 0; j < bannedPlayer.MacAddrs.Length; j++) {
					bs.AddString(bannedPlayer.MacAddrs[j]);
				}
				bs.AddString(bannedPlayer.DiskSerial);
				bs.AddString(bannedPlayer.CpuId);
				bs.AddString(bannedPlayer.UniqueId);
				bs.AddString(bannedPlayer.MonitorID);
				bs.AddString(bannedPlayer.VideoID);
				bs.AddString(bannedPlayer.PrimaryHash);
				bs.AddString(bannedPlayer.MotherboardSerial);
			}
			// Rewrites the whole file from the current list on every call; the relative path
			// resolves against the working directory.
			File.WriteAllBytes("content/banned_players.bin", bs.buffer);
		}

		public static Bans DeserializeRaw() {
			byte[] buff = null;
			// Any read failure, including a missing file, is caught here and treated as having no
			// bans.
			try {
				buff = File.ReadAllBytes("content/banned_players.bin");
			} catch {
				return new Bans();
			}
			var bd = new BinaryDeserialization();
			bd.buffer = buff; bd.pos = 0;
			Bans bans = new Bans();
			// Parsing sits outside the try, so a truncated or corrupt file throws from the reader
			// instead of returning an empty list.
			var count = bd.GetInt();
			for (int i = 0; i < count; i++) {
				var bannedPlayer = new BannedPlayer();
				bannedPlayer.bannedAt = bd.GetLong();
				bannedPlayer.banDuration = bd.GetLong();
				bannedPlayer.willExpire = bd.GetBool();
				bannedPlayer.bannedBy = bd.GetString();
				bannedPlayer.banReason = bd.GetString();

				bannedPlayer.playerName = bd.GetString();

				bannedPlayer.userName = bd.GetString();
				bannedPlayer.machineName = bd.GetString();
				bannedPlayer.machineGuid = bd.GetString();
				// Mirrors the count-then-strings layout written by SerializeRaw.
				var macAddrCount = bd.GetInt();
				bannedPlayer.MacAddrs = new string[macAddrCount];
				for (int j = 0; j < macAddrCount; j++) {
					bannedPlayer.MacAddrs[j] = bd.GetString();
				}
				bannedPlayer.DiskSerial = bd.GetString();
				bannedPlayer.CpuId = bd.GetString();
				bannedPlayer.UniqueId = bd.GetString();
				bannedPlayer.MonitorID = bd.GetString();
				bannedPlayer.VideoID = bd.GetString();
				bannedPlayer.PrimaryHash = bd.GetString();
				bannedPlayer.MotherboardSerial = bd.GetString();
				bans.bannedPlayerList.Add(bannedPlayer);
			}
			return bans;
		}
	}
}
