/*
 * Packs a game update into a fixed 32-byte layout and unpacks it again. GetBytes and FromBytes use
 * the same offsets, so moving or resizing a field means changing both methods together.
 */
using System;
using System.Text;
using GrowaloneXNAEdition;

namespace GrowaloneServerV1 {
	public class GameUpdatePacket {
		/// <summary>
		/// Equals the sum of the field widths: five four-byte values at 0–19, four single bytes at
		/// 20–23, two shorts at 24–27 and one int at 28–31.
		/// </summary>
		public const int Size = 32; //size in bytes
		public GameUpdatePacketType packetType;
		public int playerID;
		public int playerID2;
		public float X;
		public float Y;
		public byte pSpriteX;
		public byte pSpriteY;
		public byte nFlags = 0;
		public byte nAnimType = 0;

		public short punchedTileX;
		public short punchedTileY;

		public int blockPlaced = 0;

		public byte[] GetBytes() {
			var b = new byte[Size];
			// BitConverter uses the machine's byte order, so both ends must share it for values to
			// decode correctly.
			Array.Copy(BitConverter.GetBytes((int)packetType), 0, b, 0, 4);
			Array.Copy(BitConverter.GetBytes(this.playerID), 0, b, 4, 4);
			Array.Copy(BitConverter.GetBytes(this.playerID2), 0, b, 8, 4);
			Array.Copy(BitConverter.GetBytes(this.X), 0, b, 12, 4);
			Array.Copy(BitConverter.GetBytes(this.Y), 0, b, 16, 4);
			b[20] = pSpriteX;
			b[21] = pSpriteY;
			b[22] = nFlags;
			b[23] = nAnimType;
			Array.Copy(BitConverter.GetBytes(punchedTileX) , 0 , b , 24 , 2);
			Array.Copy(BitConverter.GetBytes(punchedTileY) , 0 , b , 26 , 2);
			Array.Copy(BitConverter.GetBytes(blockPlaced) , 0 , b , 28 , 4);
			return b;
		}

		/// <summary>
		/// Input shorter than 32 bytes gives null after a console message, so callers must check
		/// the result; longer input is accepted and bytes past offset 31 are ignored.
		/// </summary>
		public static GameUpdatePacket FromBytes(byte[] b) { //like GetBytes but opposite!
			if(b.Length < Size) {
				Console.WriteLine("Size of this packet is too small.");
				return null;
			}
			GameUpdatePacket packet = new GameUpdatePacket();
			// The enum cast accepts any integer, including values that match no named
			// GameUpdatePacketType member.
			packet.packetType = (GameUpdatePacketType)BitConverter.ToInt32(b, 0);
			packet.playerID = BitConverter.ToInt32(b, 4);
			packet.playerID2 = BitConverter.ToInt32(b, 8);
			packet.X = BitConverter.ToSingle(b, 12);
			packet.Y = BitConverter.ToSingle(b, 16);
			packet.pSpriteX = b[20];
			packet.pSpriteY = b[21];
			packet.nFlags = b[22];
			packet.nAnimType = b[23];
			packet.punchedTileX = BitConverter.ToInt16(b , 24);
			packet.punchedTileY = BitConverter.ToInt16(b , 26);
			packet.blockPlaced = BitConverter.ToInt32(b , 28);
			return packet;
		}

	}
}
