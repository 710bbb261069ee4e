/*
 * Holds one world's tile grid, lock grid and dropped items, and turns them into bytes for disk and
 * for clients. SerializeRaw and LoadFile write and read the same field order, while SerializeTile
 * and SerializeRawForSending build a per-player client view. Mutating methods change the arrays
 * and then broadcast a packet to every connection whose player's currentWorld equals Name.
 * Explosions trace a filled circle row by row through the break methods, which may drop loot and
 * clear tiles through SetTile. Static Generate builds a fresh world when no saved file exists.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.IO;

namespace GrowaloneServerV1
{
    [Serializable()]
    public class World
    {
        #region Fields and Properties

        public int idx;
        public int WorldLockedBy;
        /// <summary>
        /// Indexed [x, y, layer]. Layer 0 is the foreground block and layer 1 the background, and
        /// generation and loading fill only these two. LoadFile replaces the array with one of the
        /// saved width and height.
        /// </summary>
        public Block[,,] Map = new Block[WORLD_WIDTH, WORLD_HEIGHT, 5];
        /// <summary>
        /// Per-tile lock value. LockArea writes a user id here, and the recipe world sets every
        /// tile to 2, which SerializeTile treats specially. The break methods only drop loot where
        /// this is 0.
        /// </summary>
        public int[,] Locked = new int[WORLD_WIDTH, WORLD_HEIGHT];
        public const int WORLD_WIDTH = 100;
        public const int WORLD_HEIGHT = 60;
        public int Width = WORLD_WIDTH;
        public int Height = WORLD_HEIGHT;
        public string Name = "";
        public WeatherMachine weatherMachine;
        /// <summary>
        /// Fixed pool of dropped-item slots, with null marking a free slot. The slot index serves
        /// as the item's id in drop and collect packets and in saved files.
        /// </summary>
        public WorldItem[] worldItems = new WorldItem[1024];
        public int currentPeople = 0;
        public string WorldLockedByName = "";
        public bool Banned = false;

        public bool pSwitchState
        {
            get {
                // True for 15000 ms after pSwitchLastPressed. For example, if it was pressed at
                // time t, it is still true at t + 14999 and false from t + 15000.
                return Utils.GetTimeInMsSinceEpoch() < pSwitchLastPressed + 15000;
            }
        }

        public bool onOffSwitchState = false;
        public bool trueFalseSwitchState = false;
        public bool ninjaSwitchState = false;

        public byte[,] Timeout = new byte[WORLD_WIDTH, WORLD_HEIGHT];
        #endregion
        #region Serialization
        /// <summary>
        /// Disk format, which LoadFile reads back field by field. It writes a header, the width,
        /// height, weather byte, owner id and name. Then, for each tile in row-major order (y
        /// outer, x inner), it writes both IDs and all layer-0 data. It ends with the item table,
        /// the owner name and Banned. Any change to this order needs the same change in LoadFile.
        /// </summary>
        public byte[] SerializeRaw()
        {
            BinarySerialization bs = new BinarySerialization();
            // LoadFile treats a first byte above 110 as a header marker; 0x76 is 118. Old files
            // start directly with the width.
            bs.AddByte(0x76);
            // Format 2 tells LoadFile to read WorldLockedByName (format 1 and up) and Banned
            // (format 2 and up).
            bs.AddByte(0x02);
            //World Width and Height
            bs.AddByte((byte)Width);
            bs.AddByte((byte)Height);
            bs.AddByte((byte)weatherMachine);
            bs.AddInt(WorldLockedBy);
            bs.AddString(Name);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    bs.AddShort((Int16)Map[x, y, 0].ID);
                    bs.AddShort((Int16)Map[x, y, 1].ID);
                    if (Map[x, y, 0].ID == 74)
                    {
                        // seedPumpKg grows by 60 per second of time since LongData. For example,
                        // 10 s gives 600, while 20 s gives 1200, which is capped at 1000 with
                        // IntData[3] set to 1. Negative elapsed time is clamped to 0. The results
                        // are written into the block itself, so saving refreshes them.
                        int seedPumpKg = (int)(((double)(Utils.GetTimeInMsSinceEpoch() - Map[x, y, 0].LongData) / 1000.0) * 60.0);
                        seedPumpKg = Math.Max(0, seedPumpKg);
                        Map[x, y, 0].IntData[1] = 1000;
                        Map[x, y, 0].IntData[2] = seedPumpKg > 1000 ? 1000 : seedPumpKg;
                        Map[x, y, 0].IntData[3] = seedPumpKg > 1000 ? 1 : 0;
                    }
                    for (int i = 0; i < 5; i++)
                        bs.AddInt(Map[x, y, 0].IntData[i]);
                    for (int i = 0; i < 5; i++)
                        bs.AddString(Map[x, y, 0].StringData[i]);
                    bs.AddFloat(Map[x, y, 0].FloatData);
                    bs.AddLong(Map[x, y, 0].LongData);
                    bs.AddBool(Map[x, y, 0].facingLeft);
                    bs.AddBool(Map[x, y, 0].Obscured);
                    // The full int lock value is stored here, unlike the single byte sent to
                    // clients.
                    bs.AddInt(Locked[x, y]);
                }
            // The count is written first so the reader knows how many entries follow. Only
            // occupied slots are written.
            int num = 0;
            for (int j = 0; j < worldItems.Length; j++)
            {
                if (worldItems[j] != null)
                {
                    num++;
                }
            }
            bs.AddShort((short)num);
            for (int k = 0; k < worldItems.Length; k++)
            {
                if (worldItems[k] != null)
                {
                    // The slot index is saved so LoadFile puts each item back into the same slot.
                    bs.AddShort((short)k);
                    bs.AddInt(worldItems[k].PosX);
                    bs.AddInt(worldItems[k].PosY);
                    bs.AddShort((short)worldItems[k].ID);
                    bs.AddInt(worldItems[k].amount);
                }
            }
            bs.AddString(WorldLockedByName);
            bs.AddBool(Banned);
            return bs.buffer;
        }

        /// <summary>
        /// Client view of one tile, shared by the full-world send and single-tile updates. It
        /// mirrors the disk tile layout except that the fifth string is blanked for TpDoor items
        /// and the lock is one byte. ownsArea only matters for lock value 2: the owner sees 0 and
        /// everyone else sees 2. Any other lock value is sent as is.
        /// </summary>
        public void SerializeTile(BinarySerialization bs, int x, int y, bool ownsArea)
        {
            bs.AddShort((Int16)Map[x, y, 0].ID);
            bs.AddShort((Int16)Map[x, y, 1].ID);
            if (Map[x, y, 0].ID == 74)
            {
                // Same refresh as in SerializeRaw, so every tile send reports the current amount.
                int seedPumpKg = (int)(((double)(Utils.GetTimeInMsSinceEpoch() - Map[x, y, 0].LongData) / 1000.0) * 60.0);
                seedPumpKg = Math.Max(0, seedPumpKg);
                Map[x, y, 0].IntData[1] = 1000;
                Map[x, y, 0].IntData[2] = seedPumpKg > 1000 ? 1000 : seedPumpKg;
                Map[x, y, 0].IntData[3] = seedPumpKg > 1000 ? 1 : 0;
            }

            for (int i = 0; i < 5; i++)
                bs.AddInt(Map[x, y, 0].IntData[i]);
            for (int i = 0; i < 4; i++)
                bs.AddString(Map[x, y, 0].StringData[i]);
            // TpDoor tiles never send their fifth string to clients. The value stays on the server
            // and is still saved to disk.
            if (ItemData.GetProperty(Map[x, y, 0].ID, "TpDoor"))
                bs.AddString("");
            else
                bs.AddString(Map[x, y, 0].StringData[4]);
            bs.AddFloat(Map[x, y, 0].FloatData);
            bs.AddLong(Map[x, y, 0].LongData);
            bs.AddBool(Map[x, y, 0].facingLeft);
            bs.AddBool(Map[x, y, 0].Obscured);

            byte lockValue = 0;
            if (Locked[x, y] == 2)
            {
                if (ownsArea)
                {
                    lockValue = 0;
                } else
                    lockValue = 2;
            }
            else
            {
                lockValue = (byte)Locked[x, y];
            }

            bs.AddByte(lockValue);
        }

        /// <summary>
        /// Builds the whole world for one player. adminSeeLock is true for the owner, for an
        /// unowned world (WorldLockedBy 0) and for rank 20 or more, and it is passed as ownsArea
        /// for every tile. dreamBG is true when someone else owns the world. Example: the recipe
        /// world has owner -1 and lock 2 on every tile, so a rank 1 player gets dreamBG true and
        /// lock 2 everywhere, while a rank 20 player sees lock 0.
        /// </summary>
        public byte[] SerializeRawForSending(int userID, int rankLevel) 
        {
            bool adminSeeLock = (WorldLockedBy == userID || (WorldLockedBy == 0 || rankLevel >= 20));
            bool dreamBG = (WorldLockedBy != userID && WorldLockedBy != 0);
            BinarySerialization bs = new BinarySerialization();
            //World Width and Height
            bs.AddByte((byte)Width);
            bs.AddByte((byte)Height);
            bs.AddByte((byte)weatherMachine);
            bs.AddBool(dreamBG);
            bs.AddString(Name);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    SerializeTile(bs,x,y, adminSeeLock);
                }
            int num = 0;
            for (int j = 0; j < worldItems.Length; j++)
            {
                if (worldItems[j] != null)
                {
                    num++;
                }
            }
            bs.AddShort((short)num);
            for (int k = 0; k < worldItems.Length; k++)
            {
                if (worldItems[k] != null)
                {
                    bs.AddShort((short)k);
                    bs.AddInt(worldItems[k].PosX);
                    bs.AddInt(worldItems[k].PosY);
                    bs.AddShort((short)worldItems[k].ID);
                    bs.AddInt(worldItems[k].amount);
                }
            }
            return bs.buffer;
        }
        #endregion

        #region Item Methods

        /// <summary>
        /// Uses the first free slot and tells every player in this world. If all 1024 slots are
        /// taken, nothing is stored and no packet is sent. Positions are in pixels, since the break
        /// methods pass tile * 32 plus a small offset.
        /// </summary>
        public void DropItem(int x, int y, int Id, int Amount)
        {
            for (int i = 0; i < worldItems.Length; i++)
            {
                if (worldItems[i] == null)
                {
                    Console.WriteLine($"Dropping item {i} with ID {Id} of quantity {Amount}... ");
                    // The packet reuses generic fields: playerID carries the slot index,
                    // blockPlaced the item ID, and playerID2 the amount.
                    GameUpdatePacket pkt = new GameUpdatePacket();
                    pkt.packetType = GameUpdatePacketType.DropItem;
                    pkt.X = x;
                    pkt.Y = y;
                    pkt.playerID = i;
                    pkt.blockPlaced = Id;
                    pkt.playerID2 = Amount;
                    // The broadcast pattern used throughout: walk all server connections and send
                    // only to those whose player data names this world.
                    foreach (var plr in Program.Server.server.Connections)
                    {
                        if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                        {
                            Program.Server.SendPacketRaw(plr, NetMessage.GamePacket, pkt.GetBytes());
                        }
                    }
                    worldItems[i] = new WorldItem
                    {
                        PosX = x,
                        PosY = y,
                        ID = Id,
                        amount = Amount
                    };
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the removed item when the pickup is accepted; otherwise it returns null and
        /// changes nothing. x and y are the collector's position in tiles, while item positions are
        /// in pixels. The pickup needs the player's box to overlap the item's box and the item's
        /// tile to be non-solid under the current switch states. On success, all players in the
        /// world are told and the slot is freed.
        /// </summary>
        public WorldItem CollectItem(int index, int netID, float x, float y)
        {
            Console.Write($"Collecting item {index} from netID {netID}... ");
            if (index >= 0 && index < worldItems.Length && worldItems[index] != null)
            {
                bool ShouldContinue = true;

                float aX = (float)worldItems[index].PosX / 32;
                float aY = (float)worldItems[index].PosY / 32;
                // Example: a player at (2.0, 1.0) gives r1 from (30, -2) with size 100x56. An item
                // at (70, 40) gives r2 from (46, 16) with size 64x64, and the two overlap.
                Rectangle r1 = new Rectangle((int)(x * 32) - 34, (int)(y * 32) - 34, 100, 56);
                Rectangle r2 = new Rectangle(worldItems[index].PosX - 24, worldItems[index].PosY - 24, 64, 64);
                ShouldContinue = r1.IntersectsWith(r2);
                // The item's tile is pixel / 32 plus 0.25, floored. For example, PosX 70 gives
                // 2.1875 + 0.25 = 2.4375, which is tile 2. The switch states are passed because
                // solidity depends on them.
                if (Utils.IsSolid(Utils.GetSolidity(this.GetTile((int)Math.Floor((float)(aX + 0.25)), (int)Math.Floor((float)(aY + 0.25)))), onOffSwitchState, ninjaSwitchState, trueFalseSwitchState, pSwitchState))
                    ShouldContinue = false;

                if (ShouldContinue)
                {
                    var pkt = new GameUpdatePacket();
                    pkt.packetType = GameUpdatePacketType.CollectItem;
                    pkt.playerID = netID;
                    pkt.blockPlaced = index;
                    foreach (var plr in Program.Server.server.Connections)
                    {
                        if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                        {
                            Program.Server.SendPacketRaw(plr, NetMessage.GamePacket, pkt.GetBytes());
                        }
                    }
                    // The item is kept before the slot is cleared so the caller receives its ID
                    // and amount.
                    var itm = worldItems[index];
                    worldItems[index] = null;
                    Console.WriteLine("complete!");
                    return itm;
                }
                else
                    return null;
            }
            Console.WriteLine("failed..");
            return null;
        }
        #endregion

        #region Switch

        public bool pSwitchPrevState = false;
        public long pSwitchLastPressed = 0;

        /// <summary>
        /// Only broadcasts; none of the world's switch fields change here, so the stored states
        /// have to be set separately. The bits are onOff 1, trueFalse 2, ninjaSwitch 4 and pSwitch
        /// 8. For example, onOff and pSwitch both on gives 9.
        /// </summary>
        public void SetSwitchState(bool onOff, bool trueFalse, bool ninjaSwitch, bool pSwitch)
        {
            GameUpdatePacket pkt = new GameUpdatePacket();
            pkt.packetType = GameUpdatePacketType.SetOnOffBlockStates;
            pkt.blockPlaced = (onOff ? 1 : 0) | (trueFalse ? 2 : 0) | (ninjaSwitch ? 4 : 0) | (pSwitch ? 8 : 0);
            foreach (var plr in Program.Server.server.Connections)
            {
                if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                {
                    Program.Server.SendPacketRaw(plr, NetMessage.GamePacket, pkt.GetBytes());
                }
            }
        }
        #endregion

        #region Get/Set
        /// <summary>
        /// Ignores coordinates outside the map. The foreground becomes a fresh Block, so any data
        /// of the old block is dropped, and players receive only the new ID.
        /// </summary>
        public void SetTile(int x, int y, int z)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            Map[x, y, 0] = new Block();
            Map[x, y, 0].ID = z;
            GameUpdatePacket pkt = new GameUpdatePacket();
            pkt.packetType = GameUpdatePacketType.SetTile;
            pkt.punchedTileX = (short)x;
            pkt.punchedTileY = (short)y;
            pkt.blockPlaced = z;
            foreach (var plr in Program.Server.server.Connections)
            {
                if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                {
                    Program.Server.SendPacketRaw(plr, NetMessage.GamePacket, pkt.GetBytes());
                }
            }
        }

        /// <summary>
        /// Stores the given block and sends its full data as TileDataUpdate, with x and y as single
        /// bytes, which fits the 100x60 size. ownsArea is false for everyone, so a lock-2 tile
        /// reads as locked even for the owner. UpdateTileData works this out per player instead.
        /// </summary>
        public void SetTileData(int x, int y, Block block)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            Map[x, y, 0] = block;
            BinarySerialization pkt = new BinarySerialization();
            pkt.AddByte((byte)x);
            pkt.AddByte((byte)y);
            this.SerializeTile(pkt, x, y, false);
            foreach (var plr in Program.Server.server.Connections)
            {
                if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                {
                    Program.Server.SendPacketRaw(plr, NetMessage.TileDataUpdate, pkt.buffer);
                }
            }
        }

        /// <summary>
        /// Resends a tile's current data without changing it. The packet is built per player
        /// because the lock byte depends on whether that player's userID owns the world.
        /// </summary>
        public void UpdateTileData(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            foreach (var plr in Program.Server.server.Connections)
            {
                if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                {
                    BinarySerialization pkt = new BinarySerialization();
                    pkt.AddByte((byte)x);
                    pkt.AddByte((byte)y);
                    this.SerializeTile(pkt, x, y, WorldLockedBy == Program.Server.playerDatas[plr.RemoteUniqueIdentifier].userID);
                    Program.Server.SendPacketRaw(plr, NetMessage.TileDataUpdate, pkt.buffer);
                }
            }
        }

        /// <summary>
        /// Returns 0 outside the map. The break methods skip ID 0, so circles reaching past the
        /// edge never index the arrays.
        /// </summary>
        public int GetTile(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
            return Map[x, y, 0].ID;
        }

        /// <summary>
        /// Returns null outside the map, so callers need a null check before using the block.
        /// </summary>
        public Block GetBlock(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return null;
            return Map[x, y, 0];
        }

        /// <summary>
        /// Same as SetTile but for the background layer, again discarding the old block's data.
        /// </summary>
        public void SetTileBG(int x, int y, int z)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            Map[x, y, 1] = new Block();
            Map[x, y, 1].ID = z;
            GameUpdatePacket pkt = new GameUpdatePacket();
            pkt.packetType = GameUpdatePacketType.SetTileBG;
            pkt.punchedTileX = (short)x;
            pkt.punchedTileY = (short)y;
            pkt.blockPlaced = z;
            foreach (var plr in Program.Server.server.Connections)
            {
                if (Program.Server.playerDatas[plr.RemoteUniqueIdentifier].currentWorld == Name)
                {
                    Program.Server.SendPacketRaw(plr, NetMessage.GamePacket, pkt.GetBytes());
                }
            }
        }

        public int GetTileBG(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
            return Map[x, y, 1].ID;
        }

        public Block GetBlockBG(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return null;
            return Map[x, y, 1];
        }
        #endregion

        /// <summary>
        /// Breaks foreground tiles from sx to ex inclusive on row y. The branches are exclusive:
        /// dynamite starts nested explosions, item trees drop their stored item, and ordinary tiles
        /// may drop loot. An ore with a drops property drops its listed item only when the
        /// ordinary-tile check fails. Afterwards the tile is cleared unless it is unbreakable or a
        /// lock of any size.
        /// </summary>
        public void BreakHLineInternal(int sx, int ex, int y, Random random, bool dropItems)
        {
            Random random2 = new Random();
            for (int sw = sx; sw <= ex; sw++)
            {
                int b = GetTile(sw, y);
                // ID 0 is skipped, which also covers positions off the map. That is why Locked can
                // be indexed below without a bounds check.
                if (ItemData.GetBreakableness(b) && b != 0)
                {
                    if (ItemData.GetProperty(b, "Dynamite"))
                    {
                        // Clears a radius-3 foreground disc and a radius-2 background disc with
                        // the same random and drop flag. Each nested explosion clears its center
                        // first, so the same dynamite tile does not fire twice, but other dynamite
                        // in range chains.
                        CreateExplosion(sw, y, 7, false, dropItems, random);
                        CreateExplosionBG(sw, y, 5, false, dropItems, random);
                    }
                    else if (ItemData.GetProperty(b, "ItemTree"))
                    {
                        // Drops 1 to 12 of the item held in IntData[0] at a random pixel inside
                        // the tile. The block is then reset, so its data is gone before the final
                        // clear.
                        DropItem(sw * 32 + random2.Next(4, 12), y * 32 + random2.Next(4, 12), Map[sw, y, 0].IntData[0], random2.Next(1, 13));
                        Map[sw, y, 0] = new Block();
                    }
                    else if (!ItemData.GetProperty(b, "NoDrop") && random.Next(0, 10) > 5 && Locked[sw, y] == 0)
                    {
                        if (dropItems)
                        {
                            // The earlier random.Next(0, 10) > 5 check passes 4 times in 10, and
                            // locked tiles never get here. A dropRate of 70-99 drops the tile
                            // itself (about 12% overall), 31-69 drops ID + 1 (about 15.6%), and
                            // 0-30 drops nothing.
                            int dropRate = random.Next(0, 100);
                            if (dropRate > 30)
                            {
                                if (dropRate >= 70)
                                    DropItem(sw * 32 + random.Next(5, 12), y * 32 + random.Next(5, 12), b, 1);
                                else
                                    DropItem(sw * 32 + random.Next(5, 12), y * 32 + random.Next(5, 12), b + 1, 1);
                            }
                        }
                    }
                    else if (ItemData.GetProperty(b, "Ore") && ItemData.GetProperties(b)[0].Split(' ')[0] == "drops")
                    {
                        // The first property is read as "drops <id>", and its second word is
                        // parsed as the dropped item ID.
                        int dropID = int.Parse(ItemData.GetProperties(b)[0].Split(' ')[1]);
                        DropItem(sw * 32 + random.Next(5, 12), y * 32 + random.Next(5, 12), dropID, 1);
                    }
                    // Locks and unbreakable tiles stay in place but can still run the drop
                    // branches above.
                    if (!ItemData.GetProperty(b, "Unbreakable") && !ItemData.GetProperty(b, "WorldLock") && !ItemData.GetProperty(b, "SmallLock") && !ItemData.GetProperty(b, "MediumLock") && !ItemData.GetProperty(b, "LargeLock"))
                    {
                        SetTile(sw, y, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Breaks background tiles only where the foreground is empty and both are breakable, so a
        /// foreground block shields the wall behind it. Unlike the foreground version, the ore drop
        /// here is a separate check that can add to a normal drop, and every matching tile is
        /// cleared.
        /// </summary>
        public void BreakHLineInternalBG(int sx, int ex, int y, Random random, bool dropItems)
        {
            for (int sw = sx; sw <= ex; sw++)
            {
                int background = GetTileBG(sw, y);
                int foreground = GetTile(sw, y);
                if (ItemData.GetBreakableness(background) && ItemData.GetBreakableness(foreground) && background != 0 && foreground == 0)
                {
                    if (!ItemData.GetProperty(background, "NoDrop") && random.Next(0, 10) > 5 && Locked[sw, y] == 0)
                    {
                        if (dropItems)
                        {
                            int dropRate2 = random.Next(0, 100);
                            if (dropRate2 > 30)
                            {
                                if (dropRate2 >= 70)
                                    DropItem(sw * 32 + random.Next(5, 12), y * 32 + random.Next(5, 12), background, 1);
                                else
                                    DropItem(sw * 32 + random.Next(5, 12), y * 32 + random.Next(5, 12), background + 1, 1);
                            }
                        }                  
                    }
                    if (ItemData.GetProperty(background, "Ore") && ItemData.GetProperties(background)[0].Split(' ')[0] == "drops")
                    {
                        int dropID = int.Parse(ItemData.GetProperties(background)[0].Split(' ')[1]);
                        DropItem(sw * 32 + random.Next(5, 12), y * 32 + random.Next(5, 12), dropID, 1);
                    }
                    SetTileBG(sw, y, 0);
                }
            }
        }

        /// <summary>
        /// Clears the center, then fills a disc with the midpoint circle algorithm: each step
        /// breaks rows y0 ± y with half-width x and rows y0 ± x with half-width y. Example with
        /// diameter 7: radius 3, delta -3, and steps (0,3), (1,3), (2,2). Rows y0 and ± 1 get
        /// half-width 3, ± 2 get 2, and ± 3 get 1. Some rows are broken more than once.
        /// </summary>
        public void CreateExplosion(int explosionStartX, int explosionStartY, int diameter, bool produceSoundEffect, bool dropItems = true, Random random = null, bool produceShake = true)
        {
            int radius = diameter / 2;
            // One Random serves the whole explosion and any dynamite it chains into; a null
            // argument gets a new instance.
            if(random == null)
                random = new Random();

            // The center is cleared before the radius check, so a diameter of 0 or 1 clears only
            // that tile and returns.
            SetTile(explosionStartX, explosionStartY, 0);

            int x = 0;
            int y = radius;
            int x0 = explosionStartX;
            int y0 = explosionStartY;
            int delta = 3 - 2 * radius;

            if (radius <= 0)
                return;

            while (y >= x) {
                BreakHLineInternal(x0 - x, x0 + x, y0 - y, random, dropItems);
                BreakHLineInternal(x0 - y, x0 + y, y0 - x, random, dropItems);
                BreakHLineInternal(x0 - x, x0 + x, y0 + y, random, dropItems);
                BreakHLineInternal(x0 - y, x0 + y, y0 + x, random, dropItems);

                if (delta < 0) {
                    delta += 4 * (x++) + 6;
                } else {
                    delta += 4 * (x++ - y--) + 10;
                }
            }
        }

        /// <summary>
        /// Traces the same disc as CreateExplosion through BreakHLineInternalBG. The center is
        /// still cleared with SetTile on the foreground layer.
        /// </summary>
        public void CreateExplosionBG(int explosionStartX, int explosionStartY, int diameter, bool produceSoundEffect, bool dropItems = true, Random random = null, bool produceShake = true, bool obscure = false)
        {
            int radius = diameter / 2;
            if(random == null)
                random = new Random();

            SetTile(explosionStartX, explosionStartY, 0);

            int x = 0;
            int y = radius;
            int x0 = explosionStartX;
            int y0 = explosionStartY;
            int delta = 3 - 2 * radius;

            if (radius <= 0)
                return;

            while (y >= x) {
                BreakHLineInternalBG(x0 - x, x0 + x, y0 - y, random, dropItems);
                BreakHLineInternalBG(x0 - y, x0 + y, y0 - x, random, dropItems);
                BreakHLineInternalBG(x0 - x, x0 + x, y0 + y, random, dropItems);
                BreakHLineInternalBG(x0 - y, x0 + y, y0 + x, random, dropItems);

                if (delta < 0) {
                    delta += 4 * (x++) + 6;
                } else {
                    delta += 4 * (x++ - y--) + 10;
                }
            }
        }

        #region Generate

        /// <summary>
        /// Rows 0-25 stay empty. Row 26 is dirt over background 6. Below it, each tile is dirt with
        /// a 1 in 30 chance of ID 58. From row 47, a 7 in 30 chance of ID 48 replaces that, and
        /// from row 57 every tile is ID 8. Later checks override earlier ones because they run in
        /// this order.
        /// </summary>
        public static World GenerateRegular(string name)
        {
            Random random = new Random();
            World world = new World();
            world.Name = name;

            for (int x = 0; x < WORLD_WIDTH; x++)
            {
                for (int y = 0; y < WORLD_HEIGHT; y++)
                {
                    world.Map[x, y, 0] = new Block();
                    world.Map[x, y, 1] = new Block();
                    if (y == 26)
                    {
                        world.Map[x, y, 0].ID = 2; // dirt
                        world.Map[x, y, 1].ID = 6;
                    }
                    if (y > 26)
                    {
                        world.Map[x, y, 0].ID = 2; // dirt
                        if (random.Next(0, 30) < 1)
                            world.Map[x, y, 0].ID = 58;
                        world.Map[x, y, 1].ID = 6;
                    }
                    if (y > 46)
                    {
                        if (random.Next(0, 30) < 7)
                            world.Map[x, y, 0].ID = 48;
                    }
                    if (y > 56)
                    {
                        world.Map[x, y, 0].ID = 8;
                    }
                }
            }
            // Next's upper bound is exclusive, so the door lands in columns 2-97 on row 25, with
            // ID 8 under it in row 26.
            int openingX = random.Next(2, 98);
            world.Map[openingX, 25, 0].ID = 10; // the exit door
            world.Map[openingX, 26, 0].ID = 8;
            return world;
        }

        /// <summary>
        /// Lays out one column per Splicing.spliceData entry inside a frame of ID 82. From the top,
        /// each column has a frame or opening, an empty tile, an ID 74 block holding the result, ID
        /// 16, ID 46 carrying "A + B = C" text, ID 16, an empty tile and a frame tile. The ID 74
        /// block's LongData 0 makes elapsed time huge, so serialization keeps its values at 1000
        /// and 1. Every tile ends up locked with 2 under owner -1.
        /// </summary>
        public static World GenerateRecipeWorld(string name)
        {
            Random random = new Random();
            World world = new World();
            world.Name = name;
            world.WorldLockedBy = 1;
            for (int x = 0; x < WORLD_WIDTH; x++)
            {
                for (int y = 0; y < WORLD_HEIGHT; y++)
                {
                    world.Map[x, y, 0] = new Block();
                    world.Map[x, y, 1] = new Block();
                }
            }
            int startingPosX = 0;
            int startingPosY = 10;
            world.Map[startingPosX + 1, startingPosY + 2, 0] = new Block(10); // exit door
            world.Map[startingPosX + 1, startingPosY + 3, 0] = new Block(8);
            world.Map[startingPosX + 2, startingPosY + 3, 0] = new Block(16);
            world.Map[startingPosX + 2, startingPosY + 2, 0] = new Block(46);
            world.Map[startingPosX + 2, startingPosY + 2, 0].StringData[0] = "Welcome to the Recipe World!\nThis world is designed to\nshow you all the recipes\nin Growalone!!";
            for (int i = 0; i < 8; i++)
            {
                world.Map[startingPosX, startingPosY + i, 0] = new Block(82);
            }
            world.Map[startingPosX + 1, startingPosY + 0, 0] = new Block(82);
            world.Map[startingPosX + 1, startingPosY + 7, 0] = new Block(82);
            world.Map[startingPosX + 2, startingPosY + 0, 0] = new Block(82);
            world.Map[startingPosX + 2, startingPosY + 7, 0] = new Block(82);
            world.Map[startingPosX + 3, startingPosY + 0, 0] = new Block(82);
            world.Map[startingPosX + 3, startingPosY + 7, 0] = new Block(82);
            world.Map[startingPosX + 4, startingPosY + 0, 0] = new Block(82);
            world.Map[startingPosX + 4, startingPosY + 7, 0] = new Block(82);
            int dispX = 5;
            int dispY = 0;
            foreach(var d in Splicing.spliceData)
            {
                // In later bands, the top row is the previous band's bottom row, so it is emptied
                // to join the two.
                if (dispY == 0)
                {
                    world.Map[dispX + startingPosX, startingPosY + dispY, 0] = new Block(82);
                }
                else
                {
                    world.Map[dispX + startingPosX, startingPosY + dispY, 0] = new Block(0);
                }
                world.Map[dispX + startingPosX, 2 + startingPosY + dispY, 0] = new Block(74);
                world.Map[dispX + startingPosX, 2 + startingPosY + dispY, 0].IntData[0] = d.Value.result;
                world.Map[dispX + startingPosX, 2 + startingPosY + dispY, 0].IntData[1] = 1000;
                world.Map[dispX + startingPosX, 2 + startingPosY + dispY, 0].IntData[2] = 1000;
                world.Map[dispX + startingPosX, 2 + startingPosY + dispY, 0].IntData[3] = 1;
                world.Map[dispX + startingPosX, 2 + startingPosY + dispY, 0].LongData = 0;
                world.Map[dispX + startingPosX, 4 + startingPosY + dispY, 0] = new Block(46);
                world.Map[dispX + startingPosX, 4 + startingPosY + dispY, 0].StringData[0] = ItemData.ReturnItemName(d.Key.FirstIngredient) + " + " + ItemData.ReturnItemName(d.Key.SecondIngredient) + " = " + ItemData.ReturnItemName(d.Value.result);
                world.Map[dispX + startingPosX, 3 + startingPosY + dispY, 0] = new Block(16);
                world.Map[dispX + startingPosX, 5 + startingPosY + dispY, 0] = new Block(16);
                world.Map[dispX + startingPosX, 7 + startingPosY + dispY, 0] = new Block(82);
                dispX++;
                // make new line
                if(dispX >= 98)
                {
                    // Wrap example: when dispX reaches 98, frame tiles go at x 98 and a full wall
                    // at x 99. The next band starts 7 rows lower, with a wall at x 3, an opening
                    // at x 4 and its first entry at x 5.
                    dispX--;
                    world.Map[dispX + 1 + startingPosX, startingPosY + dispY, 0] = new Block(82);
                    world.Map[dispX + 1 + startingPosX, 7 + startingPosY + dispY, 0] = new Block(82);
                    dispX++;
                    for (int i = 0; i < 8; i++)
                        world.Map[dispX + 1 + startingPosX, i + startingPosY + dispY, 0] = new Block(82);
                    dispX = startingPosX + 3;
                    dispY += 7;
                    for (int i = 0; i < 8; i++)
                        world.Map[dispX + startingPosX, i + startingPosY + dispY, 0] = new Block(82);
                    dispX++;
                    world.Map[dispX + startingPosX, startingPosY + dispY, 0] = new Block(0);
                    world.Map[dispX + startingPosX, 7 + startingPosY + dispY, 0] = new Block(82);
                    dispX++;
                }
            }
            // Closes the last band by framing the next free column and building a full wall one
            // column further.
            if (dispY == 0)
            {
                world.Map[dispX + startingPosX, startingPosY + dispY, 0] = new Block(82);
                world.Map[dispX + startingPosX, 7 + startingPosY + dispY, 0] = new Block(82);
            }
            else
            {
                world.Map[dispX + startingPosX, 7 + startingPosY + dispY, 0] = new Block(82);
            }
            dispX++;
            for (int i = 0; i < 8; i++)
            {
                world.Map[dispX + startingPosX, i + startingPosY + dispY, 0] = new Block(82);
            }
            world.weatherMachine = WeatherMachine.Space;
            world.WorldLockedBy = -1;
            world.Map[99, 59, 0] = new Block(38);
            for (int x = 0; x < world.Width; x++)
            {
                for (int y = 0; y < world.Height; y++)
                {
                    world.Locked[x, y] = 2;
                }
            }
            return world;
        }

        /// <summary>
        /// Only the exact name RECIPES gets the recipe layout. WorldDatabase upper-cases names
        /// before calling, so any casing a player types reaches it.
        /// </summary>
        public static World Generate(string name)
        {
            if(name == "RECIPES")
                return GenerateRecipeWorld(name);
            return GenerateRegular(name);
        }
        #endregion
        #region Extra

        public World() { }

        /// <summary>
        /// Writes worlds/world_&lt;Name&gt;.lvl from SerializeRaw, creating the folder first; an
        /// existing file is overwritten.
        /// </summary>
        public void Save()
        {
            if (!Directory.Exists("worlds"))
                Directory.CreateDirectory("worlds");
            Console.Write($"Saving world {this.Name}...");
            File.WriteAllBytes("worlds/world_" + this.Name + ".lvl", SerializeRaw());
            Console.WriteLine("Done!");
        }

        /// <summary>
        /// Reads the SerializeRaw layout back. A missing file yields a generated world that is not
        /// saved here. Old files start with the width byte, while new ones start with a marker
        /// above 110 and a format number before the width. Example: a file from SerializeRaw begins
        /// 118, 2, 100, which gives format 2 and width 100.
        /// </summary>
        public static World LoadFile(string name)
        {
            if (File.Exists("worlds/world_" + name + ".lvl"))
            {
                Console.Write("Loading world " + name + "... ");
                BinaryDeserialization bs = new BinaryDeserialization();
                bs.buffer = File.ReadAllBytes("worlds/world_" + name + ".lvl");
                int format = 0;
                byte nextByte = bs.GetByte();
                if (nextByte > 110)
                {
                    format = bs.GetByte();
                    nextByte = bs.GetByte();
                    Console.Write(" This is a new format world. ");
                }
                else
                {
                    Console.Write(" This is an old format world. ");
                }
                World ret = new World();
                ret.Width = nextByte;
                ret.Height = bs.GetByte();
                // The arrays are resized to the stored width and height before any tile is read,
                // since the tile loop indexes them.
                ret.Map = new Block[ret.Width, ret.Height, 5];
                ret.Timeout = new byte[ret.Width, ret.Height];
                ret.Locked = new int[ret.Width, ret.Height];

                ret.weatherMachine = (WeatherMachine)bs.GetByte();
                ret.WorldLockedBy = bs.GetInt();
                ret.Name = bs.GetString();
                for (int y = 0; y < ret.Height; y++)
                    for (int x = 0; x < ret.Width; x++)
                    {
                        ret.Map[x, y, 0] = new Block();
                        ret.Map[x, y, 1] = new Block();
                        ret.Map[x, y, 0].ID = bs.GetShort();
                        ret.Map[x, y, 1].ID = bs.GetShort();
                        for (int i = 0; i < 5; i++)
                            ret.Map[x, y, 0].IntData[i] = bs.GetInt();
                        for (int i = 0; i < 5; i++)
                            ret.Map[x, y, 0].StringData[i] = bs.GetString();
                        ret.Map[x, y, 0].FloatData = bs.GetFloat();
                        ret.Map[x, y, 0].LongData = bs.GetLong();
                        ret.Map[x, y, 0].facingLeft = bs.GetBool();
                        ret.Map[x, y, 0].Obscured = bs.GetBool();
                        ret.Locked[x, y] = bs.GetInt();
                    }
                Int16 itemCount = bs.GetShort();
                for(int i = 0; i < itemCount; i++)
                {
                    Int16 key = bs.GetShort();
                    WorldItem value = new WorldItem()
                    {
                        PosX = bs.GetInt(),
                        PosY = bs.GetInt(),
                        ID = bs.GetShort(),
                        amount = bs.GetInt()
                    };
                    // The saved slot index restores each item to its original slot.
                    ret.worldItems[key] = value;
                }
                // Later-format fields are read only when the format number says they exist, so old
                // files load with an empty owner name and Banned false.
                if (format >= 1)
                {
                    ret.WorldLockedByName = bs.GetString();

                }
                if(format >= 2)
                {
                    ret.Banned = bs.GetBool();
                }
                Console.WriteLine("Done!");
                return ret;
            }
            else
            {
                Console.WriteLine("Generating world " + name + "...");
                return World.Generate(name);
            }
        }

        /// <summary>
        /// Marks a square of tiles around the lock with userId. The span runs from pos - (d - 1) /
        /// 2 to pos + (d + 1) / 2, exclusive; for example, d 5 at x 10 covers 8 through 12. Border
        /// tiles and tiles nearer the edge than d / 2 are skipped. With d 5, width 100 and height
        /// 60, that leaves columns 2-98 and rows 2-58.
        /// </summary>
        public void LockArea(int lockPosX, int lockPosY, int diameter, int userId)
        {
            int startX = lockPosX - (diameter - 1) / 2;
            int startY = lockPosY - (diameter - 1) / 2;
            int endX = lockPosX + (diameter + 1) / 2;
            int endY = lockPosY + (diameter + 1) / 2;
            for(int tempX = startX; tempX < endX; tempX++)
            {
                for (int tempY = startY; tempY < endY; tempY++)
                {
                    if(tempX >= 1 && tempY >= 1 && tempX <= this.Width - 2 && tempY <= this.Height - 2)
                        if (tempX >= diameter/2 && tempY >= diameter / 2 && tempX <= this.Width - diameter / 2 + 1 && tempY <= this.Height - diameter / 2 + 1)
                            Locked[tempX, tempY] = userId;
                }
            }
        }
        #endregion
    }
}
