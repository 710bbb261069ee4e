/*
 * Serializable world records. A block has an ID and fixed five-slot string and int arrays for
 * per-block data. A world item is a stack of some amount at a position.
 */
using System;
using System.IO.Compression;

namespace GrowaloneServerV1
{
	[Serializable]
	public class Block
	{
		public int ID;
		public float FloatData;
		public long LongData;
		public string[] StringData = new string[5];
		public int[] IntData = new int[5];
		public bool facingLeft;
		public bool Obscured;
		public Block() { }
		public Block(int ID)
		{
			this.ID = ID;
		}
	}
	[Serializable]
	public class WorldItem
	{
		public int ID;
		public int amount;
		public int PosX;
		public int PosY;
		public bool doesUpdate = true;
		public WorldItem() { }
	}
}
