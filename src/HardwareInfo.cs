/*
 * Provides string-hashing helpers: an MD5 hex digest, and a custom 64-bit mixing function that
 * GetPrimaryHash applies to a GUID and machine name joined with fixed text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GrowaloneServerV1 {
	public class HardwareInfo {

		/// <summary>
		/// Null or empty input returns an empty string; other input returns 32 lowercase hex
		/// characters. Encoding.Default depends on the platform, so non-ASCII text may hash
		/// differently on different machines.
		/// </summary>
		public static string GetMD5Hash(string TextToHash) {

			//Checking that string is not null
			if((TextToHash == null) || (TextToHash.Length == 0))
				return String.Empty;

			//Creating MD5CryptoServiceProvider object 
			using MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

			//Getting bytes of original string
			byte[] bytes = System.Text.Encoding.Default.GetBytes(TextToHash);

			//Calculating hash
			byte[] hash = md5.ComputeHash(bytes);

			//Return the result
			return BitConverter.ToString(hash).Replace("-", String.Empty).ToLower();
		}

		public static ulong GetOwnEncrypted(string t) {
			ulong e = 0;
			for(int i = 0; i < t.Length; i++) {
				// Each character is XORed with 8 and shifted up 16 bits, then ORed with the length
				// divided by 16. Arithmetic wraps modulo 2^64, an even running total is
				// bit-inverted, and 32 times the length is subtracted each step. An empty string
				// returns 0.
				e += ((ulong)(t[i] ^ 8) << 16) | ((ulong)t.Length >> 4);
				if((e % 2) == 0) {
					e = ~e;
				}
				e -= (ulong)(t.Length) * 32;
			}
			return e;
		}

		public static ulong GetPrimaryHash(string guid , string machinename) {
			return GetOwnEncrypted("GROWALONE!@" + guid + "ASHGASFKFHASJKLAHDASFJK" + machinename);
		}


	}
}
