/*
 * Loads item definitions from a text file into a static dictionary keyed by item ID and answers
 * queries about them; Initialize must run before any lookup. Most queries catch the exception for
 * an unknown ID and return a fallback value, but GetProviderData does not. Property tags are
 * matched exactly by GetProperty, which drives the checks in IsWrenchable and GetSolidity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GrowaloneServerV1 {
    /// <summary>
    /// Because this is a struct, lookups return copies, but each copy still shares the same
    /// properties list.
    /// </summary>
    public struct AnItemData {
		public List<string> properties;
		public string description;
		public string name;
		public string[] texturenames;
		public int rarity;
		public float strength;
		public ProviderData provData;
		/// <summary>
		/// An empty texture string becomes a one-element array holding an empty name, so
		/// texturenames is never empty.
		/// </summary>
		public AnItemData(string propertiesSplitByComma,string desc, string name, string textureNames, int rarity,float strength) {
			this.properties = propertiesSplitByComma.Split(',').ToList(); this.description = desc; this.name = name; this.rarity = rarity;this.strength = strength;
			if(textureNames.Length == 0) {
				this.texturenames = (new string[] { "" });
			} else {
				this.texturenames = textureNames.Split(',');
			}
			// provData stays at its default here; nothing shown sets it.
			this.provData = default(ProviderData);
		}
	}
    public class ItemData {
		public static Dictionary<int , AnItemData> Items = new Dictionary<int , AnItemData>();
		public static void Initialize() {
			var TextFile = File.ReadAllText("content/itemdata.txt");
			// Records are separated by a line of seven dashes with CRLF endings, and each line
			// within a record is one field: ID, name, description, properties, textures, then
			// "rarity|strength". Text with bare LF endings does not split this way.
			var itemTexts = TextFile.Split(new string[] { "\r\n-------\r\n" } , StringSplitOptions.RemoveEmptyEntries);
			foreach(string itemtext in itemTexts) {
				var itemInfo = itemtext.Split(new string[] { "\r\n" } , StringSplitOptions.RemoveEmptyEntries);
				// With six or more lines, "3|0.8" gives rarity 3 and strength 0.8, and a value
				// without "|" keeps strength 0.5. Five lines give rarity -1, and fewer also leave
				// textures empty. The last branch still reads line four, so a record needs at
				// least four lines. A repeated ID overwrites the earlier entry.
				if(itemInfo.Length > 5) {
					var rarityAndStrength = itemInfo[5].Split('|');
					if(rarityAndStrength.Length > 1) {
						// Strength is parsed with the invariant culture, so "0.8" reads the same
						// on any locale.
						Items[int.Parse(itemInfo[0])] = new AnItemData(itemInfo[3] , Regex.Unescape(itemInfo[2]) , itemInfo[1] , itemInfo[4] , int.Parse(rarityAndStrength[0]) , float.Parse(rarityAndStrength[1] , System.Globalization.CultureInfo.InvariantCulture));
						continue;
					} else if(rarityAndStrength.Length > 0) {
						Items[int.Parse(itemInfo[0])] = new AnItemData(itemInfo[3] , Regex.Unescape(itemInfo[2]) , itemInfo[1] , itemInfo[4] , int.Parse(rarityAndStrength[0]) , 0.5f);
					}
				} else if (itemInfo.Length > 4) {
					Items[int.Parse(itemInfo[0])] = new AnItemData(itemInfo[3] , Regex.Unescape(itemInfo[2]) , itemInfo[1] , itemInfo[4] , -1 , 0.5f);
				} else {
					Items[int.Parse(itemInfo[0])] = new AnItemData(itemInfo[3] , Regex.Unescape(itemInfo[2]) , itemInfo[1] , "" , -1 , 0.5f);
				}
			}
		}

		/// <summary>
		/// Returns the highest ID, counts int.MaxValue as 0 and never goes below 0; keys {0, 5,
		/// int.MaxValue} give 5.
		/// </summary>
		public static int GetLastItem() {
			int id = 0;
			foreach(var item in Items) {
				id = Math.Max(id , item.Key == int.MaxValue ? 0 : item.Key);
			}
			return id;
		}

		public static bool GetProperty(int i , string property) {
			try {
				return Items[i].properties.Contains(property);
			} catch {
				return false;
			}
		}

		/// <summary>
		/// An unknown ID falls back to item 0's data, which itself throws if item 0 was never
		/// loaded.
		/// </summary>
		public static AnItemData GetItemData(int i) {
			try {
				return Items[i];
			} catch {
				return Items[0];
			}
		}

		/// <summary>
		/// There is no fallback here, so an unknown ID throws.
		/// </summary>
		public static ProviderData GetProviderData(int i) {
			return Items[i].provData;
		}

		public static bool IsWrenchable(int i) {
			return GetProperty(i, "Sign") || GetProperty(i, "TpDoor") || GetProperty(i, "RotBlock") || GetProperty(i, "GamerNPC") || GetProperty(i, "HoloSign") || GetProperty(i, "CoinBox") || GetProperty(i, "LevelStarter") || GetProperty(i, "ItemSucker");
		}

		public static int GetRarity(int i) {
			try {
				// A seed reports the rarity of the ID just below it, repeating while those IDs are
				// also seeds; if 3 is a seed and 2 is not, GetRarity(3) returns item 2's rarity.
				if (IsPlantable(i))
					return GetRarity(i - 1);
				return Items[i].rarity;
			} catch {
				return -1;
			}
		}

		public static float GetStrength(int i) {
			try {
				return Items[i].strength;
			} catch {
				return 0.5f;
			}
		}

		public static string[] GetProperties(int i) {
			try {
				return Items[i].properties.ToArray();
			} catch {
				return new string[] { "null" };
			}
		}

		public static int GetTier(int itemID) {
			return 0;
		}

		public static bool IsPlantable(int itemID) {
			try {
				return Items[itemID].properties.Contains("Seed");
			} catch {
				return false;
			}
		}

		/// <summary>
		/// An unknown ID counts as not removable, whereas GetBreakableness treats an unknown ID as
		/// breakable.
		/// </summary>
		public static bool IsRemovable(int itemID) {
			try {
				return !Items[itemID].properties.Contains("Infinite");
			} catch {
				return false;
			}
		}

		public static int GetMaxTreeFruitDrop(int itemID) {
			return 13;
		}

		public static bool GetBreakableness(int itemID) {
			try {
				return !Items[itemID].properties.Contains("Unbreakable");
			} catch {
				return true;
			}
		}

		/// <summary>
		/// An unknown ID gets a fixed explanatory message instead of an exception.
		/// </summary>
		public static string ReturnItemInfo(int i) {
			try {
				return Items[i].description;
			} catch {
				return "How did you get this item? You're probably using an outdated version of itemdata.txt with a new version of Growalone. Try installing the new version at downloads.example!";
			}
		}

		/// <summary>
		/// An unknown ID yields a placeholder such as "null_item42"; ReturnItemName2 and
		/// ReturnItemNamePlural behave identically.
		/// </summary>
		public static string ReturnItemName(int i) {
			try {
				return Items[i].name;
			} catch {
				return $"null_item{i}";
			}
		}

		public static string ReturnItemName2(int i) {
			try {
				return Items[i].name;
			} catch {
				return $"null_item{i}";
			}
		}

		public static string ReturnItemNamePlural(int i) {
			try {
				return Items[i].name;
			} catch {
				return $"null_item{i}";
			}
		}

		/// <summary>
		/// Returns block solidity constant based on properties.
		/// </summary>
		public static int GetSolidity(int i) {
			// 4: water
			// 3: deathblocks
			// 2: platforms
			// 1: blocks
			// 0: props
			if (GetProperty(i, "Water")) return 4;
			// The checks run in this order and the first matching tag wins, so an item tagged both
			// Platform and DeathBlock returns 2. The codes from 5 to 26 extend the list above.
			if (GetProperty(i, "Platform")) return 2;
			if (GetProperty(i, "DeathBlock")) return 3;
			if (GetProperty(i, "Spring")) return 5;
			if (GetProperty(i, "Slippery")) return 6;
			if (GetProperty(i, "HalfSlab")) return 7;
			if (GetProperty(i, "Cannon")) return 8;
			if (GetProperty(i, "PainBlock")) return 9;
			if (GetProperty(i, "SemiSolid")) return 10;
			if (GetProperty(i, "RaceStart")) return 11;
			if (GetProperty(i, "RaceEnd")) return 12;
			if (GetProperty(i, "Pole")) return 13;
			if (GetProperty(i, "SwitcherinoBlock")) return 14;
			if (GetProperty(i, "SwitchedBlockOn")) return 15;
			if (GetProperty(i, "SwitchedBlockOff")) return 16;
			if (GetProperty(i, "LevelEnd")) return 17;
			if (GetProperty(i, "Coin")) return 18;
			if (GetProperty(i, "Piston")) return 19;
			if (GetProperty(i, "SwitcherinoBlockTF")) return 20;
			if (GetProperty(i, "SwitchedBlockTrue")) return 21;
			if (GetProperty(i, "SwitchedBlockFalse")) return 22;
			if (GetProperty(i, "SwitcherinoBlockNJ")) return 23;
			if (GetProperty(i, "SwitchedBlockI")) return 24;
			if (GetProperty(i, "SwitchedBlockO")) return 25;
			if (GetProperty(i, "OneWayPlatform")) return 26;
			// Block and Prop count only when no earlier tag matches; untagged items and unknown
			// IDs also end at 0.
			if (GetProperty(i, "Block")) return 1;
			if (GetProperty(i, "Prop")) return 0;
			return 0;
		}
	}
}
