/*
 * Loads suit entries from content/suitdata.txt into a static map keyed by set ID. It falls back to
 * two built-in entries when the file is unreadable, empty or lacks the [SUITDATA] first line.
 * Lines starting with '[' or '#' are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GrowaloneServerV1
{
	public class SuitDataSubclass
	{
		public int TriggererID;
		public string TextureName;
		public string SecondIdentifier;
	}
	public class SuitData
	{
		public static Dictionary<int, SuitDataSubclass> suitDatas = new Dictionary<int, SuitDataSubclass>();
		public static void Initialize()
		{
			string[] lines;
			try { lines = File.ReadAllLines("content/suitdata.txt"); }
			catch { lines = new string[0]; }
			if (lines.Length < 1)
			{
				lines = new string[]
				{
					"[SUITDATA]",
					"0|MainSet|164|minijario",
					"1|NoSet|162|minijario_noset"
				};
				Console.WriteLine("Could not find valid SuitData file, reverting to the defaults!");
			}
			else if (lines[0] != "[SUITDATA]")
			{
				lines = new string[]
				{
					"[SUITDATA]",
					"0|MainSet|164|minijario",
					"1|NoSet|162|minijario_noset"
				};
				Console.WriteLine("Invalid SuitData file, reverting to the default. Check the [SUITDATA] header.");
			}
			foreach (string line in lines)
			{
				if (!line.StartsWith("[") && !line.StartsWith("#"))
				{
					// Fields are set ID, second identifier, triggerer ID and texture name; lines
					// without exactly four parts are ignored.
					string[] vals = line.Split('|');
					if (vals.Length == 4)
					{
						SuitDataSubclass suitData = new SuitDataSubclass();
						suitData.TextureName = vals[3];
						suitData.SecondIdentifier = vals[1];
						// An unparsable triggerer field leaves TriggererID at 0, and the entry is
						// still stored.
						int.TryParse(vals[2], out suitData.TriggererID);

						int setID;
						// A later line with the same set ID replaces the earlier one.
						if (int.TryParse(vals[0], out setID))
							suitDatas[setID] = suitData;
					}
				}
			}
		}
	}
}
