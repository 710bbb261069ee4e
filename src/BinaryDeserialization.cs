/*
 * Reads values one after another from a byte buffer, advancing pos past each value, so callers
 * must read fields in exactly the order they were written. Multi-byte values go through
 * BitConverter and follow the machine's byte order.
 */
using System;
using System.Text;

namespace GrowaloneServerV1 {
	public class BinaryDeserialization {
		public byte[] buffer;
		public int pos;

		public long GetLong() {
			var val = BitConverter.ToInt64(buffer, pos);
			pos += 8;
			return val;
		}

		public int GetInt() {
			var val = BitConverter.ToInt32(buffer, pos);
			pos += 4;
			return val;
		}

		public short GetShort() {
			var val = BitConverter.ToInt16(buffer, pos);
			pos += 2;
			return val;
		}

		public float GetFloat() {
			var val = BitConverter.ToSingle(buffer, pos);
			pos += 4;
			return val;
		}

		public double GetDouble() {
			var val = BitConverter.ToDouble(buffer, pos);
			pos += 8;
			return val;
		}

		public byte GetByte() {
			return buffer[pos++];
		}

		/// <summary>
		/// Copies len bytes into the caller's array r, which must already hold at least len
		/// elements.
		/// </summary>
		public void GetBytes(int len, ref byte[] r) {
			for(int i = 0; i < len; i++) {
				r[i] = buffer[pos+i];
			}
			pos += len;
		}

		public bool GetBool() {
			return buffer[pos++] != 0;
		}

		/// <summary>
		/// A string is a two-byte length followed by that many ASCII bytes; on a little-endian
		/// machine the bytes 03 00 'a' 'b' 'c' yield "abc" and move pos forward by 5.
		/// </summary>
		public string GetString() {
			var len = GetShort();
			var str = Encoding.ASCII.GetString(buffer,pos,len);
			pos += len;
			return str;
		}
	}
}
