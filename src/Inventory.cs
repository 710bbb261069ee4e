/*
 * Tracks a player's items as ID and count pairs and gives them a compact binary form that
 * PlayerData embeds. AddItem and DrainItem both find entries through ContainsItem, so a grant
 * merges into the first entry with that ID. DeserializeRaw skips blank or empty entries after the
 * first two and makes sure items 0 and 66 exist afterwards.
 */
using System;
using System.Collections.Generic;
using GrowaloneXNAEdition;

namespace GrowaloneServerV1 {
	public class InventoryItem {
		public int item;
		public int count;
	}

	public class Inventory {
		public List<InventoryItem> items = new List<InventoryItem>();
		/// <summary>
		/// With initialize set, it adds ten starting entries of 255 each, including IDs 0 and 66,
		/// which DeserializeRaw also restores.
		/// </summary>
		public Inventory(bool initialize) {
			if (initialize) {
				items.Add(new InventoryItem() { item = 0, count = 255 });
				items.Add(new InventoryItem() { item = 66, count = 255 });
				items.Add(new InventoryItem() { item = 2, count = 255 });
				items.Add(new InventoryItem() { item = 4, count = 255 });
				items.Add(new InventoryItem() { item = 6, count = 255 });
				items.Add(new InventoryItem() { item = 12, count = 255 });
				items.Add(new InventoryItem() { item = 14, count = 255 });
				items.Add(new InventoryItem() { item = 16, count = 255 });
				items.Add(new InventoryItem() { item = 18, count = 255 });
				items.Add(new InventoryItem() { item = 20, count = 255 });
			}
		}

		public byte[] SerializeRaw() {
			var bs = new BinarySerialization();
			bs.AddInt(items.Count);
			for (int i = 0; i < items.Count; i++) {
				// IDs are narrowed to short, so IDs above 32767 wrap, while counts keep four
				// bytes; each entry takes six bytes after the four-byte entry count.
				bs.AddShort((short)items[i].item);
				bs.AddInt(items[i].count);
			}
			return bs.buffer;
		}

		public static Inventory DeserializeRaw(BinaryDeserialization ds) {
			var inv = new Inventory(false);
			// Reads from the shared reader's current position, so the caller's next read continues
			// right after the last entry.
			int len = ds.GetInt();
			for (int i = 0; i < len; i++) {
				var item = new InventoryItem() { item = ds.GetShort(),count = ds.GetInt() };
				Console.WriteLine($"Loading item no. {inv.items.Count} with ID {item.item} and count {item.count}");
				// Entries with ID 0 or count 0 are kept only while fewer than two entries are
				// loaded; for example a blank entry is kept at index 0 but skipped at index 2.
				// Skipped entries have already been read, so the position stays aligned.
				if ((item.item == 0 || item.count == 0) && inv.items.Count > 1) continue;
				inv.items.Add(item);
			}
			if(inv.ContainsItem(0) == -1) {
				inv.items.Add(new InventoryItem() { item = 0, count = 255 });
			}
			if(inv.ContainsItem(66) == -1) {
				inv.items.Add(new InventoryItem() { item = 66, count = 255 });
			}
			return inv;
		}

		/// <summary>
		/// Returns the index of the first entry with this ID that holds at least amount, or -1;
		/// with the default amount of 0, any count matches.
		/// </summary>
		public int ContainsItem(int id, int amount = 0) {
			foreach(InventoryItem item in items) {
				if(id == item.item && amount <= item.count) {
					return items.IndexOf(item);
				}
			}
			return -1;
		}
		/// <summary>
		/// Does nothing when no entry holds enough. An amount of zero or less removes the whole
		/// matching entry; otherwise the amount is subtracted and the entry is removed once it
		/// reaches zero.
		/// </summary>
		public void DrainItem(int id, int amount) {
			var index = ContainsItem(id, amount);
			if(index != -1) {
				if(amount <= 0) {
					items.RemoveAt(index);
					return;
				}
				items[index].count -= amount;
				if(items[index].count <= 0) {
					items.RemoveAt(index);
				}
			}
		}
		public void AddItem(int id, int amount) {
			// A negative grant becomes a drain of the same size, for example AddItem(5, -3) calls
			// DrainItem(5, 3).
			if(amount < 0) {
				DrainItem(id, -amount);
				return;
			}
			if(amount == 0) {
				return;
			}
			if(id == 0) {
				return; //do not give away blank blocks and backgrounds !!!
			}
			var index = ContainsItem(id);

			if(index != -1) {
				items[index].count += amount;
			} else {
				items.Add(new InventoryItem() { item = id , count = amount });
			}
		}
	}
}
