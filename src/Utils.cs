/*
 * Shared helpers for password hashing, clock reads and duration text. GetSolidity maps an item's
 * properties to a solidity code. IsSolid then turns that code, plus the current switch states,
 * into a collision answer.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace GrowaloneServerV1
{
	public static class Utils
	{
		/// <summary>
		/// One SHA-512 instance is created once and reused by every HashPassword call.
		/// </summary>
		public static SHA512Managed sha512Managed = new SHA512Managed();
		public static string HashPassword(string password)
		{
			// Characters outside ASCII are encoded as '?' before hashing, and the 64-byte digest
			// comes back as an 88-character Base64 string.
			return Convert.ToBase64String(sha512Managed.ComputeHash(Encoding.ASCII.GetBytes(password)));
		}
		/// <summary>
		/// Both clock helpers read the local time, but Unix time does not depend on the offset, so
		/// the result counts from the UTC epoch.
		/// </summary>
		public static long GetTimeInMsSinceEpoch()
		{
			return DateTimeOffset.Now.ToUnixTimeMilliseconds();
		}
		public static long GetTimeInSecsSinceEpoch()
		{
			return DateTimeOffset.Now.ToUnixTimeSeconds();
		}
		/// <summary>
		/// Splits a count of seconds into days, hours, minutes and seconds and lists only the
		/// nonzero parts. For example, 3661 gives "1 hour, 1 min, 1 sec", 86400 gives "1 day" and 0
		/// gives "None".
		/// </summary>
		public static string LongToFormatTime(long time)
		{
			string str = "";
			long d = time / 3600 / 24;
			long h = time / 3600 % 24;
			long m = time / 60 % 60;
			long s = time % 60;
			// The separator is added only once something is already in the string, so the first
			// part never starts with a comma.
			if (d != 0)
				str += (str.Length == 0 ? "" : ", ") + d.ToString() + (d == 1 ? " day" : " days");
			if (h != 0)
				str += (str.Length == 0 ? "" : ", ") + h.ToString() + (h == 1 ? " hour" : " hours");
			if (m != 0)
				str += (str.Length == 0 ? "" : ", ") + m.ToString() + (m == 1 ? " min" : " mins");
			if (s != 0)
				str += (str.Length == 0 ? "" : ", ") + s.ToString() + (s == 1 ? " sec" : " secs");
			if (str.Length == 0)
				return "None";
			else
				return str;
		}
		/// <summary>
		/// Returns the code of the first matching property in this fixed order, so an item with
		/// several flags gets the earliest one. Block gives 1, and anything unmatched, Prop
		/// included, gives 0.
		/// </summary>
		public static int GetSolidity(int i)
		{
			if (ItemData.GetProperty(i, "Water"))
				return 4;
			else if (ItemData.GetProperty(i, "Platform"))
				return 2;
			else if (ItemData.GetProperty(i, "DeathBlock"))
				return 3;
			else if (ItemData.GetProperty(i, "Spring"))
				return 5;
			else if (ItemData.GetProperty(i, "Slippery"))
				return 6;
			else if (ItemData.GetProperty(i, "HalfSlab"))
				return 7;
			else if (ItemData.GetProperty(i, "Cannon"))
				return 8;
			else if (ItemData.GetProperty(i, "PainBlock"))
				return 9;
			else if (ItemData.GetProperty(i, "SemiSolid"))
				return 10;
			else if (ItemData.GetProperty(i, "RaceStart"))
				return 11;
			else if (ItemData.GetProperty(i, "RaceEnd"))
				return 12;
			else if (ItemData.GetProperty(i, "Pole"))
				return 13;
			else if (ItemData.GetProperty(i, "SwitcherinoBlock"))
				return 14;
			else if (ItemData.GetProperty(i, "SwitchedBlockOn"))
				return 15;
			else if (ItemData.GetProperty(i, "SwitchedBlockOff"))
				return 16;
			else if (ItemData.GetProperty(i, "LevelEnd"))
				return 17;
			else if (ItemData.GetProperty(i, "Coin"))
				return 18;
			else if (ItemData.GetProperty(i, "Piston"))
				return 19;
			else if (ItemData.GetProperty(i, "SwitcherinoBlockTF"))
				return 20;
			else if (ItemData.GetProperty(i, "SwitchedBlockTrue"))
				return 21;
			else if (ItemData.GetProperty(i, "SwitchedBlockFalse"))
				return 22;
			else if (ItemData.GetProperty(i, "SwitcherinoBlockNJ"))
				return 23;
			else if (ItemData.GetProperty(i, "SwitchedBlockI"))
				return 24;
			else if (ItemData.GetProperty(i, "SwitchedBlockO"))
				return 25;
			else if (ItemData.GetProperty(i, "OneWayPlatform"))
				return 26;
			else if (ItemData.GetProperty(i, "PressureSwitch"))
				return 27;
			else if (ItemData.GetProperty(i, "PressureSwitchedBlock"))
				return 28;
			else if (ItemData.GetProperty(i, "PressureSwitchedBlockRev"))
				return 29;
			else if (ItemData.GetProperty(i, "Bump"))
				return 30;
			else if (ItemData.GetProperty(i, "Block"))
				return 1;
			else if (ItemData.GetProperty(i, "Prop"))
				return 0;
			else
				return 0;
		}
		/// <summary>
		/// Codes 15/16, 24/25, 21/22 and 28/29 are complementary pairs, each read from one switch
		/// state. Toggling that state swaps which block of the pair is solid. Codes 1, 5, 6, 9, 14,
		/// 19, 20 and 23 always return true. Every other code, such as 4 for water or 2 for
		/// platforms, returns false.
		/// </summary>
		public static bool IsSolid(int solidity, bool onState, bool njState, bool tfState, bool psState)
		{
			switch (solidity)
			{
				case 1:
					return true;
				case 15:
					return onState;
				case 16:
					return !onState;
				case 24:
					return njState;
				case 25:
					return !njState;
				case 21:
					return tfState;
				case 22:
					return !tfState;
				case 28:
					return psState;
				case 29:
					return !psState;
				case 14:
					return true;
				case 20:
					return true;
				case 23:
					return true;
				case 19:
					return true;
				case 5:
					return true;
				case 9:
					return true;
				case 6:
					return true;
				default:
					return false;
			}
		}
	}
}
