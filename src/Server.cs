/*
 * Runs the server side of a tile-based multiplayer game on a Lidgren NetServer, with one
 * PlayerData per connection keyed by the connection's RemoteUniqueIdentifier. Account logins and
 * registrations read and write per-user files under players/, and a counter file hands out user
 * ids. Outgoing packets share one framing: an int32 message type, an int32 payload length, then
 * the payload, all sent reliable and ordered. World entry and exit, tile edits, lock placement and
 * clothing changes are sent to every connected peer whose currentWorld matches the actor's. A save
 * thread and a console command loop run beside the main loop and use the same dictionaries. Most
 * methods index playerDatas directly, so the peer must already have an entry.
 */
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Threading;

namespace GrowaloneServerV1
{
    public partial class Server
    {
        /// <summary>
        /// Per-connection player state, keyed by NetConnection.RemoteUniqueIdentifier. Run adds an
        /// entry when a connection reaches Connected and removes it on Disconnected. Direct
        /// indexing elsewhere throws KeyNotFoundException for a peer with no entry, which is why
        /// GetPlayersWorld wraps its lookup in try/catch. SaveThread and ServerInput read this
        /// dictionary from their own threads.
        /// </summary>
        public Dictionary<long, PlayerData> playerDatas = new Dictionary<long, PlayerData>();
        /// <summary>
        /// Loaded worlds keyed by name. GetWorld takes the requester's rank level as well as the
        /// name and may throw; callers turn that into a console message or a null world.
        /// UpdateEveryWorld saves and removes empty worlds from worlds once more than 35 are
        /// loaded.
        /// </summary>
        public WorldDatabase worldDatabase = new WorldDatabase();

        /// <summary>
        /// Built in the constructor, but it doesn't accept clients until Run calls Start. All sends
        /// and the Connections list used for world-wide broadcasts go through it.
        /// </summary>
        public NetServer server;
        /// <summary>
        /// Stays null until Run assigns Bans.DeserializeRaw(). BanPlayer, the logon ban check and
        /// the console commands all need it set, and SaveThread and the exit command write it back
        /// with SerializeRaw.
        /// </summary>
        public Bans bans;

        /// <summary>
        /// Run fills both texts from content files or built-in defaults. SendLogonDialog skips the
        /// dialog while LogonDialog is empty.
        /// </summary>
        public string LogonDialogTitle = "";
        public string LogonDialog = "";

        /// <summary>
        /// Set at the start of Run. The /stats chat command subtracts it from DateTime.Now to
        /// report uptime.
        /// </summary>
        public DateTime startedAt;

        /// <summary>
        /// Configures the peer but doesn't start it. Lidgren only lets clients connect when they
        /// use the same application identifier string passed to NetPeerConfiguration here.
        /// </summary>
        public Server(short port)
        {
            NetPeerConfiguration config = new NetPeerConfiguration("GrowaloneMultiplayer3219842");

            // Discovery requests are off by default in Lidgren. Enabling them lets Run answer
            // DiscoveryRequest messages with SendDiscoveryResponse before any connection exists.
            config.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);

            config.Port = port;
            // With auto-flush on, each SendMessage is queued and sent by the library's own thread,
            // so no caller needs to call FlushSendQueue.
            config.AutoFlushSendQueue = true;
            config.MaximumConnections = 1024;
            // 2048 * 1024 = 2,097,152 bytes is the starting buffer size for each message from
            // CreateMessage. SendWorld puts a whole serialized world into one message.
            config.DefaultOutgoingMessageCapacity = 2048 * 1024; // 2MB
            // 2048 * 4096 = 8,388,608 bytes for the socket send buffer. The trailing comment
            // rounds this to 8MB.
            config.SendBufferSize = 2048 * 4096; // 8MB

            server = new NetServer(config);
        }

        /// <summary>
        /// One shared generator for gem and drop rolls, drop offsets, harvest counts and
        /// explosions. Random isn't thread-safe, and the shown uses all run on the main message
        /// loop.
        /// </summary>
        public static Random RNG = new Random();

        /// <summary>
        /// Return codes: 1 on success with playerData set to the loaded file, -1 on a hash
        /// mismatch, -2 for an empty or non-alphanumeric name or a missing file, -3 when hashing or
        /// loading throws. Every failure path sets playerData to defPdata, so the out value is
        /// always assigned. Checking characters before building the path keeps anything except A–Z
        /// and 0–9 out of the file name.
        /// </summary>
        public int LoginPlayer(string username, string password, PlayerData defPdata, out PlayerData playerData)
        {
            if (string.IsNullOrEmpty(username) || !IsAlphaNumOnly(username))
            {
                playerData = defPdata;
                return -2; // Player not found OR file not found
            }
            // The file name uses the lowercased name, the same path RegisterPlayer checks and
            // creates. "Bob" and "bob" therefore reach the same account.
            if (File.Exists("players/player_" + username.ToLower() + ".plr"))
            {
                try
                {
                    // The password is hashed with the same Utils.HashPassword that RegisterPlayer
                    // uses, and the two hashes are compared as plain strings.
                    var hash = Utils.HashPassword(password);
                    var pdata = PlayerData.LoadFile(username);

                    if (pdata.HashedPassword == hash)
                    {
                        playerData = pdata;
                        // UserName takes the name as typed. Run's logon handler later overwrites
                        // UserName with the client-reported userName field.
                        playerData.UserName = username;
                        return 1;
                    }
                    else
                    {
                        playerData = defPdata;
                        return -1; // Wrong password
                    }
                }
                catch (Exception) { playerData = defPdata;  return -3; } // Some weird obscure error happened, probably corrupted file.
            }
            else
            {
                playerData = defPdata;
                return -2; // Player not found OR file not found
            }
        }

        /// <summary>
        /// Upper-cases first, so the single class [^A-Z0-9] covers both letter cases. "Abc1"
        /// becomes "ABC1" and passes, while "a_b" fails on '_'. An empty string has nothing to
        /// match and returns true, so callers test for empty on their own. Letters outside A–Z,
        /// even after upper-casing, fail.
        /// </summary>
        public bool IsAlphaNumOnly(string str)
        {
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^A-Z0-9]");
            string uppered = str.ToUpper();
            return !rgx.IsMatch(uppered);
        }
        /// <summary>
        /// Allows ASCII letters, digits and the four symbols . @ _ -. Any other character,
        /// including a space, fails. "p@ss-1" passes and "pass word" doesn't. No length rule here;
        /// RegisterPlayer checks length first.
        /// </summary>
        public bool IsCorrectPass(string str)
        {
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^A-Z0-9a-z.@_\\-]");
            return !rgx.IsMatch(str);
        }


        /// <summary>
        /// Reads the next free id from content/total_uids.txt, hands it out, then writes back id +
        /// 1. With no file the first id is 40. Example: the file holds "57", so the user gets 57
        /// and the file becomes "58". If the file exists but doesn't parse, int.TryParse sets
        /// nextUserID to 0, so that call hands out 0.
        /// </summary>
        public void AssignUserID(out int userID)
        {
            int nextUserID = 40;
            if (File.Exists("content/total_uids.txt"))
            {
                int.TryParse(File.ReadAllText("content/total_uids.txt"), out nextUserID);
            }
            userID = nextUserID;
            nextUserID++;
            File.WriteAllText("content/total_uids.txt", nextUserID.ToString());
        }

        /// <summary>
        /// Return codes: 1 saved, -1 the file already exists, -2 bad username, -3 bad password, -4
        /// bad email, -5 bad or mismatched confirmation. The checks run in a fixed order: blanks,
        /// then lengths, then existence, then allowed characters, then the match. The first failure
        /// decides the code. OnRegisterPlayer maps each code to a console message, so a new code
        /// needs a case there too.
        /// </summary>
        public int RegisterPlayer(ref PlayerData pdata, string username, string password, string confirmpass, string email)
        {
            // IsNullOrWhiteSpace already returns true for null and empty, so the first test in
            // each of these pairs adds nothing.
            if (string.IsNullOrEmpty(email) || string.IsNullOrWhiteSpace(email))
            {
                return -4;
            } 
            if (string.IsNullOrEmpty(username) || string.IsNullOrWhiteSpace(username))
            {
                return -2;
            } 
            if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(password))
            {
                return -3;
            } 
            if (string.IsNullOrEmpty(confirmpass) || string.IsNullOrWhiteSpace(confirmpass))
            {
                return -5;
            }
            // Username must be 3 to 15 characters inclusive. A 2-character name fails here even if
            // it is otherwise valid.
            if (username.Length < 3 || username.Length > 15)
            {
                return -2; 
            }
            // Password and confirmation must each be 3 to 20 characters. A confirmation that is
            // too short or long reports -3 (password), not -5.
            if (password.Length < 3 || password.Length > 20)
            {
                return -3; 
            }
            if (confirmpass.Length < 3 || confirmpass.Length > 20)
            {
                return -3; 
            }
            if (email.Length > 100)
            {
                return -4; 
            }
            // The same lowercased path LoginPlayer reads, so a name differing only in case counts
            // as taken.
            if (File.Exists("players/player_" + username.ToLower() + ".plr"))
            {
                return -1; 
            }
            if (!IsAlphaNumOnly(username))
            {
                return -2; 
            }
            // Exact, case-sensitive comparison. It runs after both length checks, so strings of
            // different valid lengths reach this step and fail with -5.
            if (password != confirmpass)
            {
                return -5; 
            }
            if (!IsCorrectPass(password))
            {
                return -3;
            }
            // Only the hash is stored. The name is saved lowercased, so later displays show the
            // lowercase form whatever the player typed.
            pdata.HashedPassword = Utils.HashPassword(password);
            pdata.name = username.ToLower();
            pdata.savedContactInfo = email;
            // The new id is written straight into pdata.userID through the out parameter, and the
            // counter file is updated at once, before SaveFile.
            AssignUserID(out pdata.userID);
            pdata.SaveFile();
            return 1; 
        }

        /// <summary>
        /// Wire layout: int32 message type, int32 byte count, then the ASCII bytes. Run's receive
        /// path reads the same three parts. Encoding.ASCII turns any non-ASCII character into '?',
        /// one byte each, so the count equals contents.Length. Example: "Hi!" is sent as type, 3,
        /// then 3 bytes.
        /// </summary>
        public void SendPacket(NetConnection peer, NetMessage type, string contents)
        {
            NetOutgoingMessage packet = server.CreateMessage();
            packet.Write((int)type);
            // encode text
            byte[] bytes = Encoding.ASCII.GetBytes(contents.ToCharArray(), 0, contents.Length);
            packet.Write(bytes.Length);
            packet.Write(bytes);
            server.SendMessage(packet, peer, NetDeliveryMethod.ReliableOrdered);
        }
        /// <summary>
        /// Same framing as SendPacket but with ready-made bytes, used for
        /// GameUpdatePacket.GetBytes() and BinarySerialization buffers.
        /// </summary>
        public void SendPacketRaw(NetConnection peer, NetMessage type, byte[] data)
        {
            NetOutgoingMessage packet = server.CreateMessage();
            packet.Write((int)type);
            packet.Write(data.Length);
            packet.Write(data);
            server.SendMessage(packet, peer, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The world payload is built per recipient from the recipient's userID and rankLevel. The
        /// next packet packs four switch states into blockPlaced as bits 1, 2, 4 and 8. Example:
        /// on-off and pressure switches on, others off, gives 1 | 8 = 9.
        /// </summary>
        public void SendWorld(NetConnection peer, World world)
        {
            SendPacketRaw(peer, NetMessage.WorldLoad, world.SerializeRawForSending(playerDatas[peer.RemoteUniqueIdentifier].userID, playerDatas[peer.RemoteUniqueIdentifier].rankLevel));

            GameUpdatePacket packet = new GameUpdatePacket();
            packet.packetType = GameUpdatePacketType.SetOnOffBlockStates;
            packet.blockPlaced = (world.onOffSwitchState ? 1 : 0) | (world.trueFalseSwitchState ? 2 : 0) | (world.ninjaSwitchState ? 4 : 0) | (world.pSwitchState ? 8 : 0);
            SendPacketRaw(peer, NetMessage.GamePacket, packet.GetBytes());
        }
        public void SendPlayerData(NetConnection peer, PlayerData playerData)
        {
            SendPacketRaw(peer, NetMessage.PlayerDataLoad, playerData.SerializeRaw());
        }
        public void SendInventory(NetConnection peer, Inventory inv)
        {
            SendPacketRaw(peer, NetMessage.InventoryLoad, inv.SerializeRaw());
        }
        /// <summary>
        /// Payload: x and y as single bytes, the lock's item id (z) as a short, then the flag byte
        /// w. Casting to byte keeps only the low 8 bits, so coordinates above 255 wrap.
        /// </summary>
        public void SendApplyLock(NetConnection peer, LockedArea locked, byte w)
        {
            BinarySerialization p = new BinarySerialization();
            p.AddByte((byte)locked.x);
            p.AddByte((byte)locked.y);
            p.AddShort((short)locked.z);
            p.AddByte(w);
            SendPacketRaw(peer, NetMessage.LockApply, p.buffer);
        }
        /// <summary>
        /// Byte layout identical to SendApplyLock. Only the message type differs, which lets the
        /// client tell a world-wide lock from an area lock.
        /// </summary>
        public void SendApplyWorldLock(NetConnection peer, LockedArea locked, byte w)
        {
            BinarySerialization p = new BinarySerialization();
            p.AddByte((byte)locked.x);
            p.AddByte((byte)locked.y);
            p.AddShort((short)locked.z);
            p.AddByte(w);
            SendPacketRaw(peer, NetMessage.WorldLockApply, p.buffer);
        }

        /// <summary>
        /// Puts a player into a world. It loads the world, sends the map, places the player on the
        /// main door and sets the spawn point. Then, for every connected peer in that world, it
        /// sends the newcomer's spawn, suit, clothing and name. For each other peer it also sends
        /// that peer's state back to the newcomer. Unknown peers are ignored. A GetWorld failure is
        /// reported to the client and leaves currentWorld unchanged.
        /// </summary>
        public void OnEnterWorld(NetConnection peer, string name)
        {
            if (!playerDatas.ContainsKey(peer.RemoteUniqueIdentifier))
            {
                return;
            }
            World world = null;
            try
            {
                // GetWorld may throw for a name or rank it rejects. The exception message is
                // logged and sent to the player's console, and nothing else changes.
                world = worldDatabase.GetWorld(name, playerDatas[peer.RemoteUniqueIdentifier].rankLevel);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().ToString() + ": " + e.Message);
                SendConsoleMessage(peer, "`o" + e.Message);
                return;
            }
            SendWorld(peer, world);

            // currentWorld is set before the head count below, so the loop counts the entering
            // player too. The decrement afterwards removes them: 3 players already inside are
            // counted as 4 and reported as 3.
            playerDatas[peer.RemoteUniqueIdentifier].currentWorld = world.Name;

            int doorX = 0;
            int doorY = 0;
            // Scans columns, then rows, and overwrites the position on every MainDoor match, so
            // the last match in that order wins. With no main door the player lands at (0, 0).
            for (int i = 0; i < world.Width; i++)
            {
                for (int j = 0; j < world.Height; j++)
                {
                    if (ItemData.GetProperty(world.Map[i, j, 0].ID, "MainDoor"))
                    {
                        doorX = i;
                        doorY = j;
                    }
                }
            }
            playerDatas[peer.RemoteUniqueIdentifier].x = doorX;
            playerDatas[peer.RemoteUniqueIdentifier].y = doorY;

            int othersHere = 0;
            foreach (var p in server.Connections)
            {
                PlayerData pD;
                if (p.Status == NetConnectionStatus.Connected && playerDatas.TryGetValue(p.RemoteUniqueIdentifier, out pD) && pD.currentWorld == world.Name)
                {
                    othersHere++;
                }
            }
            othersHere--;

            // ConnectionsCount counts every Lidgren connection, including ones that haven't
            // finished logging on.
            SendConsoleMessage(peer, "`oWorld `w" + world.Name + $"`o entered. There are `w{othersHere}`o others here, `w{server.ConnectionsCount}`o online.");
            if (!string.IsNullOrWhiteSpace(world.WorldLockedByName))
            {
                SendConsoleMessage(peer, "`2[`w" + world.Name + "`o owned by `w" + world.WorldLockedByName + "`2]");
            }

            // Looks the world up again by the currentWorld just set. A null result bans the peer
            // permanently under "AntiCheat" and stops before currentPeople is incremented.
            World playersWorld = GetPlayersWorld(peer);

            if (playersWorld == null)
            {
                BanPlayer(peer, -1, "AntiCheat", "Cheating");
                return;
            }
            // Paired with the decrement in OnExitWorld. UpdateEveryWorld unloads worlds whose
            // count is below 1, so this count decides whether a world stays loaded.
            playersWorld.currentPeople++;

            GameUpdatePacket spawnpointPacket = new GameUpdatePacket();
            spawnpointPacket.packetType = GameUpdatePacketType.SetSpawnpoint;
            spawnpointPacket.X = doorX;
            spawnpointPacket.Y = doorY;
            // Only the entering player receives the spawn point.
            SendPacketRaw(peer, NetMessage.GamePacket, spawnpointPacket.GetBytes());

            foreach (var p in server.Connections)
            {
                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == world.Name)
                {
                    GameUpdatePacket packet = new GameUpdatePacket();
                    packet.packetType = GameUpdatePacketType.SpawnPlayer;
                    packet.X = doorX;
                    packet.Y = doorY;
                    packet.playerID = playerDatas[peer.RemoteUniqueIdentifier].netID;
                    // punchedTileX marks the copy that goes to the entering player itself (1)
                    // apart from the copies other players receive (0).
                    packet.punchedTileX = (short)(p.RemoteUniqueIdentifier == peer.RemoteUniqueIdentifier ? 1 : 0);
                    SendPacketRaw(p, NetMessage.GamePacket, packet.GetBytes());

                    GameUpdatePacket packet1 = new GameUpdatePacket();
                    packet1.packetType = GameUpdatePacketType.SetPlayerSet;
                    packet1.blockPlaced = playerDatas[peer.RemoteUniqueIdentifier].Set_ID;
                    packet1.playerID = packet.playerID;
                    SendPacketRaw(p, NetMessage.GamePacket, packet1.GetBytes());

                    GameUpdatePacket packet2 = new GameUpdatePacket();
                    packet2.packetType = GameUpdatePacketType.SetClothing;
                    packet2.blockPlaced = playerDatas[peer.RemoteUniqueIdentifier].WingCloth;
                    // Pet and mask item ids are cast to short to fit punchedTileX and
                    // punchedTileY, so ids above 32767 wrap. UpdateClothes uses the same field
                    // mapping.
                    packet2.punchedTileX = (short)playerDatas[peer.RemoteUniqueIdentifier].PetsCloth;
                    packet2.punchedTileY = (short)playerDatas[peer.RemoteUniqueIdentifier].MaskCloth;
                    packet2.playerID2 = playerDatas[peer.RemoteUniqueIdentifier].ExtraCloth;
                    packet2.playerID = packet.playerID;
                    packet2.X = playerDatas[peer.RemoteUniqueIdentifier].x;
                    packet2.Y = playerDatas[peer.RemoteUniqueIdentifier].y;
                    SendPacketRaw(p, NetMessage.GamePacket, packet2.GetBytes());

                    // Other players see the newcomer's displayName, which can carry a rank prefix
                    // or a /nick value.
                    SendPacket(p, NetMessage.GameMessage, $"action|change_name\nnetID|{playerDatas[peer.RemoteUniqueIdentifier].netID}\nname|{playerDatas[peer.RemoteUniqueIdentifier].displayName}");

                    // Only existing occupants reach this block. The newcomer gets their spawn,
                    // suit, clothing and switch states. The name sent back uses each occupant's
                    // name field, not displayName.
                    if (p.RemoteUniqueIdentifier != peer.RemoteUniqueIdentifier)
                    {
                        GameUpdatePacket packet3 = new GameUpdatePacket();
                        packet3.packetType = GameUpdatePacketType.SpawnPlayer;
                        packet3.X = playerDatas[p.RemoteUniqueIdentifier].x;
                        packet3.Y = playerDatas[p.RemoteUniqueIdentifier].y;
                        packet3.playerID = playerDatas[p.RemoteUniqueIdentifier].netID;
                        packet3.punchedTileX = 0;
                        SendPacketRaw(peer, NetMessage.GamePacket, packet3.GetBytes());

                        GameUpdatePacket packet4 = new GameUpdatePacket();
                        packet4.packetType = GameUpdatePacketType.SetPlayerSet;
                        packet4.blockPlaced = playerDatas[p.RemoteUniqueIdentifier].Set_ID;
                        packet4.playerID = playerDatas[p.RemoteUniqueIdentifier].netID;
                        SendPacketRaw(peer, NetMessage.GamePacket, packet4.GetBytes());

                        GameUpdatePacket packet12 = new GameUpdatePacket();
                        packet12.packetType = GameUpdatePacketType.SetClothing;
                        packet12.blockPlaced = playerDatas[p.RemoteUniqueIdentifier].WingCloth;
                        packet12.punchedTileX = (short)playerDatas[p.RemoteUniqueIdentifier].PetsCloth;
                        packet12.punchedTileY = (short)playerDatas[p.RemoteUniqueIdentifier].MaskCloth;
                        packet12.playerID2 = playerDatas[p.RemoteUniqueIdentifier].ExtraCloth;
                        packet12.playerID = playerDatas[p.RemoteUniqueIdentifier].netID;
                        packet12.X = playerDatas[p.RemoteUniqueIdentifier].x;
                        packet12.Y = playerDatas[p.RemoteUniqueIdentifier].y;
                        SendPacketRaw(peer, NetMessage.GamePacket, packet12.GetBytes());

                        GameUpdatePacket packet13 = new GameUpdatePacket();
                        packet13.packetType = GameUpdatePacketType.SetOnOffBlockStates;
                        // Same four-bit switch mask as in SendWorld. It is sent to the newcomer
                        // once for each other occupant.
                        packet13.blockPlaced = (world.onOffSwitchState ? 1 : 0) | (world.trueFalseSwitchState ? 2 : 0) | (world.ninjaSwitchState ? 4 : 0) | (world.pSwitchState ? 8 : 0);
                        SendPacketRaw(peer, NetMessage.GamePacket, packet13.GetBytes());

                        SendPacket(peer, NetMessage.GameMessage, $"action|change_name\nnetID|{playerDatas[p.RemoteUniqueIdentifier].netID}\nname|{playerDatas[p.RemoteUniqueIdentifier].name}");
                        // Occupants get the join notice both as a bubble over the newcomer's netID
                        // and as a console line.
                        SendTalkBubble(p, $"`#<`w{playerDatas[peer.RemoteUniqueIdentifier].name}`# entered the world>", playerDatas[peer.RemoteUniqueIdentifier].netID);
                        SendConsoleMessage(p, $"`#<`w{playerDatas[peer.RemoteUniqueIdentifier].name}`# entered the world>");
                    }
                }
            }
        }

        /// <summary>
        /// Takes the player out of their world. It decrements the head count, shows the world list,
        /// sets currentWorld to "EXIT" and clears the pending lock or wrench target. A RemovePlayer
        /// packet then goes to everyone still in the world named by name. If the current world
        /// can't be resolved, the peer is banned permanently and nothing else happens.
        /// </summary>
        public void OnExitWorld(NetConnection peer, string name)
        {
            World world = GetPlayersWorld(peer);

            if (world == null)
            {
                BanPlayer(peer, -1, "AntiCheat", "Cheating");
                return;
            }
            world.currentPeople--;
            SendWorldSelect(peer);

            // "EXIT" is the marker the disconnect handler in Run checks to skip a second
            // OnExitWorld. Because it is set before the broadcast loop, the leaving player no
            // longer matches name there, so only those who stay get RemovePlayer.
            playerDatas[peer.RemoteUniqueIdentifier].currentWorld = "EXIT";
            // The same fields hold the tile picked by UseWrench, so clearing them also ends any
            // pending sign or door edit. Coordinates of -1 fail the range checks in the dialog
            // handlers.
            playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockAtX = -1;
            playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockAtY = -1;
            playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockOfThisKind = 0;

            foreach (var p in server.Connections)
            {
                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == name)
                {
                    GameUpdatePacket packet = new GameUpdatePacket();
                    packet.packetType = GameUpdatePacketType.RemovePlayer;
                    packet.playerID = playerDatas[peer.RemoteUniqueIdentifier].netID;
                    SendPacketRaw(p, NetMessage.GamePacket, packet.GetBytes());

                    if (peer.RemoteUniqueIdentifier != p.RemoteUniqueIdentifier)
                    {
                        SendTalkBubble(p, $"`#<`w{playerDatas[peer.RemoteUniqueIdentifier].name}`# left the world>", playerDatas[peer.RemoteUniqueIdentifier].netID);
                        SendConsoleMessage(p, $"`#<`w{playerDatas[peer.RemoteUniqueIdentifier].name}`# left the world>");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the world named by the peer's currentWorld, or null. The dictionary index is
        /// inside the try too, so a peer with no playerDatas entry also gets null instead of an
        /// exception.
        /// </summary>
        public World GetPlayersWorld(NetConnection peer)
        {
            World world;
            try
            {
                world = worldDatabase.GetWorld(playerDatas[peer.RemoteUniqueIdentifier].currentWorld, playerDatas[peer.RemoteUniqueIdentifier].rankLevel);
            }
            catch
            {
                return null;
            }
            return world;
        }

        /// <summary>
        /// Decides whether a player may edit tile (x, y). Rank 20 and above and the world-lock
        /// owner always may. Under someone else's world lock only tiles marked 1 are open. With no
        /// world lock, tiles marked 1 are closed and all others open. Example: world locked by uid
        /// 5, player uid 7: Locked 2 gives false, Locked 1 gives true. Unlocked world, Locked 1
        /// gives false. x and y aren't range-checked here.
        /// </summary>
        public bool OwnsArea(World world, int x, int y, int uid, PlayerData playerData)
        {
            if (playerData.rankLevel >= 20)
            {
                return true;
            }
            if (world.WorldLockedBy == uid)
            {
                return true;
            }
            if (world.WorldLockedBy != 0)
            {
                if (world.Locked[x, y] == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (world.Locked[x, y] == 1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Places the lock confirmed through the place_lock dialog, using the target stored by
        /// UseLock. It returns false, and the caller prints "Unable to place lock", when there is
        /// no world, the target is out of range (both also ban), a second world lock is tried, or
        /// the player is a guest. Every other path returns true, even when the tile condition fails
        /// and nothing is placed, and the caller then starts the one-minute cooldown.
        /// </summary>
        public bool OnApplyLock(int x, int y, int tile, NetConnection peer, int causedBy)
        {
            World world = GetPlayersWorld(peer);
            PlayerData playerData = playerDatas[peer.RemoteUniqueIdentifier];
            if (world == null)
            {
                BanPlayer(peer, -1, "AntiCheat", "Cheating");
                return false;
            }
            if (x < 0 || y < 0 || x >= world.Width || y >= world.Height)
            {
                BanPlayer(peer, -1, "AntiCheat", "Cheating");
                return false;
            }
            // Reads the lock kind from the stored field, not from tile. Run passes that same field
            // as tile, so the two agree.
            if (ItemData.GetProperty(playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockOfThisKind, "WorldLock") && world.WorldLockedBy != 0)
            {
                return false;
            }
            // Needs an empty foreground tile, the item held (ContainsItem returns a slot index, or
            // -1 if absent) and edit rights at the target.
            if (world.Map[x, y, 0].ID == 0 && playerData.inventory.ContainsItem(tile, 0) > -1 && OwnsArea(world, x, y, playerData.userID, playerData))
            {
                // A userID of 0 is refused. RegisterPlayer hands out ids starting from the counter
                // file, 40 when the file is missing.
                if (playerData.userID == 0)
                {
                    SendConsoleMessage(peer, "Can't apply lock, you're a guest.");
                    return false;
                }

                GameUpdatePacket update = new GameUpdatePacket();
                update.blockPlaced = tile;
                update.punchedTileX = (short)x;
                update.punchedTileY = (short)y;
                update.playerID = causedBy;

                // The tile is written before any packet goes out. The SetTile update built above
                // is broadcast at the end of this branch.
                world.Map[x, y, 0] = new Block { ID = tile };
                update.packetType = GameUpdatePacketType.SetTile;

                GameUpdatePacket removeItem = new GameUpdatePacket();
                removeItem.packetType = GameUpdatePacketType.RemoveItem;
                removeItem.blockPlaced = tile;
                // playerID2 carries the count (1) in item add and remove packets here and
                // elsewhere.
                removeItem.playerID2 = 1;
                SendPacketRaw(peer, NetMessage.GamePacket, removeItem.GetBytes());

                playerData.inventory.DrainItem(tile, 1);

                // A world lock records the owner, then marks every tile not already 1 as 2.
                // OwnsArea denies tiles marked 2 to everyone but the owner. nflags is read after
                // the marking, so it holds the lock tile's own mark: 2, or 1 if a smaller lock
                // already covered that tile.
                if (ItemData.GetProperty(tile, "WorldLock"))
                {
                    Console.WriteLine("World lock applied");
                    world.WorldLockedBy = playerData.userID;
                    world.WorldLockedByName = playerData.PlayerName;
                    for (int y2 = 0; y2 < world.Height; y2++)
                    {
                        for (int x2 = 0; x2 < world.Width; x2++)
                        {
                            if (world.Locked[x2, y2] != 1)
                            {
                                world.Locked[x2, y2] = 2;
                            }
                        }
                    }
                    byte nflags = (byte)world.Locked[x, y];
                    foreach (var p in server.Connections)
                    {
                        if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[peer.RemoteUniqueIdentifier].currentWorld)
                        {
                            // The placer gets flags 0 while everyone else in the world gets
                            // nflags, so the client can tell its own lock apart.
                            SendApplyWorldLock(p, new LockedArea(x, y, tile), (byte)(p == peer ? 0 : nflags));
                        }
                    }

                }
                else
                {
                    // For area locks nflags is read before LockArea, so it holds the tile's
                    // earlier mark. Sizes 3, 7 and 11 go to LockArea with mark 1. These are three
                    // separate ifs, so an item with more than one of these properties applies
                    // each.
                    if (ItemData.GetProperty(tile, "SmallLock"))
                    {
                        byte nflags = (byte)world.Locked[x, y];
                        SendApplyLock(peer, new LockedArea(x, y, tile), nflags);
                        world.LockArea(x, y, 3, 1);
                    }
                    if (ItemData.GetProperty(tile, "MediumLock"))
                    {
                        byte nflags = (byte)world.Locked[x, y];
                        SendApplyLock(peer, new LockedArea(x, y, tile), nflags);
                        world.LockArea(x, y, 7, 1);
                    }
                    if (ItemData.GetProperty(tile, "LargeLock"))
                    {
                        byte nflags = (byte)world.Locked[x, y];
                        SendApplyLock(peer, new LockedArea(x, y, tile), nflags);
                        world.LockArea(x, y, 11, 1);
                    }
                }
                // The SetTile update goes to every peer in the world, the placer included, after
                // any lock packets.
                foreach (var p in server.Connections)
                {
                    if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[peer.RemoteUniqueIdentifier].currentWorld)
                    {
                        SendPacketRaw(p, NetMessage.GamePacket, update.GetBytes());
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Sends the player's gem total to that player only. Other clients are not told.
        /// </summary>
        public void UpdateGems(NetConnection peer)
        {
            GameUpdatePacket packet = new GameUpdatePacket();
            packet.packetType = GameUpdatePacketType.SetGems;
            packet.blockPlaced = playerDatas[peer.RemoteUniqueIdentifier].Gems;
            SendPacketRaw(peer, NetMessage.GamePacket, packet.GetBytes());
        }
        /// <summary>
        /// Sends the player's four clothing slots and position to everyone in the same world, the
        /// player included. Field mapping: blockPlaced wing, punchedTileX pet, punchedTileY mask,
        /// playerID2 extra item.
        /// </summary>
        public void UpdateClothes(NetConnection peer)
        {
            foreach (var p in server.Connections)
            {
                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[peer.RemoteUniqueIdentifier].currentWorld)
                {
                    GameUpdatePacket packet2 = new GameUpdatePacket();
                    packet2.packetType = GameUpdatePacketType.SetClothing;
                    packet2.blockPlaced = playerDatas[peer.RemoteUniqueIdentifier].WingCloth;
                    packet2.punchedTileX = (short)playerDatas[peer.RemoteUniqueIdentifier].PetsCloth;
                    packet2.punchedTileY = (short)playerDatas[peer.RemoteUniqueIdentifier].MaskCloth;
                    packet2.playerID2 = playerDatas[peer.RemoteUniqueIdentifier].ExtraCloth;
                    packet2.playerID = playerDatas[peer.RemoteUniqueIdentifier].netID;
                    packet2.X = playerDatas[peer.RemoteUniqueIdentifier].x;
                    packet2.Y = playerDatas[peer.RemoteUniqueIdentifier].y;
                    SendPacketRaw(p, NetMessage.GamePacket, packet2.GetBytes());
                }
            }
        }
        /// <summary>
        /// Sends ghost and invisibility as 0/1 in punchedTileX and punchedTileY to everyone in the
        /// world. The server itself applies invisibility in the MovePlayer relay.
        /// </summary>
        public void UpdateModPowers(NetConnection peer)
        {
            foreach (var p in server.Connections)
            {
                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[peer.RemoteUniqueIdentifier].currentWorld)
                {
                    GameUpdatePacket packet2 = new GameUpdatePacket();
                    packet2.packetType = GameUpdatePacketType.SetModPowers;
                    packet2.punchedTileX = (short)(playerDatas[peer.RemoteUniqueIdentifier].isGhostMode ? 1 : 0);
                    packet2.punchedTileY = (short)(playerDatas[peer.RemoteUniqueIdentifier].isInvisible ? 1 : 0);
                    packet2.playerID = playerDatas[peer.RemoteUniqueIdentifier].netID;
                    SendPacketRaw(p, NetMessage.GamePacket, packet2.GetBytes());
                }
            }
        }

        /// <summary>
        /// Handles every tile action a client sends. Out-of-range coordinates ban the peer. Then
        /// the player must hold tile, even for break or harvest actions. Each case either returns,
        /// sending nothing to the world, or breaks to reach the closing loop, which sends update to
        /// every peer in the world. A case that changes what others should see sets
        /// update.packetType, or retargets the packet, before it breaks.
        /// </summary>
        public void OnTileUpdate(int x, int y, int tile, GameUpdatePacketType gamePacket, NetConnection peer, int causedBy)
        {
            World world = GetPlayersWorld(peer);
            PlayerData playerData = playerDatas[peer.RemoteUniqueIdentifier];
            if (world == null) return;
            if (x < 0 || y < 0 || x >= world.Width || y >= world.Height)
            {
                BanPlayer(peer, -1, "AntiCheat", "Cheating");
                return;
            }
            GameUpdatePacket update = new GameUpdatePacket();
            update.blockPlaced = tile;
            update.punchedTileX = (short)x;
            update.punchedTileY = (short)y;
            update.playerID = causedBy;

            // ContainsItem(tile, 0) returns -1 when the item isn't held. This stops the action
            // before any case runs, so clients must send an item id they hold in blockPlaced.
            if (playerData.inventory.ContainsItem(tile, 0) == -1)
            {
                return;
            }
            var itemData = ItemData.GetItemData(tile);

            switch (gamePacket)
            {
                case GameUpdatePacketType.UseItem:
                    // Looks through every suit and keeps the last one whose TriggererID is this
                    // item, stored as a byte. The shared update is turned into a SetPlayerSet for
                    // this player's netID, so the closing loop sends the suit change instead of a
                    // tile change.
                    if (ItemData.GetProperty(tile, "Set")) // Update his set
                    {
                        foreach (var pair in SuitData.suitDatas)
                        {
                            if (pair.Value.TriggererID == tile)
                            {
                                playerData.Set_ID = (byte)pair.Key;
                            }
                        }
                        update.packetType = GameUpdatePacketType.SetPlayerSet;
                        update.blockPlaced = playerData.Set_ID;
                        update.playerID = playerData.netID;
                    }
                    else if (ItemData.GetProperty(tile, "GrowItem") || ItemData.GetProperty(tile, "ShrinkItem"))
                    {
                        break;
                    }
                    else if (ItemData.GetProperty(tile, "Wing") || ItemData.GetProperty(tile, "Back"))
                    {
                        if (playerDatas[peer.RemoteUniqueIdentifier].WingCloth == tile)
                            playerDatas[peer.RemoteUniqueIdentifier].WingCloth = 0;
                        else
                            playerDatas[peer.RemoteUniqueIdentifier].WingCloth = tile;
                        UpdateClothes(peer);
                        return;
                    }
                    else if (ItemData.GetProperty(tile, "Pet"))
                    {
                        if (playerDatas[peer.RemoteUniqueIdentifier].PetsCloth == tile)
                            playerDatas[peer.RemoteUniqueIdentifier].PetsCloth = 0;
                        else
                            playerDatas[peer.RemoteUniqueIdentifier].PetsCloth = tile;
                        UpdateClothes(peer);
                        return;
                    }
                    else if (ItemData.GetProperty(tile, "Mask"))
                    {
                        if (playerDatas[peer.RemoteUniqueIdentifier].MaskCloth == tile)
                            playerDatas[peer.RemoteUniqueIdentifier].MaskCloth = 0;
                        else
                            playerDatas[peer.RemoteUniqueIdentifier].MaskCloth = tile;
                        UpdateClothes(peer);
                        return;
                    }
                    else if (ItemData.GetProperty(tile, "ExtraEquipment"))
                    {
                        if (playerDatas[peer.RemoteUniqueIdentifier].ExtraCloth == tile)
                            playerDatas[peer.RemoteUniqueIdentifier].ExtraCloth = 0;
                        else
                            playerDatas[peer.RemoteUniqueIdentifier].ExtraCloth = tile;
                        UpdateClothes(peer);
                        return;
                    }
                    else if (ItemData.GetProperty(tile, "Hammer"))
                    {
                        if (playerDatas[peer.RemoteUniqueIdentifier].inventory.items[0].item == 247) // Iron Fist
                        {
                            playerDatas[peer.RemoteUniqueIdentifier].inventory.items[0] = new InventoryItem { item = 0, count = 255 };
                            SendInventory(peer, playerDatas[peer.RemoteUniqueIdentifier].inventory);

                            playerDatas[peer.RemoteUniqueIdentifier].inventory.AddItem(246, 25);
                            GameUpdatePacket packet2 = new GameUpdatePacket();
                            packet2.packetType = GameUpdatePacketType.AddItem;
                            packet2.blockPlaced = 246;
                            packet2.playerID2 = 25;
                            SendPacketRaw(peer, NetMessage.GamePacket, packet2.GetBytes());
                            return;
                        }
                        else
                        {
                            SendTalkBubbleSelf(peer, "It would hurt if you smashed your fist right now...");
                            return;
                        }
                    }
                    else if (ItemData.GetProperty(tile, "Shard"))
                    {
                        // The item's first property must look like "gives:<id>|<key>:<count>".
                        // Each half is split on ':' and its second part parsed, whatever the key
                        // is. Example: "gives:500|req:4" gives 500 and needs 4. int.Parse throws
                        // on text that doesn't fit this shape.
                        var properties = ItemData.GetProperties(tile);
                        if (properties[0].StartsWith("gives:"))
                        {
                            var splits = properties[0].Split('|');
                            int givesItemID = int.Parse(splits[0].Split(':')[1]);
                            int requiresShards = int.Parse(splits[1].Split(':')[1]);
                            // Asks for a slot holding at least requiresShards of this item, or -1,
                            // using the same ContainsItem call as elsewhere.
                            int shardSlot = playerDatas[peer.RemoteUniqueIdentifier].inventory.ContainsItem(tile, requiresShards);

                            if (shardSlot > -1)
                            {
                                // The recipe only runs when the slot found holds item 246, so
                                // other shard items with a "gives:" property do nothing here.
                                if (playerDatas[peer.RemoteUniqueIdentifier].inventory.items[shardSlot].item == 246)
                                {
                                    if (playerDatas[peer.RemoteUniqueIdentifier].inventory.items[0].item == givesItemID)
                                    {
                                        SendDialog(peer, "ironFistAlreadyCrafted", "You've already crafted the Iron Fist! You can't craft it again. That would mean wasting time!", "Iron Fist Already Crafted", 247);
                                        return;
                                    }
                                    // Slot 0 is overwritten with the crafted item at count 255,
                                    // item 248 is added, and the shards are drained. The whole
                                    // inventory is then resent instead of separate add/remove
                                    // packets.
                                    playerDatas[peer.RemoteUniqueIdentifier].inventory.items[0] = new InventoryItem { item = givesItemID, count = 255 };
                                    playerDatas[peer.RemoteUniqueIdentifier].inventory.AddItem(248, 1);
                                    SendTalkBubbleSelf(peer, "I have formed the IRON FIST!!");
                                    playerDatas[peer.RemoteUniqueIdentifier].inventory.DrainItem(tile, requiresShards);
                                    SendInventory(peer, playerDatas[peer.RemoteUniqueIdentifier].inventory);
                                }
                            }
                        }
                        return;
                    }
                    else
                    {
                        return;
                    }
                    break;
                // Breaking needs a non-empty tile without the Unbreakable or Bedrock property and
                // edit rights there. The tile is cleared before the broken id is checked, and
                // dynamite sets off a foreground blast of 7 and a background blast of 5 through
                // World methods.
                case GameUpdatePacketType.BreakTile:
                    if (ItemData.GetProperty(world.Map[x, y, 0].ID, "Unbreakable") || ItemData.GetProperty(world.Map[x, y, 0].ID, "Bedrock")) return;
                    if (world.Map[x, y, 0].ID != 0 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        int brokenBlock = world.Map[x, y, 0].ID;
                        world.Map[x, y, 0] = new Block { ID = 0 };
                        update.packetType = GameUpdatePacketType.BreakTile;

                        if (ItemData.GetProperty(brokenBlock, "Dynamite"))
                        {
                            world.CreateExplosion(x, y, 7, true, true, RNG, true);
                            world.CreateExplosionBG(x, y, 5, true, true, RNG, true, false);
                        }
                        else
                        {
                            // Breaking a world lock resets the owner and turns every mark of 2
                            // back to 0. Marks of 1 from area locks stay. Everyone in the world
                            // gets a WorldLockApply with item 0 and flags 0, and the breaker gets
                            // the lock item back.
                            if (ItemData.GetProperty(brokenBlock, "WorldLock"))
                            {
                                world.WorldLockedBy = 0;
                                world.WorldLockedByName = "";
                                for (int y2 = 0; y2 < world.Height; y2++)
                                {
                                    for (int x2 = 0; x2 < world.Width; x2++)
                                    {
                                        if (world.Locked[x2, y2] == 2)
                                        {
                                            world.Locked[x2, y2] = 0;
                                        }
                                    }
                                }
                                foreach (var p in server.Connections)
                                {
                                    if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[peer.RemoteUniqueIdentifier].currentWorld)
                                    {
                                        SendApplyWorldLock(p, new LockedArea(x, y, 0), 0);
                                    }
                                }
                                playerDatas[peer.RemoteUniqueIdentifier].inventory.AddItem(brokenBlock, 1);
                                GameUpdatePacket addItem = new GameUpdatePacket();
                                addItem.packetType = GameUpdatePacketType.AddItem;
                                addItem.blockPlaced = brokenBlock;
                                addItem.playerID2 = 1;
                                SendPacketRaw(peer, NetMessage.GamePacket, addItem.GetBytes());
                            }
                            // Area locks return here, so nothing is sent and no drop is rolled.
                            // The tile was still cleared above.
                            if (ItemData.GetProperty(brokenBlock, "SmallLock") || ItemData.GetProperty(brokenBlock, "LargeLock") || ItemData.GetProperty(brokenBlock, "MediumLock"))
                            {
                                return;
                            }
                            // RNG.Next(0, 100) gives 0–99. 0–30 (31 values) adds a gem, 70–99 (30
                            // values) drops the broken block, and 31–69 (39 values) drops item
                            // brokenBlock + 1. Drops land at x*32 plus 0–15 and y*32 plus 0–15. A
                            // broken world lock without NoDrop also reaches this roll.
                            if (ItemData.GetProperty(brokenBlock, "NoDrop") == false)
                            {
                                int dropRoll = RNG.Next(0, 100);
                                if (dropRoll <= 30)
                                {
                                    playerDatas[peer.RemoteUniqueIdentifier].Gems++;
                                    UpdateGems(peer);
                                }
                                else if (dropRoll >= 70)
                                {
                                    world.DropItem((x * 32) + RNG.Next(0, 16), y * 32 + RNG.Next(0, 16), brokenBlock, 1);
                                }
                                else
                                {
                                    world.DropItem((x * 32) + RNG.Next(0, 16), y * 32 + RNG.Next(0, 16), brokenBlock + 1, 1);
                                }
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                    break;
                // Foreground placement needs an empty tile, the item held and edit rights.
                // Background items and NoPlace items are rejected. The tile is written, a
                // RemoveItem for one goes to the placer, one is drained, and the closing loop
                // sends SetTile.
                case GameUpdatePacketType.PlaceTile:
                    if (ItemData.GetProperty(tile, "NoPlace")) return;
                    if (world.Map[x, y, 0].ID == 0 && playerData.inventory.ContainsItem(tile, 0) > -1 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        if (ItemData.GetProperty(tile, "Background")) return;
                        world.Map[x, y, 0] = new Block { ID = tile };
                        update.packetType = GameUpdatePacketType.SetTile;
                        GameUpdatePacket removeItem = new GameUpdatePacket();
                        removeItem.packetType = GameUpdatePacketType.RemoveItem;
                        removeItem.blockPlaced = tile;
                        removeItem.playerID2 = 1;
                        SendPacketRaw(peer, NetMessage.GamePacket, removeItem.GetBytes());
                        playerData.inventory.DrainItem(tile, 1);
                    }
                    else return;
                    break;
                // Nothing is placed yet. The target and item are stored and a place_lock dialog is
                // sent. The dialog reply in Run calls OnApplyLock with these stored values. A
                // second world lock is refused here just as in OnApplyLock.
                case GameUpdatePacketType.UseLock:
                    if (ItemData.GetProperty(tile, "NoPlace")) return;

                    if (ItemData.GetProperty(tile, "WorldLock") && world.WorldLockedBy != 0)
                    {
                        return;
                    }
                    if (world.Map[x, y, 0].ID == 0 && playerData.inventory.ContainsItem(tile, 0) > -1 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockAtX = x;
                        playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockAtY = y;
                        playerDatas[peer.RemoteUniqueIdentifier].wantsToPlaceLockOfThisKind = tile;

                        if (ItemData.GetProperty(tile, "WorldLock"))
                        {
                            SendDialog(peer, "place_lock", "Are you sure you want to place the lock in the world? You will own the world and be able to place locks. After you do, you will be placed on a 1 minute locking cooldown.", "Place Lock", tile, "`oPress `2ENTER`o to place the lock, or `2ESCAPE`o to cancel.");
                        }
                        else
                        {
                            SendDialog(peer, "place_lock", "Are you sure you want to place the lock in the world? If you do so, it will not be breakable ever again, just like in singleplayer mode. Are you so absolutely sure? After you do, you will be placed on a 1 minute locking cooldown.", "Place Lock", tile, "`oPress `2ENTER`o to place the lock, or `2ESCAPE`o to cancel.");
                        }
                    }
                    else return;
                    break;
                // On an empty tile a Seed item becomes tile 74 holding the plant time in LongData
                // and item tile - 1 in IntData[0]. update.blockPlaced is decremented to match.
                // Example: seed 41 plants 40. On an existing tile 74, Splicing.SpliceItem may
                // change IntData[0]; only then is the change sent, otherwise the method returns.
                case GameUpdatePacketType.PlantTree:
                    if (ItemData.GetProperty(tile, "NoPlace")) return;
                    if (world.Map[x, y, 0].ID == 0 && playerData.inventory.ContainsItem(tile, 0) > -1 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        if (!ItemData.GetProperty(tile, "Seed")) return;
                        world.Map[x, y, 0] = new Block { ID = 74 };
                        world.Map[x, y, 0].LongData = Utils.GetTimeInMsSinceEpoch();
                        world.Map[x, y, 0].IntData[0] = tile - 1; // trees are always 1 less than their seeds
                        update.packetType = GameUpdatePacketType.PlantTree;
                        update.blockPlaced--;

                        GameUpdatePacket removeItem = new GameUpdatePacket();
                        removeItem.packetType = GameUpdatePacketType.RemoveItem;
                        removeItem.blockPlaced = tile;
                        removeItem.playerID2 = 1;
                        SendPacketRaw(peer, NetMessage.GamePacket, removeItem.GetBytes());
                        playerData.inventory.DrainItem(tile, 1);
                    }
                    else if (world.Map[x, y, 0].ID == 74 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        if (ItemData.GetProperty(tile, "Background")) return;
                        world.Map[x, y, 0].LongData = Utils.GetTimeInMsSinceEpoch(); // for recooldown
                        int previousTreeData = world.Map[x, y, 0].IntData[0];
                        Splicing.SpliceItem(tile, world.Map[x, y, 0], peer);
                        if (previousTreeData != world.Map[x, y, 0].IntData[0])
                        {
                            update.packetType = GameUpdatePacketType.PlantTree;
                            update.blockPlaced = world.Map[x, y, 0].IntData[0];
                            GameUpdatePacket removeItem = new GameUpdatePacket();
                            removeItem.packetType = GameUpdatePacketType.RemoveItem;
                            removeItem.blockPlaced = tile;
                            removeItem.playerID2 = 1;
                            SendPacketRaw(peer, NetMessage.GamePacket, removeItem.GetBytes());
                        }
                        else return;
                    }
                    else return;
                    break;
                case GameUpdatePacketType.HarvestTree:
                    if (world.Map[x, y, 0].ID == 74 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        // 16666 ms, about 16.7 seconds, must pass since the LongData stamp set at
                        // planting or at the last splice attempt. The drop count RNG.Next(1, 13)
                        // is 1–12 of the item in IntData[0], and the tile is reset to an empty
                        // Block.
                        if (Utils.GetTimeInMsSinceEpoch() - world.Map[x, y, 0].LongData >= 16666)
                        {
                            update.packetType = GameUpdatePacketType.HarvestTree;
                            world.DropItem((x * 32) + RNG.Next(0, 16), y * 32 + RNG.Next(0, 16), world.Map[x, y, 0].IntData[0], RNG.Next(1, 13));
                            world.Map[x, y, 0] = new Block();
                        }
                        else
                        {
                            SendPacket(peer, NetMessage.GameMessage, $"action|show_chat_bubble\nnetid|{playerDatas[peer.RemoteUniqueIdentifier].netID}\nmsg|Cannot smash ungrown trees.");
                        }
                    }
                    else return;
                    break;
                // Same rights check and 31/39/30 drop table as breaking a foreground tile, but on
                // layer 1. The gem packet is built inline here instead of calling UpdateGems.
                case GameUpdatePacketType.BreakBackground:
                    if (world.Map[x, y, 1].ID != 0 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        int brokenBlock = world.Map[x, y, 1].ID;
                        world.Map[x, y, 1] = new Block { ID = 0 };
                        update.packetType = GameUpdatePacketType.BreakBackground;
                        if (ItemData.GetProperty(brokenBlock, "NoDrop") == false)
                        {
                            int dropRoll = RNG.Next(0, 100);
                            if (dropRoll <= 30)
                            {
                                playerDatas[peer.RemoteUniqueIdentifier].Gems++;
                                GameUpdatePacket gemsUpdate = new GameUpdatePacket();
                                gemsUpdate.packetType = GameUpdatePacketType.SetGems;
                                gemsUpdate.blockPlaced = playerDatas[peer.RemoteUniqueIdentifier].Gems;
                                SendPacketRaw(peer, NetMessage.GamePacket, gemsUpdate.GetBytes());
                            }
                            else if (dropRoll >= 70)
                            {
                                world.DropItem((x * 32) + RNG.Next(0, 16), y * 32 + RNG.Next(0, 16), brokenBlock, 1);
                            }
                            else
                            {
                                world.DropItem((x * 32) + RNG.Next(0, 16), y * 32 + RNG.Next(0, 16), brokenBlock + 1, 1);
                            }
                        }
                    }
                    else return;
                    break;

                // Only Background items go on layer 1, and only where it is empty. Beyond the
                // held-item check at the top of the method, the item's presence isn't checked
                // again before one is drained.
                case GameUpdatePacketType.PlaceBackground:
                    if (ItemData.GetProperty(tile, "NoPlace")) return;
                    if (world.Map[x, y, 1].ID == 0 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        if (ItemData.GetProperty(tile, "Background") == false) return;
                        world.Map[x, y, 1] = new Block { ID = tile };
                        update.packetType = GameUpdatePacketType.SetTileBG;
                        GameUpdatePacket removeItem = new GameUpdatePacket();
                        removeItem.packetType = GameUpdatePacketType.RemoveItem;
                        removeItem.blockPlaced = tile;
                        removeItem.playerID2 = 1;
                        SendPacketRaw(peer, NetMessage.GamePacket, removeItem.GetBytes());
                        playerData.inventory.DrainItem(tile, 1);
                    }
                    else return;
                    break;

                // Stores the wrenched tile in the wantsToPlaceLockAt fields. Run's sign,
                // destination and door dialog replies read their target from there. The three
                // checks are separate ifs, so a tile with several of these properties gets several
                // input dialogs.
                case GameUpdatePacketType.UseWrench:
                    if (world.Map[x, y, 0].ID != 0 && OwnsArea(world, x, y, playerData.userID, playerData))
                    {
                        playerData.wantsToPlaceLockAtX = x;
                        playerData.wantsToPlaceLockAtY = y;
                        
                        if (ItemData.GetProperty(world.Map[x, y, 0].ID, "Sign") || ItemData.GetProperty(world.Map[x, y, 0].ID, "HoloSign"))
                        {
                            SendInputDialog(peer, "edit_sign", "What would you like to write on this sign?", "Edit " + ItemData.ReturnItemName(world.Map[x, y, 0].ID) , world.Map[x, y, 0].ID);
                        }
                        if (ItemData.GetProperty(world.Map[x, y, 0].ID, "DestOnly") || ItemData.GetProperty(world.Map[x, y, 0].ID, "LevelStarter"))
                        {
                            SendInputDialog(peer, "edit_destonly", "Specify a destination to be teleported to by Teleporter Doors.", "Edit " + ItemData.ReturnItemName(world.Map[x, y, 0].ID), world.Map[x, y, 0].ID);
                        }
                        if (ItemData.GetProperty(world.Map[x, y, 0].ID, "TpDoor"))
                        {
                            SendInputDialog(peer, "edit_tpdoor", "What would you like to code this door to? Type the code like this: DESTINATION:DOORID:LABEL[:DESTWORLD][:PASSWORD] <~~ Those are optional", "Edit " + ItemData.ReturnItemName(world.Map[x, y, 0].ID), world.Map[x, y, 0].ID);
                        }
                    }
                    break;
            }
            // The closing broadcast for every case that ended in break: all connected peers with a
            // playerDatas entry in the actor's world, the actor included.
            foreach (var p in server.Connections)
            {
                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[peer.RemoteUniqueIdentifier].currentWorld)
                {
                    SendPacketRaw(p, NetMessage.GamePacket, update.GetBytes());
                }
            }
        }

        /// <summary>
        /// The client reads dialog line breaks as the two-character sequence backslash-n, so real
        /// \n and \r in the loaded text become escapes. Guests get an extra line suggesting an
        /// account. The notification below is sent whether or not the dialog is.
        /// </summary>
        public void SendLogonDialog(NetConnection peer)
        {
            if (LogonDialog != "")
            {
                var guestText = "";
                if (playerDatas[peer.RemoteUniqueIdentifier].isGuest)
                {
                    guestText = "\\n`2Make sure to create a GrowTogether account so you can save your data!";
                }
                SendDialog(peer, "logon_dialog", LogonDialog.Replace("\n", "\\n").Replace("\r", "\\r") + guestText, LogonDialogTitle, 0, "`oPress `2ENTER`o or `2ESC`o to continue.");
            }
            SendPacket(peer, NetMessage.GameMessage, "action|add_notification\nmsg|Welcome back to unofficial GrowTogether server!\nimageFile|dynamite");
        }


        /// <summary>
        /// Lists only worlds currently loaded in worldDatabase.worlds, one
        /// "add_floater|&lt;name&gt;" line each. Example: worlds A and B give
        /// "add_floater|A\nadd_floater|B\n". Worlds unloaded by UpdateEveryWorld don't appear.
        /// </summary>
        public void SendWorldSelect(NetConnection peer)
        {
            string str = "";
            foreach (var world in worldDatabase.worlds)
            {
                str += $"add_floater|{world.Key}\n";
            }
            SendPacket(peer, NetMessage.WorldSelectLoad, str);
            SendPacket(peer, NetMessage.ConsoleLog, $"`oWhere would you like to go? (`w{server.ConnectionsCount}`o online)");
        }

        /// <summary>
        /// Console lines go out as ConsoleLog messages with the same text framing as SendPacket.
        /// The backtick pairs are colour codes in the text the client shows.
        /// </summary>
        public void SendConsoleMessage(NetConnection peer, string message)
        {
            SendPacket(peer, NetMessage.ConsoleLog, message);
        }

        /// <summary>
        /// Shows a bubble over whichever player netID names, sent only to peer.
        /// </summary>
        public void SendTalkBubble(NetConnection peer, string message, int netID)
        {
            SendPacket(peer, NetMessage.GameMessage, $"action|show_chat_bubble\nnetid|{netID}\nmsg|" + message);
        }

        /// <summary>
        /// Same bubble, placed over the receiving player's own netID, so it needs a playerDatas
        /// entry.
        /// </summary>
        public void SendTalkBubbleSelf(NetConnection peer, string message)
        {
            SendPacket(peer, NetMessage.GameMessage, $"action|show_chat_bubble\nnetid|{playerDatas[peer.RemoteUniqueIdentifier].netID}\nmsg|" + message);
        }

        /// <summary>
        /// Records a ban from the peer's stored identity fields and disconnects it. banTime is in
        /// seconds and -1 means permanent: willExpire is true only for banTime &gt;= 0. The logon
        /// check compares bannedAt + banDuration with the clock in seconds. Example: /banworld uses
        /// 60*24*60*60 = 5,184,000 seconds. The list is only in memory until SaveThread or the exit
        /// command calls bans.SerializeRaw. The playerDatas entry is removed later by the
        /// disconnect handler.
        /// </summary>
        public void BanPlayer(NetConnection peer, long banTime, string bannedBy, string bannedFor)
        {
            var plr = playerDatas[peer.RemoteUniqueIdentifier];
            BannedPlayer banData = new BannedPlayer()
            {
                willExpire = banTime >= 0,
                banDuration = banTime,
                bannedAt = Utils.GetTimeInSecsSinceEpoch(),
                bannedBy = bannedBy,
                banReason = bannedFor,
                playerName = plr.name,
                userName = plr.UserName,
                machineName = plr.MachineName,
                machineGuid = plr.MachineGuid,
                MacAddrs = plr.MacAddrs,
                DiskSerial = plr.DiskSerial,
                CpuId = plr.CpuId,
                UniqueId = plr.UniqueId,
                MonitorID = plr.MonitorID,
                VideoID = plr.VideoID,
                PrimaryHash = plr.PrimaryHash,
                MotherboardSerial = plr.MotherboardSerial,
            };
            // Appended without checking for an existing entry, so one player can have several ban
            // records. The unban commands each remove only the first match.
            bans.bannedPlayerList.Add(banData);
            Console.WriteLine("Banned player " + plr.name);
            SendConsoleMessage(peer, $"`oYou are now `4BANNED`o. Goodbye!");
            SendPacket(peer, NetMessage.GameMessage, $"action|add_notification\nimageFile|items/warningsignbig\nmsg|Warning from system: You have been `4banned`w from this server for " + Utils.LongToFormatTime(banTime));
            peer.Disconnect("Banned");
        }

        /// <summary>
        /// Endless 10-minute cycle on its own thread. It sleeps 590 s, warns every connected peer,
        /// waits 10 s, then saves worlds, every connection with a playerDatas entry (guests too)
        /// and the ban list, then reports back. It uses worldDatabase, playerDatas and the
        /// connection list while the main loop changes them.
        /// </summary>
        public void SaveThread()
        {
            while (true)
            {
                // (1000 * 60) * 10 - 10 * 1000 = 590,000 ms. With the 10,000 ms wait below, each
                // cycle lasts 600,000 ms.
                Thread.Sleep((1000 * 60) * 10 - 10 * 1000); // auto save is every 10 minutes, including the 10 second warning
                foreach (var p in server.Connections)
                {
                    if (p.Status == NetConnectionStatus.Connected)
                    {
                        SendConsoleMessage(p, $"`2Automatically saving all worlds and player data in 10 seconds... Please don't move to not disconnect.");
                    }
                }
                Thread.Sleep(10 * 1000); // 10secs
                foreach (var p in server.Connections)
                {
                    if (p.Status == NetConnectionStatus.Connected)
                    {
                        SendConsoleMessage(p, $"`oSaving worlds...");
                    }
                }
                worldDatabase.Save();

                foreach (var p in server.Connections)
                {
                    PlayerData pD;
                    // Unlike the disconnect handler, this saves without checking isIn, so guest
                    // data is written here as well.
                    if (playerDatas.TryGetValue(p.RemoteUniqueIdentifier, out pD))
                    {
                        pD.SaveFile();
                    }
                }

                bans.SerializeRaw();
                foreach (var p in server.Connections)
                {
                    if (p.Status == NetConnectionStatus.Connected)
                    {
                        SendConsoleMessage(p, $"`wAll`2 worlds have been saved!");
                    }
                }
            }
        }

        /// <summary>
        /// Console command loop on its own thread. Each line is matched by lowercased prefix in a
        /// fixed order, so a new command must not be a prefix of an earlier one. rank and ban take
        /// the RemoteUniqueIdentifier shown by online or find, not a user id, and then prompt for
        /// more input with ReadLine.
        /// </summary>
        public void ServerInput()
        {
            while (true)
            {
                var input = Console.ReadLine();
                if (input.ToLower().StartsWith("rank "))
                {
                    long uid;
                    // The argument must parse as a long. Only a live connection with a playerDatas
                    // entry can be ranked.
                    if (!long.TryParse(input.Substring("rank ".Length).ToLower(), out uid))
                    {
                        Console.WriteLine("Invalid peer UID inserted");
                        continue;
                    }
                    foreach (var p in server.Connections)
                    {
                        if (p.RemoteUniqueIdentifier == uid && playerDatas.ContainsKey(p.RemoteUniqueIdentifier))
                        {
                            Console.Write("Rank level? ");
                            int ranklevel = 0;
                            // Keeps prompting until an integer is entered. Other commands can't
                            // run meanwhile.
                            while (!(int.TryParse(Console.ReadLine(), out ranklevel)))
                            {
                                Console.WriteLine("Rank level not correct");
                            }
                            // Changes only the in-memory rank. It lasts only if the player data is
                            // saved later, and display prefixes aren't recalculated until the next
                            // logon or /nick reset.
                            playerDatas[uid].rankLevel = ranklevel;
                            Console.WriteLine("Ranked player to level " + ranklevel.ToString());
                        }
                    }
                    continue;
                }
                if (input.ToLower().StartsWith("help"))
                {
                    Console.WriteLine("Available commands: rank <uid>, banned, unban <name>, unban_username <username>, unban_machinename <machinename>, ban <uid>, find <name>, exit, online.");
                    continue;
                }
                else if (input.ToLower().StartsWith("banned"))
                {
                    if (bans.bannedPlayerList.Count == 0)
                    {
                        Console.WriteLine("There are no banned players. Looks like everyone's good!");
                        continue;
                    }
                    // Each row gives playerName, userName, machineName, bannedBy, banReason and
                    // the formatted duration, in the order the header lists.
                    Console.WriteLine($"There are {bans.bannedPlayerList.Count} banned players, written in such format:\nplayerName:userName:machineName:bannedBy:banReason:banDuration\n");
                    foreach (var banned in bans.bannedPlayerList)
                    {
                        Console.WriteLine(banned.playerName + ":" + banned.userName + ":" + banned.machineName + ":" + banned.bannedBy + ":" + banned.banReason + ":" + Utils.LongToFormatTime(banned.banDuration));
                    }
                    continue;
                }
                else if (input.ToLower().StartsWith("unban "))
                {
                    // Removes the first ban whose playerName matches case-insensitively. The break
                    // right after Remove leaves the foreach before the changed list is enumerated
                    // again, which would otherwise throw.
                    var plrToUnban = input.Substring("unban ".Length).ToLower();
                    bool foundPlayer = false;
                    foreach (var banned in bans.bannedPlayerList)
                    {
                        if (banned.playerName.ToLower() == plrToUnban)
                        {
                            foundPlayer = true;
                            Console.WriteLine("Unbanned player " + banned.playerName + ".");
                            bans.bannedPlayerList.Remove(banned);
                            break;
                        }
                    }
                    if (!foundPlayer)
                    {
                        Console.WriteLine("Player not found");
                        continue;
                    }
                    continue;
                }
                else if (input.ToLower().StartsWith("unban_username "))
                {
                    var plrToUnban = input.Substring("unban_username ".Length).ToLower();
                    bool foundPlayer = false;
                    foreach (var banned in bans.bannedPlayerList)
                    {
                        // Same pattern as unban but matched on the logon userName. Removing, then
                        // breaking, again avoids enumerating a changed list.
                        if (banned.userName.ToLower() == plrToUnban)
                        {
                            foundPlayer = true;
                            Console.WriteLine("Unbanned player " + banned.playerName + ".");
                            bans.bannedPlayerList.Remove(banned);
                            break;
                        }
                    }
                    if (!foundPlayer)
                    {
                        Console.WriteLine("Player not found");
                        continue;
                    }
                    continue;
                }
                else if (input.ToLower().StartsWith("unban_machinename "))
                {
                    var plrToUnban = input.Substring("unban_machinename ".Length).ToLower();
                    bool foundPlayer = false;
                    foreach (var banned in bans.bannedPlayerList)
                    {
                        // machineName is checked for null before ToLower. It can be null on a ban
                        // record when the banned player's data never had it set.
                        if (banned.machineName != null && banned.machineName.ToLower() == plrToUnban)
                        {
                            foundPlayer = true;
                            Console.WriteLine("Unbanned player " + banned.playerName + ".");
                            bans.bannedPlayerList.Remove(banned);
                            break;
                        }
                    }
                    if (!foundPlayer)
                    {
                        Console.WriteLine("Player not found");
                        continue;
                    }
                    continue;
                }
                else if (input.ToLower().StartsWith("ban "))
                {
                    // Prompts for who, why and how long in seconds, with -1 permanent, then calls
                    // BanPlayer. An empty "Banned by" becomes "Console". A duration that doesn't
                    // parse cancels the ban.
                    long uid;
                    if (!long.TryParse(input.Substring("ban ".Length).ToLower(), out uid))
                    {
                        Console.WriteLine("Invalid peer UID inserted");
                        continue;
                    }
                    foreach (var p in server.Connections)
                    {
                        if (p.RemoteUniqueIdentifier == uid && playerDatas.ContainsKey(p.RemoteUniqueIdentifier))
                        {
                            Console.Write("Banned by? ");
                            string bannedBy = Console.ReadLine();
                            if (string.IsNullOrWhiteSpace(bannedBy))
                            {
                                bannedBy = "Console";
                            }
                            Console.Write("Why? ");
                            string banReason = Console.ReadLine();

                            Console.Write("For how long (-1 for permaban)? ");
                            long banSecs;
                            if (long.TryParse(Console.ReadLine(), out banSecs))
                            {
                                BanPlayer(p, banSecs, bannedBy, banReason);
                            }
                            else
                            {
                                Console.WriteLine("Invalid time (in seconds) inserted");
                            }
                        }
                    }
                    continue;
                }
                else if (input.ToLower().StartsWith("find "))
                {
                    // Case-insensitive substring match on the stored name, over every connection
                    // with a playerDatas entry.
                    string finderName = input.Substring("find ".Length).ToLower();
                    Console.WriteLine($"Finds for player name '{finderName}':");
                    List<NetConnection> plrs = new List<NetConnection>();
                    foreach (var p in server.Connections)
                    {
                        if (playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].name.ToLower().Contains(finderName))
                        {
                            plrs.Add(p);
                        }
                    }
                    if (plrs.Count == 0)
                    {
                        Console.WriteLine("Player with this name was not found");
                        continue;
                    }

                    Console.Write("IP Address");
                    // CursorLeft puts the columns at 0, 25, 50 and 75 characters. Longer values
                    // are overwritten by the next column.
                    Console.CursorLeft = 25;
                    Console.Write("Player Name");
                    Console.CursorLeft = 50;
                    Console.Write("Remote Unique ID");
                    Console.CursorLeft = 75;
                    Console.Write("Current World");
                    Console.WriteLine();

                    foreach (var p in plrs)
                    {
                        Console.Write($"{p.RemoteEndPoint.Address}");
                        Console.CursorLeft = 25;
                        Console.Write(playerDatas[p.RemoteUniqueIdentifier].name ?? "");
                        Console.CursorLeft = 50;
                        Console.Write($"{p.RemoteUniqueIdentifier}");
                        Console.CursorLeft = 75;
                        Console.Write(playerDatas[p.RemoteUniqueIdentifier].currentWorld ?? "");
                        Console.WriteLine();
                    }
                    continue;
                }
                else if (input.ToLower().StartsWith("exit"))
                {
                    // Saves every player with an entry, then worlds, then bans, and ends the
                    // process with Environment.Exit(0), which also stops the save thread and the
                    // main loop.
                    foreach (var p in server.Connections)
                    {
                        PlayerData pD;
                        if (playerDatas.TryGetValue(p.RemoteUniqueIdentifier, out pD))
                        {
                            pD.SaveFile();
                        }
                    }
                    worldDatabase.Save();
                    bans.SerializeRaw();
                    Environment.Exit(0);
                }
                else if (input.ToLower().StartsWith("online"))
                {
                    // Connections without a playerDatas entry are listed with "<N/A>". Entries
                    // print netID on a second line under the "Player ID" header.
                    if (server.ConnectionsCount == 0)
                    {
                        Console.WriteLine("No players are online at this moment.");
                        continue;
                    }
                    Console.WriteLine("Players online on the server:");
                    Console.Write("IP Address");
                    Console.CursorLeft = 25;
                    Console.Write("Player Name");
                    Console.CursorLeft = 50;
                    Console.Write("Remote Unique ID");
                    Console.CursorLeft = 75;
                    Console.Write("Current World");
                    Console.WriteLine();
                    Console.Write("Player ID");
                    Console.WriteLine();
                    foreach (NetConnection p in server.Connections)
                    {
                        if (playerDatas.ContainsKey(p.RemoteUniqueIdentifier))
                        {
                            Console.Write($"{p.RemoteEndPoint.Address}");
                            Console.CursorLeft = 25;
                            Console.Write(playerDatas[p.RemoteUniqueIdentifier].name ?? "");
                            Console.CursorLeft = 50;
                            Console.Write($"{p.RemoteUniqueIdentifier}");
                            Console.CursorLeft = 75;
                            Console.Write(playerDatas[p.RemoteUniqueIdentifier].currentWorld ?? "");
                            Console.WriteLine();
                            Console.Write($"{playerDatas[p.RemoteUniqueIdentifier].netID}");
                            Console.WriteLine();
                        }
                        else
                        {
                            Console.Write($"{p.RemoteEndPoint.Address}");
                            Console.CursorLeft = 25;
                            Console.Write("<N/A>");
                            Console.CursorLeft = 50;
                            Console.Write($"{p.RemoteUniqueIdentifier}");
                            Console.CursorLeft = 75;
                            Console.Write("<N/A>");
                            Console.WriteLine();
                        }
                    }
                    continue;
                }
                else
                {
                    Console.WriteLine("Unknown command. Type 'help' to see all available commands.");
                    continue;
                }
            }
        }


        /// <summary>
        /// Sends a dialog as newline-separated key|value lines: msg, conf, title, iname and icon.
        /// iname comes back as dialog_name in the client's dialog_return, which Run uses to route
        /// the answer.
        /// </summary>
        public void SendDialog(NetConnection peer, string iname, string message, string title = "", int icon = 0, string conf = "`oPress `2ENTER`o to `$confirm`o action, or `2ESCAPE`o to `$cancel`o.")
        {
            SendPacket(peer, NetMessage.GameMessage, "action|dialog_request\n" + "msg|" + message + "\nconf|" + conf + "\ntitle|" + title + "\niname|" + iname + "\nicon|" + icon.ToString());
        }



        /// <summary>
        /// Same fields as SendDialog under a different fixed first line. Replies come back under
        /// the fixed header Run checks for input dialogs, with the typed text in a text field.
        /// </summary>
        public void SendInputDialog(NetConnection peer, string iname, string message, string title = "", int icon = 0, string conf = "`oPress `2ENTER`o to `$confirm`o action, or `2ESCAPE`o to `$cancel`o.")
        {
            SendPacket(peer, NetMessage.GameMessage, "890572914123|1283478927493271458921\n" + "msg|" + message + "\nconf|" + conf + "\ntitle|" + title + "\niname|" + iname + "\nicon|" + icon.ToString());
        }
        /// <summary>
        /// Charges cost from Gems and adds count of item when the player has enough gems and fewer
        /// than 80 inventory entries. It sends a SetGems packet, an AddItem packet and a
        /// confirmation dialog. Example: 120 gems and cost 100 leave 20. Icon 218 marks both
        /// refusal dialogs, and nothing is charged on refusal.
        /// </summary>
        public void SellPlayerItemForGems(int item, int cost, int count, string name, NetConnection peer)
        {
            if (playerDatas[peer.RemoteUniqueIdentifier].Gems >= cost)
            {
                // Counts inventory entries (slots used), not total items, so buying more of an
                // item already held is refused once 80 slots are taken.
                if (playerDatas[peer.RemoteUniqueIdentifier].inventory.items.Count < 80)
                {
                    playerDatas[peer.RemoteUniqueIdentifier].Gems -= cost;
                    playerDatas[peer.RemoteUniqueIdentifier].inventory.AddItem(item, count);
                    GameUpdatePacket packet = new GameUpdatePacket();
                    packet.packetType = GameUpdatePacketType.SetGems;
                    packet.blockPlaced = playerDatas[peer.RemoteUniqueIdentifier].Gems;
                    SendPacketRaw(peer, NetMessage.GamePacket, packet.GetBytes());
                    GameUpdatePacket packet2 = new GameUpdatePacket();
                    packet2.packetType = GameUpdatePacketType.AddItem;
                    packet2.blockPlaced = item;
                    packet2.playerID2 = count;
                    SendPacketRaw(peer, NetMessage.GamePacket, packet2.GetBytes());
                    SendDialog(peer, "bought_item", $"You have successfully bought {name}! You now have {playerDatas[peer.RemoteUniqueIdentifier].Gems}" + " coins left.", "Item Bought", item, "`oPress `2ENTER`o or `2ESCAPE`o to dismiss this message.");
                }
                else
                {
                    SendDialog(peer, "bought_item", "You can't buy a " + name + ". You don't have enough backpack space!", "Item Not Bought", 218, "`oPress `2ENTER`o or `2ESCAPE`o to dismiss this message.");
                }
            }
            else
            {
                SendDialog(peer, "bought_item", $"You can't buy a {name} for {cost} coins! You only have {playerDatas[peer.RemoteUniqueIdentifier].Gems}" + " coins.", "Item Not Bought", 218, "`oPress `2ENTER`o or `2ESCAPE`o to dismiss this message.");
            }
        }
    }
}
