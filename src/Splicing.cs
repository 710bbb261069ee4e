using System.Collections.Generic;
using System.IO;
using Lidgren.Network;

namespace GrowaloneServerV1
{
	public class Splicing
	{
		public static Dictionary<SpliceIngredients, SpliceData> spliceData = new Dictionary<SpliceIngredients, SpliceData>();
		public static void Initialize()
		{
			// Each line is first|second|result|growTime. Lines without exactly four fields are
			// skipped, a later duplicate pair overwrites an earlier one, and a non-numeric field
			// throws.
			foreach (string line in File.ReadAllLines("content/splicedata.txt"))
			{
				string[] vals = line.Split('|');
				if (vals.Length == 4)
					spliceData[new SpliceIngredients(int.Parse(vals[0]), int.Parse(vals[1]))] = new SpliceData(int.Parse(vals[2]), int.Parse(vals[3]));
			}
		}
		/// <summary>
		/// Planting seed tile on a tree splices the tree's item with the seed's (tile - 1), in either
		/// order; on a recipe the tree grows the result and one seed leaves the inventory.
		/// </summary>
		public static void SpliceItem(int tile, Block tree, NetConnection peer)
		{
			SpliceData data;
			// Both orders are looked up, so a recipe only needs to be stored one way round.
			if (spliceData.TryGetValue(new SpliceIngredients(tree.IntData[0], tile - 1), out data) || spliceData.TryGetValue(new SpliceIngredients(tile - 1, tree.IntData[0]), out data))
			{
				tree.IntData[0] = data.result;
				Program.Server.playerDatas[peer.RemoteUniqueIdentifier].inventory.DrainItem(tile, 1);
			}
		}
	}
	public struct SpliceIngredients
	{
		public int FirstIngredient;
		public int SecondIngredient;
		public SpliceIngredients(int f1, int f2)
		{
			FirstIngredient = f1;
			SecondIngredient = f2;
		}
	}
	public struct SpliceData
	{
		public int result;
		public int growTime;
		public SpliceData(int res, int gt)
		{
			result = res;
			growTime = gt;
		}
	}
}
