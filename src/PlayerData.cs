/*
 * Holds one player's session state and saved profile, with two binary layouts. SerializeForSaving
 * and DeserializeForSaving define the player file, so they must write and read the same fields in
 * the same order. The inventory is embedded by appending Inventory.SerializeRaw and read back by
 * passing the same reader to Inventory.DeserializeRaw. SerializeRaw writes a shorter block of
 * appearance and stats fields, and LoadFile and SaveFile map a player name to a file under
 * players/.
 */
using System;
using System.IO;
using System.Text;
using GrowaloneXNAEdition;

namespace GrowaloneServerV1 {
	public class PlayerData {
		public string PlayerName {
			get {
				return name;
			}
		}
		public string currentWorld = "EXIT";
		public string wantsToBuyThis = "";

		public int netID;
		public string name = "";
		public string displayName = "";

		public string UserName = "";
		public string MachineName = "";
		public string MachineGuid = "";
		public string[] MacAddrs = new string[0];
		public string DiskSerial = "";
		public string CpuId = "";
		public string UniqueId = "";
		public string MonitorID = "";
		public string VideoID = "";
		public string PrimaryHash = "";
		public string MotherboardSerial = "";
		public string HashedPassword = "";
		public string savedContactInfo = "";

		public Inventory inventory = new Inventory(false);
		/// <summary>
		/// Defaults to 8; a stored 0 becomes 8 on load and before SerializeRaw writes it.
		/// </summary>
		public int BackPackSlotsUpgraded = 8;

		public float x;
		public float y;

		public bool facesRight;
		public bool isIn;

		public bool isUsingAndroid;
		public bool isGuest;

		public int wantsToPlaceLockAtX;
		public int wantsToPlaceLockAtY;
		public int wantsToPlaceLockOfThisKind;
		public long lastPlacedALockAt;

		public int userID;
		public int rankLevel;

		public int WingCloth;
		public int PetsCloth;
		public int MaskCloth;
		public int ExtraCloth;
		public byte TotalExperience;
		public int Gems;
		public byte Stars;
		public bool isPlayerBig;
		public byte Set_ID;
		public int Level;
		public int EnemyPoints;

		public long lastMoveAt;
		public long lastChatMsgAt;
		public long lastBroadcastAt;

		public int cheatCount = 0;

		public bool isDead = false;

		public bool isGhostMode = false;
		public bool isInvisible = false;

		/// <summary>
		/// These fields appear in neither binary layout below, so their values exist only for the
		/// session.
		/// </summary>
		[NonSerialized]
		public string usernameEntered = "";
		[NonSerialized]
		public string passwordEntered = "";
		[NonSerialized]
		public string passConfEntered = "";
		[NonSerialized]
		public string contactInfoEntered = "";

		[NonSerialized]
		public bool hasAcceptedGDPR = false;

		public GameUpdatePacket packetForUseDoorLater;

		public static PlayerData DeserializeForSaving(byte[] b) {
			PlayerData data = new PlayerData();
			// The reader's pos starts at 0, the field's default value.
			BinaryDeserialization ds = new BinaryDeserialization();
			ds.buffer = b;
			data.userID = ds.GetInt();
			// The inventory block sits between userID and the clothing shorts, and reading it
			// leaves pos at the first clothing value.
			data.inventory = Inventory.DeserializeRaw(ds);
			// Clothing, Level, EnemyPoints and the backpack size are stored as shorts, so values
			// outside -32768 to 32767 wrap when saved.
			data.WingCloth = ds.GetShort();
			data.PetsCloth = ds.GetShort();
			data.MaskCloth = ds.GetShort();
			data.ExtraCloth = ds.GetShort();
			data.TotalExperience = ds.GetByte();
			data.name = ds.GetString();
			data.Gems = ds.GetInt();
			// Reads and assigns in one step, then replaces 0 with 8 so a missing upgrade count
			// never loads as zero slots.
			if ((data.BackPackSlotsUpgraded = ds.GetShort()) == 0) {
				data.BackPackSlotsUpgraded = 8;
			}
			data.Stars = ds.GetByte();
			data.isPlayerBig = ds.GetBool();
			data.Set_ID = ds.GetByte();
			data.Level = ds.GetShort();
			data.EnemyPoints = ds.GetShort();
			data.HashedPassword = ds.GetString();
			data.savedContactInfo = ds.GetString();
			data.rankLevel = ds.GetInt();
			return data;
		}

		public byte[] SerializeForSaving() {
			var bs = new BinarySerialization();
			bs.AddInt(userID);
			// The inventory bytes are copied inline without a separate length; the reader relies
			// on the inventory's own count prefix to find where it ends.
			bs.AddBytes(inventory.SerializeRaw());
			bs.AddShort((short)WingCloth);
			bs.AddShort((short)PetsCloth);
			bs.AddShort((short)MaskCloth);
			bs.AddShort((short)ExtraCloth);
			bs.AddByte(TotalExperience);
			bs.AddString(PlayerName);
			bs.AddInt(Gems);
			bs.AddShort((short)BackPackSlotsUpgraded);
			bs.AddByte(Stars);
			bs.AddBool(isPlayerBig);
			bs.AddByte(Set_ID);
			bs.AddShort((short)Level);
			bs.AddShort((short)EnemyPoints);
			bs.AddString(HashedPassword);
			bs.AddString(savedContactInfo);
			bs.AddInt(rankLevel);
			return bs.buffer;
		}

		/// <summary>
		/// Leaves out userID, inventory, password, contact info and rank, so the output cannot be
		/// read with DeserializeForSaving.
		/// </summary>
		public byte[] SerializeRaw() {
			var bs = new BinarySerialization();
			bs.AddShort((short)WingCloth);
			bs.AddShort((short)PetsCloth);
			bs.AddShort((short)MaskCloth);
			bs.AddShort((short)ExtraCloth);
			bs.AddByte(TotalExperience);
			bs.AddString(PlayerName);
			bs.AddInt(Gems);
			// A BackPackSlotsUpgraded of 0 is also corrected on the object itself, not just in the
			// output.
			if (BackPackSlotsUpgraded == 0) {
				BackPackSlotsUpgraded = 8;
			}
			bs.AddShort((short)BackPackSlotsUpgraded);
			bs.AddByte(Stars);
			bs.AddBool(isPlayerBig);
			bs.AddByte(Set_ID);
			bs.AddShort((short)Level);
			bs.AddShort((short)EnemyPoints);
			return bs.buffer;
		}

		public static PlayerData LoadFile(string playerName) {
			// The name is lowercased to build the path, so "Bob" reads players/player_bob.plr.
			return DeserializeForSaving(File.ReadAllBytes("players/player_" + playerName.ToLower() + ".plr"));
		}
		public void SaveFile() {
			// Uses PlayerName exactly as stored, without lowercasing.
			File.WriteAllBytes("players/player_" + (PlayerName) + ".plr", SerializeForSaving());
		}
	}
}
