/*
 * Builds a byte message by appending values at pos in an array that starts at 256 bytes and grows
 * as needed, and buffer returns a copy of only the first pos bytes. Strings go as a 16-bit length
 * and then ASCII bytes, the layout the tests' Str helper reads back.
 */
using System;
using System.Text;

namespace GrowaloneServerV1 {
	public class BinarySerialization {
		byte[] data = new byte[256];
		public int pos;

		public byte[] buffer {
			get {
				var r = new byte[pos];
				Array.Copy(data, r, pos);
				return r;
			}
		}

		public void AddLong(long val) {
			AddBytes(BitConverter.GetBytes(val));
		}

		public void AddInt(int val) {
			AddBytes(BitConverter.GetBytes(val));
		}

		public void AddShort(short val) {
			AddBytes(BitConverter.GetBytes(val));
		}

		public void AddFloat(float val) {
			AddBytes(BitConverter.GetBytes(val));
		}

		public void AddByte(byte val) {
			AddBytes(new byte[] { val });
		}

		public void AddBytes(byte[] b) {
			// Grows to twice the size or to the exact need, whichever is larger: 256 bytes holding
			// 250 and given 600 more become 850.
			if(pos + b.Length > data.Length) {
				Array.Resize(ref data, Math.Max(data.Length * 2, pos + b.Length));
			}
			Array.Copy(b, 0, data, pos, b.Length);
			pos += b.Length;
		}

		public void AddBool(bool val) {
			AddByte((byte)(val ? 1 : 0));
		}

		public void AddString(string str) {
			var bytes = Encoding.ASCII.GetBytes(str ?? "");
			AddShort((short)bytes.Length);
			AddBytes(bytes);
		}
	}
}
