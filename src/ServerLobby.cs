/*
 * Runs the server's main loop and the handlers it needs, in the other half of the Server class.
 * Run loads dialog texts and game data, starts the NetServer, loads worlds and starts the console
 * and save threads. It then polls messages forever, running world upkeep before each one.
 * Connection status messages create and remove PlayerData entries. Data messages are routed by
 * their leading int32 type: text actions (key|value lines), logon requests with identity fields,
 * binary game updates, and hello pings. An exception that escapes the loop writes a crash report,
 * saves worlds and every player, and returns from Run.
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
        /// Called once per outer loop pass and again before each message. It notices
        /// pressure-switch changes by comparing pSwitchState with the value seen last time and
        /// re-applies all four states only when they differ. Once more than 35 worlds are loaded,
        /// every world with fewer than 1 person is saved and removed. Example: 36 loaded with 30
        /// empty leaves 6.
        /// </summary>
        public void UpdateEveryWorld()
        {
            bool unloadEmptyWorlds = (worldDatabase.worlds.Count > 35);

            // Names are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            List<string> worldsToUnload = new List<string>();

            foreach (var pair in worldDatabase.worlds)
            {
                World world = pair.Value;
                if (world != null)
                {
                    bool pSwitchState = world.pSwitchState;
                    if (world.pSwitchPrevState != pSwitchState)
                    {
                        world.SetSwitchState(world.onOffSwitchState, world.trueFalseSwitchState, world.ninjaSwitchState, pSwitchState);
                    }
                    world.pSwitchPrevState = pSwitchState;
                }

                if (unloadEmptyWorlds)
                {
                    if (world.currentPeople < 1)
                    {
                        worldsToUnload.Add(pair.Key);
                    }
                }
            }

            foreach (var name in worldsToUnload)
            {
                // Saved before removal, so edits survive and the next GetWorld for that name loads
                // it again.
                worldDatabase.worlds[name].Save();
                worldDatabase.worlds.Remove(name);
            }
        }

        /// <summary>
        /// Moves a player through a door using the door tile's StringData, laid out by edit_tpdoor
        /// as [0] own id, [1] target id, [2] id others match on, [3] target world, [4] password.
        /// For another world, the player leaves and enters it, which puts them on its main door.
        /// Then the target world is searched for a TpDoor, LevelStarter or DestOnly tile whose
        /// StringData[2] equals the target id, and the player is moved there. Example: a door coded
        /// "A:B:C" looks for a tile whose [2] is "A".
        /// </summary>
        public void OnUseDoor(NetConnection peer, World world, GameUpdatePacket p)
        {
            var dest = world.Map[p.punchedTileX, p.punchedTileY, 0].StringData[1];
            var destW = world.Map[p.punchedTileX, p.punchedTileY, 0].StringData[3];
            World destination = world;

            // A blank or equal world name keeps the move inside the current world. If GetWorld
            // throws, destination stays the current world, so no world change happens and the
            // search below runs in the current world.
            if (destW != world.Name && !string.IsNullOrWhiteSpace(destW))
            {
                try
                {
                    destination = worldDatabase.GetWorld(destW, playerDatas[peer.RemoteUniqueIdentifier].rankLevel);
                }
                catch (Exception e)
                {
                    SendConsoleMessage(peer, "Could not enter door because the destination world is bad: " + e.Message);
                }
                if (destination.Name != world.Name)
                {
                    OnExitWorld(peer, world.Name);
                    OnEnterWorld(peer, destination.Name);
                }
            }

            bool foundTpDoorDest = false;
            for (int x = 0; x < destination.Width; x++)
            {
                for (int y = 0; y < destination.Height; y++)
                {
                    if (destination.Map[x, y, 0].StringData[2] == dest)
                    {
                        if (ItemData.GetProperty(destination.Map[x, y, 0].ID, "TpDoor") || ItemData.GetProperty(destination.Map[x, y, 0].ID, "LevelStarter") || ItemData.GetProperty(destination.Map[x, y, 0].ID, "DestOnly"))
                        {
                            // A tile whose [2] is empty never counts as a match, so an empty
                            // target id can't pick an unconfigured door.
                            if (destination.Map[x, y, 0].StringData[2] != "")
                            {
                                GameUpdatePacket setOwnPos = new GameUpdatePacket();
                                setOwnPos.packetType = GameUpdatePacketType.SetOwnPos;
                                setOwnPos.X = x;
                                setOwnPos.Y = y;
                                // The server copy of the position is updated along with the
                                // SetOwnPos packet, so later drops and spawn packets use the new
                                // tile.
                                playerDatas[peer.RemoteUniqueIdentifier].x = x;
                                playerDatas[peer.RemoteUniqueIdentifier].y = y;
                                SendPacketRaw(peer, NetMessage.GamePacket, setOwnPos.GetBytes());
                                foundTpDoorDest = true;
                                break;
                            }
                        }
                    }
                }
            }

            // The main-door fallback is only needed within one world. A world change has already
            // placed the player on the new world's main door through OnEnterWorld.
            if (!foundTpDoorDest && destination.Name == world.Name)
            {
                int doorX = 0;
                int doorY = 0;
                for (int x = 0; x < world.Width; x++)
                {
                    for (int y = 0; y < world.Height; y++)
                    {
                        if (ItemData.GetProperty(destination.Map[x, y, 0].ID, "MainDoor"))
                        {
                            doorX = x;
                            doorY = y;
                            break;
                        }
                    }
                }
                GameUpdatePacket setOwnPos = new GameUpdatePacket();
                setOwnPos.packetType = GameUpdatePacketType.SetOwnPos;
                setOwnPos.X = doorX;
                setOwnPos.Y = doorY;
                playerDatas[peer.RemoteUniqueIdentifier].x = doorX;
                playerDatas[peer.RemoteUniqueIdentifier].y = doorY;
                SendPacketRaw(peer, NetMessage.GamePacket, setOwnPos.GetBytes());
            }
        }

        /// <summary>
        /// Finishes registration from the fields gathered by either sign-up flow, then clears them
        /// whatever the result. canNotAcceptGDPR is true by default, so the step-by-step dialog
        /// path skips the terms check. The form path passes false and needs hasAcceptedGDPR. On
        /// success the client gets its new credentials and is disconnected so it can log in again.
        /// </summary>
        public void OnRegisterPlayer(NetConnection peer, bool canNotAcceptGDPR = true)
        {
            var pD = playerDatas[peer.RemoteUniqueIdentifier];
            if (!canNotAcceptGDPR && !pD.hasAcceptedGDPR)
            {
                pD.usernameEntered = "";
                pD.passwordEntered = "";
                pD.passConfEntered = "";
                pD.contactInfoEntered = "";
                SendPacket(peer, NetMessage.ConsoleLog, "`4Unable to register`o: Have you read and accepted the Terms of Service?");
                return;
            }
            // RegisterPlayer writes the hash, lowercased name, contact info and new user id into
            // pD and saves the file when it returns 1. The entry is stored back into playerDatas
            // afterwards.
            int registerResult = RegisterPlayer(ref pD, pD.usernameEntered, pD.passwordEntered, pD.passConfEntered, pD.contactInfoEntered);
            // The entered name and password are copied before the fields are cleared, because the
            // success packet below still needs them.
            string usernameEntered = pD.usernameEntered, passwordEntered = pD.passwordEntered;
            pD.usernameEntered = "";
            pD.passwordEntered = "";
            pD.passConfEntered = "";
            pD.contactInfoEntered = "";
            playerDatas[peer.RemoteUniqueIdentifier] = pD;
            switch (registerResult)
            {
                case 1:
                    // Payload: byte 1, then the name, then the plain password, as
                    // BinarySerialization writes strings. It is sent before Disconnect so it is
                    // queued first.
                    BinarySerialization p = new BinarySerialization();
                    p.AddByte(1);
                    p.AddString(usernameEntered);
                    p.AddString(passwordEntered);
                    SendPacketRaw(peer, NetMessage.SetHasGrowTogetherAccount, p.buffer);
                    SendPacket(peer, NetMessage.ConsoleLog, "`2Created your account successfully! Relogging...");
                    peer.Disconnect("Bye");
                    break;
                case -1:
                    SendPacket(peer, NetMessage.ConsoleLog, "`4Your account could not be created since it is already registered.");
                    break;
                case -2:
                    SendPacket(peer, NetMessage.ConsoleLog, "`4Your account could not be created since your name is invalid.");
                    break;
                case -3:
                    SendPacket(peer, NetMessage.ConsoleLog, "`4Your account could not be created since your password is invalid.");
                    break;
                case -4:
                    SendPacket(peer, NetMessage.ConsoleLog, "`4Your account could not be created since your contact info is blank.");
                    break;
                case -5:
                    SendPacket(peer, NetMessage.ConsoleLog, "`4Your account could not be created since the two password fields don't match.");
                    break;
                default:
                    SendPacket(peer, NetMessage.ConsoleLog, "`4Your account could not be created for an unknown reason.  Please try again.");
                    break;
            }
        }

        /// <summary>
        /// Loads the logon dialog texts (file or default), static tables and bans, starts the peer
        /// and loads worlds. It starts the console and save threads and then runs the receive loop
        /// with no end. Code after the loop is reached only through the catch.
        /// </summary>
        public void Run()
        {
            startedAt = DateTime.Now;
            if (File.Exists("content/logon_dialog_title.txt"))
            {
                LogonDialogTitle = File.ReadAllText("content/logon_dialog_title.txt");
            }
            else
            {
                LogonDialogTitle = "`oWelcome to this unofficial `1GrowTogether`o server!";
            }
            if (File.Exists("content/logon_dialog.txt"))
            {
                LogonDialog = File.ReadAllText("content/logon_dialog.txt");
            }
            else
            {
                LogonDialog = "`oWelcome to this unofficial `1GrowTogether`o server!";
                LogonDialog += "\n\n`oWe hope you enjoy your stay on this server.\n\n`4WARNING`o: This server is in `2beta`o, so you may want to expect data loss. It shouldn't happen very often though.\n\nServer V1.10.";
            }
            // netIDs start at 1 and grow once per new connection and again at each account
            // sign-in. A signed-in player therefore gets a different netID than the one given at
            // connect.
            int peerIDCounter = 1;
            try
            {
                Console.WriteLine("GrowTogether (Growalone) Server (C) 2020 dralaZa");
                Console.WriteLine("Version 1.10 beta build 3");
                // Item, splicing and suit tables and the ban list are loaded before server.Start.
                // Otherwise early messages could reach ItemData.GetProperty or the ban check
                // before they are ready.
                ItemData.Initialize();
                Splicing.Initialize();
                SuitData.Initialize();
                bans = Bans.DeserializeRaw();

                server.Start();
                worldDatabase.LoadIfPossible();

                // LoginPlayer and RegisterPlayer build paths under players/, so the folder must
                // exist before any logon is handled.
                if (!Directory.Exists("players"))
                {
                    Directory.CreateDirectory("players");
                }

                // Threads created this way are foreground threads, so they keep the process alive
                // even if Run ends. Only the exit console command ends the process on purpose.
                new Thread(() =>
                {
                    ServerInput();
                }).Start();

                new Thread(() =>
                {
                    SaveThread();
                }).Start();

                // ReadMessage doesn't block and returns null when the queue is empty, so this
                // outer loop spins without sleeping between polls.
                while (true)
                {
                    UpdateEveryWorld();
                    NetIncomingMessage msg;

                    while ((msg = server.ReadMessage()) != null)
                    {
                        UpdateEveryWorld();
                        switch (msg.MessageType)
                        {
                            case NetIncomingMessageType.DiscoveryRequest:
                                // The response goes to the sender's endpoint without a connection,
                                // so clients can find the server before connecting.
                                server.SendDiscoveryResponse(null, msg.SenderEndPoint);
                                break;

                            case NetIncomingMessageType.Data:
                                // Data messages over 4096 bytes are dropped without reply. break
                                // leaves only the message-type switch, so the message is still
                                // recycled below.
                                if (msg.LengthBytes > 4096)
                                {
                                    break;
                                }
                                var conn = msg.SenderConnection;

                                // The first int32 is the NetMessage type that SendPacket and
                                // SendPacketRaw also write first.
                                var packetId = (NetMessage)msg.ReadInt32();
                                if (packetId == NetMessage.GameMessage)
                                {
                                    var length = msg.ReadInt32();
                                    // The 8-byte header (type and length) leaves LengthBytes - 8
                                    // bytes at most for the payload. Example: a 100-byte message
                                    // allows length 0–92, and anything larger or negative is
                                    // dropped before ReadBytes.
                                    if (length < 0 || length > msg.LengthBytes - 8) break;
                                    var data = msg.ReadBytes(length);

                                    // Payloads are read as ASCII. Only the first line is logged,
                                    // which for action messages is the action name.
                                    var messageString = Encoding.ASCII.GetString(data);
                                    Console.WriteLine(messageString.Split('\n')[0]);

                                    // Two sign-up flows. Android clients get a chain of input
                                    // dialogs, get_growid_step_1 through step_5. Others get one
                                    // form whose reply arrives as custom_dialog_return with
                                    // account_name, account_pass, account_passverify, contact_info
                                    // and gdpr_agree. The \r characters are stripped before
                                    // sending.
                                    if (messageString.StartsWith("action|get_account"))
                                    {
                                        if (playerDatas[conn.RemoteUniqueIdentifier].isUsingAndroid)
                                        {
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "890572914123|1283478927493271458921\r\nmsg|STEP 1/5: Please enter a username. Any username. Just make sure it doesn't include bad characters. As long as it's not inappropriate or taken, it's OK.\r\nconf|Press ENTER to continue, or ESC to cancel anytime.\r\ntitle|Getting a GrowTogether account - Step 1/5\r\niname|get_growid_step_1\r\nicon|164".Replace("\r", ""));
                                        }
                                        else
                                        {
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "action|show_dialog\r\nadd_label_with_icon|164|Getting a GrowTogether account?\r\nadd_spacer|small\r\nadd_label|`oA `wGrowTogether Account`o means you can use a name and a password to logon from any device. This name will be `wreserved`o to you and `wshown to other players`o, so choose carefully!|small\r\nadd_text_input|account_name|`oName||15\r\nadd_text_input|account_pass|`oPassword||15\r\nadd_text_input|account_passverify|Confirm Password||15\r\nadd_label|`oYour `wcontact info`o will only be used for account verification and will not be spammed. Don't put fake contact info so you won't get locked out of your account!|small\r\nadd_text_input|contact_info|`oContact info||40\r\nadd_checkbox|gdpr_agree|`oI agree with the `1Terms and Conditions`o available at `1http://game.example/tos`o.|0\r\nend_dialog|account_create|Cancel|Create My Account!".Replace("\r", ""));
                                        }
                                    }

                                    // Everything after the prefix, to the end of the message, is
                                    // taken as the world name. Any exception from OnEnterWorld is
                                    // logged and the loop goes on.
                                    if (messageString.StartsWith("action|join_request\nname|"))
                                    {
                                        try
                                        {
                                            string worldToJoin = messageString.Substring("action|join_request\nname|".Length);
                                            Console.WriteLine("Entering world " + worldToJoin);
                                            OnEnterWorld(msg.SenderConnection, worldToJoin);
                                        }
                                        catch(Exception e) { Console.WriteLine("It failed: " + e.ToString()); }
                                    }
                                    // Expects "action|drop\nitem|<id>|<count>" with a count above
                                    // 0 and at least that many held. The drop lands one tile ahead
                                    // of the player in pixels. Example: tile x 10 facing right
                                    // gives 10*32 + 48 = 368; facing left gives 10*32 - 32 = 288.
                                    // y is y*32.
                                    if (messageString.StartsWith("action|drop\nitem|"))
                                    {
                                        PlayerData plr = playerDatas[conn.RemoteUniqueIdentifier];
                                        string[] splits = messageString.Substring("action|drop\nitem|".Length).Split(new char[] { '|' });
                                        if (splits.Length >= 2)
                                        {
                                            int itemid = 0;
                                            int count = 0;
                                            if (int.TryParse(splits[0], out itemid) && int.TryParse(splits[1], out count) && count > 0)
                                            {
                                                World worldP = GetPlayersWorld(conn);
                                                if (worldP != null)
                                                {
                                                    if (plr.inventory.ContainsItem(itemid, count) > -1)
                                                    {
                                                        worldP.DropItem((int)(plr.x * 32 + (plr.facesRight ? 48 : -32)), (int)((plr.y * 32)), itemid, count);
                                                        GameUpdatePacket removeItem = new GameUpdatePacket();
                                                        removeItem.packetType = GameUpdatePacketType.RemoveItem;
                                                        removeItem.blockPlaced = itemid;
                                                        removeItem.playerID2 = count;
                                                        SendPacketRaw(conn, NetMessage.GamePacket, removeItem.GetBytes());

                                                        plr.inventory.DrainItem(itemid, count);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // For when you click Register on the root register tab
                                    if (messageString.StartsWith("action|custom_dialog_return\n"))
                                    {
                                        // Lines are split on '\n'. dialogType changes only when a
                                        // "dialog_name|account_create" line is read, and fields
                                        // are taken only while it is Register, so field lines that
                                        // come before that line are ignored.
                                        string[] splits = messageString.Substring("action|dialog_return\n".Length).Split(new char[] { '\n' });
                                        CustomDialogType dialogType = CustomDialogType.Unknown;
                                        PlayerData pD = playerDatas[conn.RemoteUniqueIdentifier];
                                        foreach (var line in splits)
                                        {
                                            var splits2 = line.Split('|');
                                            if (splits2.Length > 1)
                                            {
                                                switch (dialogType)
                                                {
                                                    case CustomDialogType.Register:
                                                        switch (splits2[0])
                                                        {
                                                            case "account_name":
                                                                pD.usernameEntered = splits2[1];
                                                                break;
                                                            case "account_pass":
                                                                pD.passwordEntered = splits2[1];
                                                                break;
                                                            case "account_passverify":
                                                                pD.passConfEntered = splits2[1];
                                                                break;
                                                            case "contact_info":
                                                                pD.contactInfoEntered = splits2[1];
                                                                break;
                                                            case "gdpr_agree":
                                                                pD.hasAcceptedGDPR = splits2[1] == "1";
                                                                break;
                                                        }
                                                        break;
                                                }
                                                if (splits2[0] == "dialog_name" && splits2[1] == "account_create") dialogType = CustomDialogType.Register;
                                            }
                                        }
                                        switch (dialogType)
                                        {
                                            case CustomDialogType.Register:
                                                // false asks OnRegisterPlayer to require the terms
                                                // checkbox from this form.
                                                OnRegisterPlayer(msg.SenderConnection, false);
                                                break;
                                        }
                                    }

                                    if (messageString.StartsWith("action|dialog_return\n"))
                                    {
                                        // dialogName ends up as the last dialog_name value in the
                                        // reply. Each block below checks for one name.
                                        string[] splits = messageString.Substring("action|dialog_return\n".Length).Split(new char[] { '\n' });
                                        string dialogName = "";
                                        foreach (var text in splits)
                                        {
                                            var splits2 = text.Split('|');
                                            if (splits2.Length > 1)
                                            {
                                                if (splits2[0] == "dialog_name")
                                                {
                                                    dialogName = splits2[1];
                                                }
                                            }
                                        }
                                        if (dialogName == "place_lock")
                                        {
                                            // 60 * 1000 = 60,000 ms cooldown from the last lock
                                            // placed. With lastPlacedALockAt = T, a try at T +
                                            // 30,000 is refused. At exactly T + 60,000 the test is
                                            // false, so placing is allowed.
                                            if (playerDatas[conn.RemoteUniqueIdentifier].lastPlacedALockAt + (60 * 1000) > Utils.GetTimeInMsSinceEpoch())
                                            {
                                                SendConsoleMessage(conn, "`oYou are on a 1 minute locking cooldown. That means you `4CAN'T`o place any locks!");
                                            }
                                            else
                                            {
                                                // Uses the target and kind stored by UseLock in
                                                // OnTileUpdate. Only a true result starts the
                                                // cooldown.
                                                if (OnApplyLock(playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX, playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY, playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockOfThisKind, conn, playerDatas[conn.RemoteUniqueIdentifier].netID))
                                                {
                                                    SendConsoleMessage(conn, "`oYou've now been placed on a `21 minute`o locking cooldown.");
                                                    playerDatas[conn.RemoteUniqueIdentifier].lastPlacedALockAt = Utils.GetTimeInMsSinceEpoch();
                                                }
                                                else
                                                {
                                                    SendConsoleMessage(conn, "`4Unable to place lock.");
                                                }
                                            }
                                        }
                                        // Confirms a purchase offered earlier by the action|buy
                                        // handler, which stored the item key in wantsToBuyThis.
                                        // Item ids and prices appear both here and in the offer
                                        // dialogs, so a price change must be made in both places.
                                        // Keys not listed sell nothing.
                                        if (dialogName == "buy_item")
                                        {
                                            switch (playerDatas[conn.RemoteUniqueIdentifier].wantsToBuyThis)
                                            {
                                                default: break;
                                                case "SMALLLOCK":
                                                    SellPlayerItemForGems(26, 50, 1, "Small Lock", conn);
                                                    break;
                                                case "MEDIUMLOCK":
                                                    SellPlayerItemForGems(28, 100, 1, "Medium Lock", conn);
                                                    break;
                                                case "LARGELOCK":
                                                    SellPlayerItemForGems(30, 200, 1, "Large Lock", conn);
                                                    break;
                                                case "WORLDLOCK":
                                                    SellPlayerItemForGems(38, 500, 1, "World Lock", conn);
                                                    break;
                                                case "CAKE_ANNIV":
                                                    // The same calendar-day check as when the offer was
                                                    // made, so confirming after that day sells nothing.
                                                    if (DateTime.Now.Day == 5 && DateTime.Now.Month == 10)
                                                    {
                                                        SellPlayerItemForGems(96, 1, 1, "Cake", conn);
                                                    }
                                                    break;
                                                case "CROWN":
                                                    SellPlayerItemForGems(102, 600, 1, "Crown", conn);
                                                    break;
                                                case "DEVIL_WINGS":
                                                    SellPlayerItemForGems(88, 2000, 1, "Demon Wings", conn);
                                                    break;
                                                case "DYNAMITE":
                                                    SellPlayerItemForGems(126, 100, 1, "Dynamite", conn);
                                                    break;
                                            }
                                        }
                                        // The last step of the Android chain. The default argument
                                        // means no terms checkbox is needed on this path.
                                        if (dialogName == "get_growid_step_5")
                                        {
                                            OnRegisterPlayer(msg.SenderConnection);
                                        }
                                    }
                                    // Replies to SendInputDialog arrive under this fixed header
                                    // with dialog_name and text fields. Only the part of the text
                                    // before its first '|' is kept: "text|a|b" gives "a".
                                    if (messageString.StartsWith("2347923148912|2347238971444_dialog_return\n"))
                                    {
                                        string[] splits = messageString.Substring("2347923148912|2347238971444_dialog_return\n".Length).Split(new char[] { '\n' });
                                        string text = "";
                                        string dialogName = "";
                                        foreach (var line in splits)
                                        {
                                            var splits2 = line.Split('|');
                                            if (splits2.Length > 1)
                                            {
                                                if (splits2[0] == "dialog_name")
                                                {
                                                    dialogName = splits2[1];
                                                }
                                                if (splits2[0] == "text")
                                                {
                                                    text = splits2[1];
                                                }
                                            }
                                        }
                                        if (dialogName == "edit_sign")
                                        {
                                            World world = GetPlayersWorld(msg.SenderConnection);
                                            // break here exits the whole message-type switch, so
                                            // any later checks for this message are skipped. The
                                            // message is still recycled.
                                            if (world == null) break;
                                            // The target comes from the last UseWrench and may be
                                            // -1 after OnExitWorld or belong to another world, so
                                            // it is range-checked against the current world before
                                            // use.
                                            if (playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX >= 0 && playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY >= 0 && playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX < world.Width && playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY < world.Height)
                                            {
                                                var x = playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX;
                                                var y = playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY;
                                                if (ItemData.GetProperty(world.Map[x, y, 0].ID, "Sign") || ItemData.GetProperty(world.Map[x, y, 0].ID, "HoloSign"))
                                                {
                                                    // Signs keep their text in StringData[0].
                                                    // UpdateTileData runs next even when the tile is no
                                                    // longer a sign.
                                                    world.Map[x, y, 0].StringData[0] = text;
                                                }
                                                world.UpdateTileData(x, y);
                                            }
                                        }
                                        if (dialogName == "edit_destonly")
                                        {
                                            World world = GetPlayersWorld(msg.SenderConnection);
                                            if (world == null) break;
                                            if (playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX >= 0 && playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY >= 0 && playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX < world.Width && playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY < world.Height)
                                            {
                                                var x = playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX;
                                                var y = playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY;
                                                if (ItemData.GetProperty(world.Map[x, y, 0].ID, "DestOnly") || ItemData.GetProperty(world.Map[x, y, 0].ID, "LevelStarter"))
                                                {
                                                    // DestOnly and LevelStarter tiles keep their id in
                                                    // StringData[2], the slot OnUseDoor matches against
                                                    // a door's target id.
                                                    world.Map[x, y, 0].StringData[2] = text;
                                                }
                                                world.UpdateTileData(x, y);
                                            }
                                        }
                                        // The door is the one stored when UseDoor found a
                                        // password. It opens if the door's password is non-blank
                                        // and equals text, or if it is blank. Example: password
                                        // "abc", text "abc" opens it and text "" prints the error.
                                        if (dialogName == "enter_tpdoor_password")
                                        {
                                            World world = GetPlayersWorld(msg.SenderConnection);
                                            if (world == null) break;
                                            PlayerData pD = playerDatas[conn.RemoteUniqueIdentifier];
                                            if (pD.packetForUseDoorLater == null) break;
                                            var x = pD.packetForUseDoorLater.punchedTileX;
                                            var y = pD.packetForUseDoorLater.punchedTileY;
                                            if (x >= 0 && y >= 0 && x < world.Width && y < world.Height)
                                            {
                                                if (!string.IsNullOrWhiteSpace(world.Map[x, y, 0].StringData[4]) && text == world.Map[x, y, 0].StringData[4] || string.IsNullOrWhiteSpace(world.Map[x, y, 0].StringData[4]))
                                                {
                                                    OnUseDoor(conn, world, pD.packetForUseDoorLater);
                                                }
                                                else
                                                {
                                                    SendConsoleMessage(conn, "`4The password is incorrect.");
                                                }
                                            }
                                        }
                                        // Door code "TARGET:TARGETID:OWNID[:WORLD][:PASSWORD]"
                                        // needs at least three parts. A missing or empty world
                                        // means the current one. Example: "A:B:C" stores
                                        // {"C","A","B",world.Name,""}. The tile becomes a new
                                        // Block with the same id, so its other data is reset.
                                        // Fewer than three parts leave the tile as it was.
                                        if (dialogName == "edit_tpdoor")
                                        {
                                            World world = GetPlayersWorld(msg.SenderConnection);
                                            if (world == null) break;
                                            int x = playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtX;
                                            int y = playerDatas[conn.RemoteUniqueIdentifier].wantsToPlaceLockAtY;
                                            if (x < 0 || y < 0 || x >= world.Width || y >= world.Height) break;
                                            if (ItemData.GetProperty(world.Map[x, y, 0].ID, "TpDoor"))
                                            {
                                                var idOfTpDoor = world.Map[x, y, 0].ID;
                                                var codeParts = text.Split(':');
                                                if (codeParts.Length > 2)
                                                {
                                                    var dest = codeParts[0];
                                                    var destID = codeParts[1];
                                                    var myDoorID = codeParts[2];
                                                    string destWorld = "";
                                                    string doorPW = "";
                                                    if (codeParts.Length > 3)
                                                    {
                                                        destWorld = codeParts[3];
                                                    }
                                                    else
                                                    {
                                                        destWorld = world.Name;
                                                    }
                                                    if(destWorld == "")
                                                    {
                                                        destWorld = world.Name;
                                                    }
                                                    if (codeParts.Length > 4)
                                                    {
                                                        doorPW = codeParts[4];
                                                    }
                                                    else
                                                    {
                                                        doorPW = "";
                                                    }
                                                    world.Map[x, y, 0] = new Block { ID = idOfTpDoor, StringData = new string[] { myDoorID, dest, destID, destWorld, doorPW } };
                                                }
                                            }
                                            // Runs even when the code was rejected or the tile
                                            // isn't a door.
                                            world.UpdateTileData(x, y);
                                        }
                                        // Each Android step stores its text in the matching field
                                        // and sends the next input dialog, in the order name,
                                        // password, confirmation, contact.
                                        if (dialogName == "get_growid_step_1")
                                        {
                                            playerDatas[conn.RemoteUniqueIdentifier].usernameEntered = text;
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "890572914123|1283478927493271458921\nmsg|STEP 2/5: Please enter a password. Any password. Just make sure it doesn't include bad characters.\nconf|Press ENTER to continue, or ESC to cancel anytime.\ntitle|Getting a GrowTogether account - Step 2/5\niname|get_growid_step_2\nicon|164");
                                        }
                                        if (dialogName == "get_growid_step_2")
                                        {
                                            playerDatas[conn.RemoteUniqueIdentifier].passwordEntered = text;
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "890572914123|1283478927493271458921\nmsg|STEP 3/5: Please enter the password you just entered again. This is to check whether you typed it in correctly.\nconf|Press ENTER to continue, or ESC to cancel anytime.\ntitle|Getting a GrowTogether account - Step 3/5\niname|get_growid_step_3\nicon|164");
                                        }
                                        if (dialogName == "get_growid_step_3")
                                        {
                                            playerDatas[conn.RemoteUniqueIdentifier].passConfEntered = text;
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "890572914123|1283478927493271458921\nmsg|STEP 4/5: Please enter any contact info so that you can recover your password in case it gets lost or stolen.\nconf|Press ENTER to continue, or ESC to cancel anytime.\ntitle|Getting a GrowTogether account - Step 4/5\niname|get_growid_step_4\nicon|164");
                                        }
                                        if (dialogName == "get_growid_step_4")
                                        {
                                            playerDatas[conn.RemoteUniqueIdentifier].contactInfoEntered = text;
                                            // The last step uses an ordinary dialog_request, so
                                            // its confirmation arrives through the
                                            // action|dialog_return branch as get_growid_step_5,
                                            // not here. Line breaks are written as backslash-n
                                            // escapes for the client.
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "action|dialog_request\nmsg|STEP 5/5: Are you sure you want to create an account? Make sure you agree to the Growalone TOS at `1http://game.example/tos`w.\\n\\nYour account info is as follows:\\nAccount name: " + playerDatas[conn.RemoteUniqueIdentifier].usernameEntered + "\\nPassword: " + playerDatas[conn.RemoteUniqueIdentifier].passwordEntered + "\\nContact info: " + playerDatas[conn.RemoteUniqueIdentifier].contactInfoEntered + "\\n\\nAre you ABSOLUTELY sure this is the right information? If not, press ESC and try to get a GrowTogether account from the pause menu again.\nconf|Press ENTER to continue, or ESC to cancel anytime.\ntitle|Getting a GrowTogether account - Step 5/5\niname|get_growid_step_5\nicon|164");
                                        }
                                    }

                                    // Sends KillPlayer for the sender's netID to everyone in the
                                    // sender's world, the sender included. The server's stored
                                    // position isn't changed here.
                                    if (messageString.StartsWith("action|respawn"))
                                    {
                                        foreach (var p in server.Connections)
                                        {
                                            if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].currentWorld)
                                            {
                                                GameUpdatePacket packet = new GameUpdatePacket();
                                                packet.packetType = GameUpdatePacketType.KillPlayer;
                                                packet.playerID = playerDatas[conn.RemoteUniqueIdentifier].netID;
                                                SendPacketRaw(p, NetMessage.GamePacket, packet.GetBytes());
                                            }
                                        }
                                    }
                                    // Leaves the world named by the stored currentWorld.
                                    // OnExitWorld bans the peer if that world can't be resolved.
                                    if (messageString.StartsWith("action|quit_to_exit"))
                                    {
                                        OnExitWorld(conn, playerDatas[conn.RemoteUniqueIdentifier].currentWorld);
                                    }

                                    // Stores the requested key and sends a confirmation dialog
                                    // whose reply is handled under buy_item. Items not for sale
                                    // reset wantsToBuyThis to "", so confirming them sells
                                    // nothing. An unknown key is stored but gets no dialog.
                                    if (messageString.StartsWith("action|buy\nitem|"))
                                    {
                                        var shopItem = messageString.Substring("action|buy\nitem|".Length);
                                        playerDatas[conn.RemoteUniqueIdentifier].wantsToBuyThis = shopItem;
                                        switch (shopItem)
                                        {
                                            case "SMALLLOCK":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Small Lock for 50 coins?\ntitle|Buy Small Lock\nicon|26\niname|buy_item");
                                                break;
                                            case "MEDIUMLOCK":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Medium Lock for 100 coins?\ntitle|Buy Medium Lock\nicon|28\niname|buy_item");
                                                break;
                                            case "LARGELOCK":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Large Lock for 200 coins?\ntitle|Buy Large Lock\nicon|30\niname|buy_item");
                                                break;
                                            case "WORLDLOCK":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy World Lock for 500 coins?\ntitle|Buy World Lock\nicon|38\niname|buy_item");
                                                break;
                                            case "INVUPGRADE":
                                                playerDatas[conn.RemoteUniqueIdentifier].wantsToBuyThis = "";
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Coming soon... (P.S. You already have 80 slots!)\ntitle|Buy Inventory Upgrade\nicon|218\niname|buy_item");
                                                break;
                                            case "CAKE_ANNIV":
                                                playerDatas[conn.RemoteUniqueIdentifier].wantsToBuyThis = "";
                                                if (DateTime.Now.Day == 5 && DateTime.Now.Month == 10)
                                                {
                                                    playerDatas[conn.RemoteUniqueIdentifier].wantsToBuyThis = "CAKE_ANNIV";
                                                    SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Cake for 1 coin?\ntitle|Buy Cake\nicon|96\niname|buy_item");
                                                }
                                                break;
                                            case "CROWN":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Crown for 600 coins?\ntitle|Buy Crown\nicon|102\niname|buy_item");
                                                break;
                                            case "DEVIL_WINGS":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Devil Wings for 2000 coins?\ntitle|Buy Devil Wings\nicon|88\niname|buy_item");
                                                break;
                                            case "DYNAMITE":
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Are you sure you want to buy Dynamite for 100 coins?\ntitle|Buy Dynamite\nicon|126\niname|buy_item");
                                                break;
                                            case "NATURE_PACK":
                                            case "FURNITURE":
                                            case "PROP_PACK":
                                            case "BLOCK_PACK":
                                                playerDatas[conn.RemoteUniqueIdentifier].wantsToBuyThis = "";
                                                SendPacket(conn, NetMessage.GameMessage, "action|dialog_request\nmsg|Coming soon...\ntitle|Buy Item\nicon|218\niname|buy_item");
                                                break;
                                        }
                                    }
                                    int itemID;
                                    // Parses "action|info\n|itemID|<id>". ItemData lookups that
                                    // throw fall back to a generic dialog with icon 218. itemID is
                                    // shared with the trash check below.
                                    if (messageString.StartsWith("action|info\n|itemID|") && int.TryParse(messageString.Substring("action|info\n|itemID|".Length), out itemID))
                                    {
                                        try
                                        {
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "action|dialog_request\nmsg|" + ItemData.ReturnItemInfo(itemID) + "\ntitle|About " + ItemData.ReturnItemName(itemID) + "\nicon|" + itemID.ToString());
                                        }
                                        catch
                                        {
                                            SendPacket(msg.SenderConnection, NetMessage.GameMessage, "action|dialog_request\nmsg|Info about this item is unavailable.\ntitle|\nicon|218");
                                        }
                                    }
                                    if (messageString.StartsWith("action|trash\n|itemID|") && int.TryParse(messageString.Substring("action|trash\n|itemID|".Length), out itemID))
                                    {
                                        // Only items ItemData.IsRemovable allows are trashed. -1
                                        // is passed as the count to both DrainItem and the
                                        // RemoveItem packet.
                                        if (ItemData.IsRemovable(itemID))
                                        {
                                            playerDatas[conn.RemoteUniqueIdentifier].inventory.DrainItem(itemID, -1);

                                            GameUpdatePacket removeItem = new GameUpdatePacket();
                                            removeItem.packetType = GameUpdatePacketType.RemoveItem;
                                            removeItem.playerID2 = -1;
                                            removeItem.blockPlaced = itemID;
                                            SendPacketRaw(conn, NetMessage.GamePacket, removeItem.GetBytes());
                                        }
                                    }
                                    PlayerData pd;
                                    // Chat text follows this fixed header. Newlines become spaces
                                    // so the text stays on one line inside the newline-separated
                                    // messages built from it below.
                                    if (messageString.StartsWith("2347923148912|2347238971444\n|text|") && playerDatas.TryGetValue(conn.RemoteUniqueIdentifier, out pd))
                                    {
                                        var text = messageString.Substring("2347923148912|2347238971444\n|text|".Length).Replace("\n", " ");

                                        if (!string.IsNullOrWhiteSpace(text))
                                        {
                                            // Commands are matched by StartsWith in this order, so
                                            // "/banworld" must come before "/ban" and "/nick "
                                            // before "/nick". Rank gates: 30 for /item, /gems and
                                            // /restart; 10 for /ghost, /invis, /ban and /banworld.
                                            // The rest are open. Anything unmatched gets the
                                            // unknown-command line.
                                            if (text.StartsWith("/"))
                                            {
                                                if (text.StartsWith("/item"))
                                                {
                                                    if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 30)
                                                    {
                                                        string[] split = text.Split(' ');
                                                        if (split.Length < 2)
                                                        {
                                                            SendConsoleMessage(conn, "`oUsage: `2/item <id> [count]");
                                                            break;
                                                        }
                                                        int id = 0;
                                                        // Count defaults to 200. A third word that doesn't
                                                        // parse makes int.TryParse set count to 0, and 0 is
                                                        // then sent as the added amount.
                                                        int count = 200;
                                                        if (!int.TryParse(split[1], out id))
                                                        {
                                                            SendConsoleMessage(conn, "`oUsage: `2/item <id> [count]");
                                                            break;
                                                        }
                                                        if (split.Length > 2)
                                                        {
                                                            int.TryParse(split[2], out count);
                                                        }
                                                        // The item is added without a range check on id, and
                                                        // the client is told with a matching AddItem packet.
                                                        playerDatas[conn.RemoteUniqueIdentifier].inventory.AddItem(id, count);

                                                        GameUpdatePacket addItem = new GameUpdatePacket();
                                                        addItem.packetType = GameUpdatePacketType.AddItem;
                                                        addItem.blockPlaced = id;
                                                        addItem.playerID2 = count;
                                                        SendPacketRaw(conn, NetMessage.GamePacket, addItem.GetBytes());
                                                    }
                                                }
                                                else if (text.StartsWith("/stats"))
                                                {
                                                    var uptime = DateTime.Now - startedAt;
                                                    // uptime is a TimeSpan and prints in its default
                                                    // d.hh:mm:ss form. getWorldCount reports loaded
                                                    // worlds only.
                                                    SendConsoleMessage(conn, $"`oGrowTogether Server Stats\nUptime: {uptime}\nPlayers connected: {server.ConnectionsCount}\nWorlds loaded: {worldDatabase.GetWorldCount()}\n" + "`wNon-Official GrowTogether Server`o\nVersion: 1.3.1\nServer V1.10");
                                                }
                                                else if (text.StartsWith("/ghost"))
                                                {
                                                    PlayerData plr = playerDatas[conn.RemoteUniqueIdentifier];
                                                    if (plr.rankLevel >= 10)
                                                    {
                                                        // Toggles the flag and has UpdateModPowers send it.
                                                        // The server doesn't use ghost mode anywhere else in
                                                        // the shown code.
                                                        plr.isGhostMode = !plr.isGhostMode;
                                                        if (plr.isGhostMode)
                                                        {
                                                            SendConsoleMessage(conn, "Your atoms are now capable of quantum tunneling, or in gamedev speak, noclipping.");
                                                        }
                                                        else
                                                        {
                                                            SendConsoleMessage(conn, "Your body stops shimmering and returns to normal.");
                                                        }
                                                        UpdateModPowers(conn);
                                                    }
                                                }
                                                else if (text.StartsWith("/banworld"))
                                                {
                                                    if (playerDatas.ContainsKey(conn.RemoteUniqueIdentifier))
                                                    {
                                                        var plrData = playerDatas[conn.RemoteUniqueIdentifier];
                                                        if (plrData.rankLevel >= 10)
                                                        {
                                                            // Marks the sender's world Banned. Everyone in it is
                                                            // told, and players below rank 10 are sent out. With
                                                            // "--banowner", an occupant who holds the world lock
                                                            // is banned for 5,184,000 seconds (60 days).
                                                            // "--help" prints usage and stops. The rank-10
                                                            // sender stays in the world.
                                                            World world = GetPlayersWorld(conn);
                                                            bool banowner = false;
                                                            string[] args = text.Split(' ');
                                                            if (args.Length > 1)
                                                            {
                                                                if (args[1] == "--banowner")
                                                                {
                                                                    banowner = true;
                                                                }
                                                                if (args[1] == "--help")
                                                                {
                                                                    SendConsoleMessage(conn, "`oUsage: `2/banworld [`1--banowner/--help`2]");
                                                                    break;
                                                                }
                                                            }

                                                            if (world != null)
                                                            {
                                                                foreach (var p in server.Connections)
                                                                {
                                                                    if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].currentWorld)
                                                                    {
                                                                        SendConsoleMessage(p, "This world has been banned.");
                                                                        if (playerDatas[p.RemoteUniqueIdentifier].rankLevel < 10)
                                                                        {
                                                                            OnExitWorld(p, playerDatas[p.RemoteUniqueIdentifier].currentWorld);
                                                                        }
                                                                        // OnExitWorld above has already set a kicked
                                                                        // player's currentWorld to "EXIT", but this check
                                                                        // uses the world object fetched earlier, so an owner
                                                                        // who was just kicked can still be banned.
                                                                        if (world.WorldLockedBy == playerDatas[p.RemoteUniqueIdentifier].userID && banowner && world.WorldLockedBy != 0)
                                                                        {
                                                                            BanPlayer(p, 60 * 24 * 60 * 60, plrData.name, "Owning an illegal world");
                                                                        }
                                                                    }
                                                                }
                                                                world.Banned = true;
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (text.StartsWith("/ban"))
                                                {
                                                    if (playerDatas.ContainsKey(conn.RemoteUniqueIdentifier))
                                                    {
                                                        var plrData = playerDatas[conn.RemoteUniqueIdentifier];
                                                        if (plrData.rankLevel >= 10)
                                                        {
                                                            // Syntax: /ban <name or /exactname or --help>
                                                            // [minutes | perma] [one-word reason]. Minutes
                                                            // become seconds. Example: "/ban bob 90 spam" bans
                                                            // for 5400 seconds with reason "spam". With no
                                                            // duration, banTime stays 0 and BanPlayer records an
                                                            // expiring ban of zero seconds.
                                                            World world = GetPlayersWorld(conn);
                                                            string banName = "";
                                                            bool exactName = false;
                                                            bool permanent = false;
                                                            int banTime = 0;
                                                            string banReason = "No reason specified";
                                                            string[] args = text.Split(' ');
                                                            if (args.Length < 1)
                                                            {
                                                                SendConsoleMessage(conn, "`oUsage: `2/ban [`1--help / any player name`2] [`1perma/duration (mins), ex: 60 days = 86400 mins, permban = -1 days`2] <`1a reason in one word, defaults to `3No reason specified.`2>");
                                                                break;
                                                            }
                                                            if (args.Length > 1)
                                                            {
                                                                if (args[1] == "--help")
                                                                {
                                                                    SendConsoleMessage(conn, "`oUsage: `2/ban [`1--help / any player name`2] [`1perma/duration (mins), ex: 60 days = 86400 mins, permban = -1 days`2] <`1a reason in one word, defaults to `3No reason specified.`2>");
                                                                    break;
                                                                }
                                                                else if (args[1].StartsWith("/"))
                                                                {
                                                                    banName = args[1].Substring(1);
                                                                    exactName = true;
                                                                }
                                                                else
                                                                {
                                                                    banName = args[1];
                                                                }
                                                            }
                                                            if (args.Length > 3)
                                                            {
                                                                banReason = args[3];
                                                            }
                                                            if (args.Length > 2)
                                                            {
                                                                int i = 0;
                                                                if (int.TryParse(args[2], out i))
                                                                {
                                                                    banTime = i * 60;
                                                                } else if (args[2] == "perma")
                                                                {
                                                                    permanent = true;
                                                                }
                                                                else
                                                                {
                                                                    SendConsoleMessage(conn, $"`4Invalid argument, `wcheck `$/ban --help`w for more info.");
                                                                }
                                                            }

                                                            if (string.IsNullOrWhiteSpace(banName))
                                                            {
                                                                SendConsoleMessage(conn, $"`4You haven't typed a name to ban.");
                                                                break;
                                                            }

                                                            // A "/" prefix takes the first connected player
                                                            // whose name matches exactly, case-insensitively.
                                                            // Otherwise every name starting with banName is
                                                            // collected. One match is banned, several are listed
                                                            // for the sender to pick, and none gives a message.
                                                            // Example: "bo" with "bob" and "boris" online lists
                                                            // both.
                                                            List<NetConnection> peers = new List<NetConnection>();
                                                            foreach (var p in server.Connections)
                                                            {
                                                                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier))
                                                                {
                                                                    if (exactName)
                                                                    {
                                                                        if (playerDatas[p.RemoteUniqueIdentifier].name.ToLower() == banName.ToLower())
                                                                        {
                                                                            peers.Add(p);
                                                                            break; // limit it
                                                                        }
                                                                        continue;
                                                                    }
                                                                    if (playerDatas[p.RemoteUniqueIdentifier].name.ToLower().StartsWith(banName.ToLower()))
                                                                    {
                                                                        peers.Add(p);
                                                                    }
                                                                }
                                                            }
                                                            if (peers.Count > 1)
                                                            {
                                                                string nameList = $"`oMultiple players have names starting with `w{banName}``, here they are: ";
                                                                bool listStarted = false;
                                                                foreach (var s in peers)
                                                                {
                                                                    nameList += (listStarted ? ", " : "`w") + playerDatas[s.RemoteUniqueIdentifier].PlayerName;
                                                                    listStarted = true;
                                                                }
                                                                SendConsoleMessage(conn, nameList);
                                                                SendConsoleMessage(conn, $"`oUse / prefix on player name to choose whoever to ban.");
                                                            }
                                                            else if (peers.Count == 0)
                                                            {
                                                                SendConsoleMessage(conn, $"`oNo players are currently online starting with that name.");
                                                            }
                                                            else if (peers.Count == 1)
                                                            {
                                                                SendConsoleMessage(conn, $"`oYou banned player `w{playerDatas[peers[0].RemoteUniqueIdentifier].PlayerName}`o.");
                                                                BanPlayer(peers[0], ((permanent) ? -1 : banTime), plrData.PlayerName, banReason);
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (text.StartsWith("/invis"))
                                                {
                                                    // Toggles invisibility. The MovePlayer relay then
                                                    // sends this player's position to others as (-1000,
                                                    // -1000) while it is on.
                                                    PlayerData plr = playerDatas[conn.RemoteUniqueIdentifier];
                                                    if (plr.rankLevel >= 10)
                                                    {
                                                        plr.isInvisible = !plr.isInvisible;
                                                        if (plr.isInvisible)
                                                        {
                                                            SendConsoleMessage(conn, "You are now a ninja, invisible to anyone.");
                                                        }
                                                        else
                                                        {
                                                            SendConsoleMessage(conn, "Your invisibility has worn off, revealing your character to others.");
                                                        }
                                                        UpdateModPowers(conn);
                                                    }
                                                }
                                                else if (text.StartsWith("/gems"))
                                                {
                                                    if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 30)
                                                    {
                                                        string[] split = text.Split(' ');
                                                        if (split.Length < 2)
                                                        {
                                                            SendConsoleMessage(conn, "`oUsage: `2/gems <amt>");
                                                            break;
                                                        }
                                                        int count = 0;
                                                        if (!int.TryParse(split[1], out count))
                                                        {
                                                            SendConsoleMessage(conn, "`oUsage: `2/gems <amt>");
                                                            break;
                                                        }
                                                        // Adds the amount as typed. A negative number takes
                                                        // gems away and can go below zero. The new total is
                                                        // sent to the sender.
                                                        playerDatas[conn.RemoteUniqueIdentifier].Gems += count;
                                                        GameUpdatePacket packet = new GameUpdatePacket();
                                                        packet.packetType = GameUpdatePacketType.SetGems;
                                                        packet.blockPlaced = playerDatas[conn.RemoteUniqueIdentifier].Gems;
                                                        SendPacketRaw(conn, NetMessage.GamePacket, packet.GetBytes());
                                                    }
                                                }
                                                else if (text.StartsWith("/broadcast") || text.StartsWith("/bc"))
                                                {
                                                    string[] split = text.Split(' ');
                                                    if (split.Length < 2)
                                                    {
                                                        SendConsoleMessage(conn, "`oUsage: `2/broadcast <your message>");
                                                        break;
                                                    }
                                                    // Costs 10 gems, checked before charging. bMsg is
                                                    // the text after the command word and one space:
                                                    // "/bc hi all" has split[0] "/bc" of length 3, so
                                                    // Substring(4) gives "hi all". lastBroadcastAt is
                                                    // recorded but not checked anywhere in the shown
                                                    // code.
                                                    if (playerDatas[conn.RemoteUniqueIdentifier].Gems < 10)
                                                    {
                                                        SendConsoleMessage(conn, "`4You need 10 coins to broadcast.");
                                                        break;
                                                    }
                                                    playerDatas[conn.RemoteUniqueIdentifier].Gems -= 10;
                                                    UpdateGems(conn);
                                                    SendConsoleMessage(conn, $"`2Message sent. `oUsed 10 coins.");
                                                    playerDatas[conn.RemoteUniqueIdentifier].lastBroadcastAt = Utils.GetTimeInMsSinceEpoch();
                                                    var bMsg = text.Substring(1 + split[0].Length);
                                                    var senderName = playerDatas[conn.RemoteUniqueIdentifier].name;
                                                    var senderWorld = playerDatas[conn.RemoteUniqueIdentifier].currentWorld;
                                                    foreach (var p in server.Connections)
                                                    {
                                                        if (p.Status == NetConnectionStatus.Connected)
                                                        {
                                                            SendConsoleMessage(p, $"`5** Broadcast from `w{senderName}`5 (in `w{senderWorld}`5): `w{bMsg}");
                                                        }
                                                    }
                                                }
                                                else if (text.StartsWith("/restart"))
                                                {
                                                    if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 30)
                                                    {
                                                        string[] split = text.Split(' ');
                                                        if (split.Length < 2)
                                                        {
                                                            SendConsoleMessage(conn, "`oUsage: `2/restart <your message>");
                                                            break;
                                                        }
                                                        // Same message extraction as broadcast. The command
                                                        // only sends the alert to every connected peer.
                                                        // Nothing here restarts the server.
                                                        var bMsg = text.Substring(1 + split[0].Length);
                                                        foreach (var p in server.Connections)
                                                        {
                                                            if (p.Status == NetConnectionStatus.Connected)
                                                            {
                                                                SendConsoleMessage(p, $"`5** `2Restart-Alert`5: `w{bMsg}");
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (text.StartsWith("/time"))
                                                {
                                                    SendConsoleMessage(conn, $"`2Current server time is {DateTime.Now}.");
                                                }
                                                else if (text.StartsWith("/nick "))
                                                {
                                                    // Players below rank 10 have backticks removed, so
                                                    // they can't use colour codes. The new name goes to
                                                    // everyone in the sender's world with an entry, the
                                                    // sender included.
                                                    playerDatas[conn.RemoteUniqueIdentifier].displayName = playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 10 ? text.Substring("/nick ".Length) : text.Substring("/nick ".Length).Replace("`", "");
                                                    foreach (var p in server.Connections)
                                                    {
                                                        PlayerData pD;
                                                        if (playerDatas.TryGetValue(p.RemoteUniqueIdentifier, out pD) && pD.currentWorld == playerDatas[conn.RemoteUniqueIdentifier].currentWorld)
                                                        {
                                                            SendPacket(p, NetMessage.GameMessage, $"action|change_name\nnetID|{playerDatas[conn.RemoteUniqueIdentifier].netID}\nname|{playerDatas[conn.RemoteUniqueIdentifier].displayName}");
                                                        }
                                                    }
                                                    SendConsoleMessage(conn, $"`2Changed nickname to `w{playerDatas[conn.RemoteUniqueIdentifier].displayName}`2. `oUse `w/nick`o without any name to restore your old name.");
                                                }
                                                else if (text.StartsWith("/nick"))
                                                {
                                                    // Rebuilds displayName the way the sign-in code
                                                    // does: name, prefixed with "`6@" at rank 20 and
                                                    // above or "`#@" at rank 10 and above.
                                                    playerDatas[conn.RemoteUniqueIdentifier].displayName = playerDatas[conn.RemoteUniqueIdentifier].name;
                                                    if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 20)
                                                    {
                                                        playerDatas[conn.RemoteUniqueIdentifier].displayName = "`6@" + playerDatas[conn.RemoteUniqueIdentifier].displayName;
                                                    }
                                                    else if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 10)
                                                    {
                                                        playerDatas[conn.RemoteUniqueIdentifier].displayName = "`#@" + playerDatas[conn.RemoteUniqueIdentifier].displayName;
                                                    }
                                                    foreach (var p in server.Connections)
                                                    {
                                                        PlayerData pD;
                                                        if (playerDatas.TryGetValue(p.RemoteUniqueIdentifier, out pD) && pD.currentWorld == playerDatas[conn.RemoteUniqueIdentifier].currentWorld)
                                                        {
                                                            SendPacket(p, NetMessage.GameMessage, $"action|change_name\nnetID|{playerDatas[conn.RemoteUniqueIdentifier].netID}\nname|{playerDatas[conn.RemoteUniqueIdentifier].displayName}");
                                                        }
                                                    }
                                                    SendConsoleMessage(conn, $"`2Restored your old name.");
                                                }
                                                else if (text.StartsWith("/?") || text.StartsWith("/help"))
                                                {
                                                    if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 20)
                                                    {
                                                        SendConsoleMessage(conn, $"`2List of available commands for `6Administrator`2: `o/help /stats /time /broadcast /bc /invis /ghost /ban /banworld /nick /gems /item /restart");
                                                    }
                                                    else if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 10)
                                                    {
                                                        SendConsoleMessage(conn, $"`2List of available commands for `#Moderator`2: `o/help /stats /time /broadcast /bc /invis /ghost /ban /banworld /nick");
                                                    }
                                                    else
                                                    {
                                                        SendConsoleMessage(conn, $"`2List of available commands: `o/help /stats /time /broadcast /bc");
                                                    }
                                                }
                                                else
                                                {
                                                    SendConsoleMessage(conn, $"`4Unknown command. `oType `w/help`o for a list of commands.");
                                                }
                                            }
                                            else
                                            {
                                                // Ordinary chat goes to everyone in the sender's
                                                // world, the sender included, as a bubble and a log
                                                // line with the stored name. Backtick colour codes
                                                // in the text are passed through.
                                                foreach (var p in server.Connections)
                                                {
                                                    if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].currentWorld)
                                                    {
                                                        SendPacket(p, NetMessage.GameMessage, $"action|show_chat_bubble\nnetid|{playerDatas[conn.RemoteUniqueIdentifier].netID}\nmsg|" + text);
                                                        SendPacket(p, NetMessage.GameMessage, $"action|log\nmsg|[{playerDatas[conn.RemoteUniqueIdentifier].name}] " + text);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (packetId == NetMessage.LogonRequest)
                                {
                                    // Logon fields arrive as key|value lines. Unknown keys are
                                    // ignored, and lines without '|' are skipped. UID1 takes every
                                    // field after the key as a list: "UID1|aa|bb" gives
                                    // {"aa","bb"}. is64BitOS is parsed but not used below.
                                    var length = msg.ReadInt32();
                                    if (length < 0 || length > msg.LengthBytes - 8) break;
                                    var data = msg.ReadBytes(length);

                                    var messages = Encoding.ASCII.GetString(data).Split('\n');
                                    Console.WriteLine("Got logon packet from user");

                                    string requestedName = "";
                                    string accountName = "";
                                    string accountPassword = "";
                                    bool wantsSignIn = false;
                                    string companyName = "";
                                    string productName = "";
                                    string assemblyGuid = "";
                                    string clientVersion = "";
                                    string machineGuid = "";
                                    string userName = "";
                                    string machineName = "";
                                    string[] macAddrs = null;
                                    string DiskSerial = "";
                                    string CpuId = "";
                                    string UniqueId = "";
                                    string MonitorID = "";
                                    string VideoID = "";
                                    string PrimaryHash = "";
                                    string MotherboardSerial = "";
                                    bool is64BitOS = true;
                                    foreach (var line in messages)
                                    {
                                        var fields = line.Split('|');
                                        if (fields.Length > 1)
                                        {
                                            switch (fields[0])
                                            {
                                                case "requestedName":
                                                    requestedName = fields[1];
                                                    break;
                                                case "accountName":
                                                    accountName = fields[1];
                                                    break;
                                                case "accPassword":
                                                    accountPassword = fields[1];
                                                    break;
                                                case "CompanyName":
                                                    companyName = fields[1];
                                                    break;
                                                case "ProductName":
                                                    productName = fields[1];
                                                    break;
                                                case "userName":
                                                    userName = fields[1];
                                                    break;
                                                case "machineName":
                                                    machineName = fields[1];
                                                    break;
                                                case "AssemblyGuid":
                                                    assemblyGuid = fields[1];
                                                    break;
                                                case "ProductVersion":
                                                    clientVersion = fields[1];
                                                    break;
                                                case "wantsSignIn":
                                                    wantsSignIn = fields[1] == "1";
                                                    break;
                                                case "is64BitOS":
                                                    is64BitOS = fields[1] == "1";
                                                    break;
                                                case "UID0":
                                                    machineGuid = fields[1];
                                                    break;
                                                case "UID1":
                                                    macAddrs = new string[fields.Length - 1];
                                                    Array.Copy(fields, 1, macAddrs, 0, macAddrs.Length);
                                                    break;
                                                case "UID2":
                                                    DiskSerial = fields[1];
                                                    break;
                                                case "UID3":
                                                    CpuId = fields[1];
                                                    break;
                                                case "UID4":
                                                    UniqueId = fields[1];
                                                    break;
                                                case "UID5":
                                                    MonitorID = fields[1];
                                                    break;
                                                case "UID6":
                                                    VideoID = fields[1];
                                                    break;
                                                case "UID7":
                                                    PrimaryHash = fields[1];
                                                    break;
                                                case "UID8":
                                                    MotherboardSerial = fields[1];
                                                    break;
                                            }
                                        }
                                    }

                                    // Identity fields are copied into the entry before the ban
                                    // check, so a peer rejected below still has them set.
                                    playerDatas[conn.RemoteUniqueIdentifier].MachineGuid = machineGuid;
                                    playerDatas[conn.RemoteUniqueIdentifier].UserName = userName;
                                    playerDatas[conn.RemoteUniqueIdentifier].MachineName = machineName;
                                    playerDatas[conn.RemoteUniqueIdentifier].MachineGuid = machineGuid;
                                    playerDatas[conn.RemoteUniqueIdentifier].MacAddrs = macAddrs;
                                    playerDatas[conn.RemoteUniqueIdentifier].DiskSerial = DiskSerial;
                                    playerDatas[conn.RemoteUniqueIdentifier].CpuId = CpuId;
                                    playerDatas[conn.RemoteUniqueIdentifier].UniqueId = UniqueId;
                                    playerDatas[conn.RemoteUniqueIdentifier].MonitorID = MonitorID;
                                    playerDatas[conn.RemoteUniqueIdentifier].VideoID = VideoID;
                                    playerDatas[conn.RemoteUniqueIdentifier].PrimaryHash = PrimaryHash;
                                    playerDatas[conn.RemoteUniqueIdentifier].MotherboardSerial = MotherboardSerial;
                                    bool isBanned = false;
                                    // A ban matches on the stored player name or on any hardware
                                    // field equal case-insensitively and non-blank. A permanent or
                                    // still-running ban sends the details and disconnects. An
                                    // expired one is removed and logon goes on. Example: bannedAt
                                    // 1000, duration 600: at 1500, 100 seconds remain and the ban
                                    // holds; at 1700 the result is -100 and the ban is dropped.
                                    foreach (var banned in bans.bannedPlayerList)
                                    {
                                        Console.WriteLine("Counting bans...");
                                        if (banned.playerName.ToLower() == accountName.ToLower()
                                            || (banned.machineGuid.ToLower() == machineGuid.ToLower() && !string.IsNullOrWhiteSpace(machineGuid)) 
                                            || (banned.playerName.ToLower() == accountName.ToLower() && !string.IsNullOrWhiteSpace(accountName)) 
                                            || (banned.DiskSerial.ToLower() == DiskSerial.ToLower() && !string.IsNullOrWhiteSpace(DiskSerial)) 
                                            || (banned.CpuId.ToLower() == CpuId.ToLower() && !string.IsNullOrWhiteSpace(CpuId)) 
                                            || (banned.UniqueId.ToLower() == UniqueId.ToLower() && !string.IsNullOrWhiteSpace(UniqueId)) 
                                            || (banned.MonitorID.ToLower() == MonitorID.ToLower() && !string.IsNullOrWhiteSpace(MonitorID)) 
                                            || (banned.VideoID.ToLower() == VideoID.ToLower() && !string.IsNullOrWhiteSpace(VideoID)) 
                                            || (banned.PrimaryHash.ToLower() == PrimaryHash.ToLower() && !string.IsNullOrWhiteSpace(PrimaryHash))
                                            || (banned.MotherboardSerial.ToLower() == MotherboardSerial.ToLower() && !string.IsNullOrWhiteSpace(MotherboardSerial)))
                                        {
                                            Console.WriteLine("Found banned player.");
                                            if (!(banned.willExpire))
                                            {
                                                Console.WriteLine("Ban is permanent.");
                                            }
                                            else if (banned.willExpire && (banned.bannedAt + banned.banDuration - Utils.GetTimeInSecsSinceEpoch()) > 0)
                                            {
                                                Console.WriteLine("Ban did not expire yet.");
                                            }
                                            else if (banned.willExpire)
                                            {
                                                SendPacket(conn, NetMessage.ConsoleLog, "`2Welcome back`o: You are unbanned. Now be good!");
                                                // Unbanned!
                                                Console.WriteLine("Unbanned player who tries to join.");
                                                // Removing and then breaking leaves the foreach
                                                // before it would enumerate the changed list. Only
                                                // the first expired match is cleared per logon.
                                                bans.bannedPlayerList.Remove(banned);
                                                break;
                                            }
                                            Console.WriteLine("Banned player tries to join.");
                                            SendPacket(conn, NetMessage.ConsoleLog, "`4Unable to log on: `oYou are currently banned.");
                                            if (banned.willExpire)
                                            {
                                                long timeBan = banned.bannedAt + banned.banDuration - Utils.GetTimeInSecsSinceEpoch();
                                                SendPacket(conn, NetMessage.ConsoleLog, "`oThe ban is issued by `w" + banned.bannedBy + "`o for `w" + banned.banReason + "`o and lasts `w" + Utils.LongToFormatTime(timeBan) + "`o.");
                                            }
                                            else
                                            {
                                                SendPacket(conn, NetMessage.ConsoleLog, "`oThe ban is issued by `w" + banned.bannedBy + "`o for `w" + banned.banReason + "`o and will `4never`o expire. Now stay out of the game!");
                                            }
                                            conn.Disconnect("Disconnected");
                                            isBanned = true;
                                            break;
                                        }
                                    }
                                    // A banned peer stops here, before the version checks and
                                    // before any player data is sent.
                                    if (isBanned)
                                    {
                                        break;
                                    }
                                    // The client's PrimaryHash must equal
                                    // HardwareInfo.GetPrimaryHash of its machine GUID and name. A
                                    // mismatch bans permanently under "AntiCheat", and BanPlayer
                                    // disconnects the peer.
                                    if (HardwareInfo.GetPrimaryHash(machineGuid, machineName).ToString() != PrimaryHash)
                                    {
                                        BanPlayer(conn, -1, "AntiCheat", "Cheating");
                                    }
                                    // The client must report one of two fixed assembly GUIDs, a
                                    // fixed company name, one of two fixed product names and a
                                    // version starting with one of two fixed prefixes. The first
                                    // mismatch sends the wrong-version notice and disconnects.
                                    if (assemblyGuid != "80bb5cca-bcce-45f6-8f58-e34be224818a" && assemblyGuid != "81f8d967-26c4-45b6-9c25-fc659bf705c9")
                                    {
                                        SendPacket(conn, NetMessage.ConsoleLog, "You are using the wrong version of Growalone. Please download a new one from http://game.example/!");
                                        conn.Disconnect("Disconnected");
                                    }
                                    else if (companyName != "dralaZa")
                                    {
                                        SendPacket(conn, NetMessage.ConsoleLog, "You are using the wrong version of Growalone. Please download a new one from http://game.example/!");
                                        conn.Disconnect("Disconnected");
                                    }
                                    else if (productName != "Growalone" && productName != "GrowaloneAndroid")
                                    {
                                        SendPacket(conn, NetMessage.ConsoleLog, "You are using the wrong version of Growalone. Please download a new one from http://game.example/!");
                                        conn.Disconnect("Disconnected");
                                    }
                                    else if (!clientVersion.StartsWith("1.3.1") && !clientVersion.StartsWith("0.2.0"))
                                    {
                                        SendPacket(conn, NetMessage.ConsoleLog, "You are using the wrong version of Growalone. Please download a new one from http://game.example/!");
                                        conn.Disconnect("Disconnected");
                                    }
                                    else
                                    {
                                        // Guests keep the netID from connect and get "Guest_" plus
                                        // the requested name, 8 backpack slots, zero gems and
                                        // stars, and a new Inventory(true). isIn stays false, so
                                        // the disconnect handler won't save them. Player data,
                                        // inventory, world list and logon dialog are then sent in
                                        // that order.
                                        if (!wantsSignIn)
                                        {
                                            playerDatas[conn.RemoteUniqueIdentifier].MachineGuid = machineGuid;
                                            playerDatas[conn.RemoteUniqueIdentifier].UserName = userName;
                                            playerDatas[conn.RemoteUniqueIdentifier].MachineName = machineName;
                                            playerDatas[conn.RemoteUniqueIdentifier].MachineGuid = machineGuid;
                                            playerDatas[conn.RemoteUniqueIdentifier].MacAddrs = macAddrs;
                                            playerDatas[conn.RemoteUniqueIdentifier].DiskSerial = DiskSerial;
                                            playerDatas[conn.RemoteUniqueIdentifier].CpuId = CpuId;
                                            playerDatas[conn.RemoteUniqueIdentifier].UniqueId = UniqueId;
                                            playerDatas[conn.RemoteUniqueIdentifier].MonitorID = MonitorID;
                                            playerDatas[conn.RemoteUniqueIdentifier].VideoID = VideoID;
                                            playerDatas[conn.RemoteUniqueIdentifier].PrimaryHash = PrimaryHash;
                                            playerDatas[conn.RemoteUniqueIdentifier].MotherboardSerial = MotherboardSerial;
                                            playerDatas[conn.RemoteUniqueIdentifier].name = "Guest_" + requestedName;
                                            playerDatas[conn.RemoteUniqueIdentifier].isGuest = true;
                                            // Only the second accepted product name marks Android,
                                            // which picks the step-by-step sign-up dialogs.
                                            playerDatas[conn.RemoteUniqueIdentifier].isUsingAndroid = productName == "GrowaloneAndroid";
                                            playerDatas[conn.RemoteUniqueIdentifier].displayName = "Guest_" + requestedName;
                                            playerDatas[conn.RemoteUniqueIdentifier].BackPackSlotsUpgraded = 8;
                                            playerDatas[conn.RemoteUniqueIdentifier].Gems = 0;
                                            playerDatas[conn.RemoteUniqueIdentifier].Stars = 0;
                                            playerDatas[conn.RemoteUniqueIdentifier].inventory = new Inventory(true);
                                            SendPlayerData(msg.SenderConnection, playerDatas[conn.RemoteUniqueIdentifier]);
                                            SendInventory(msg.SenderConnection, playerDatas[conn.RemoteUniqueIdentifier].inventory);
                                            SendWorldSelect(conn);
                                            SendLogonDialog(conn);
                                        }
                                        else
                                        {
                                            // The connect-time entry is replaced by a fresh
                                            // PlayerData. LoginPlayer either swaps in the loaded
                                            // file or returns that fresh object. A new netID is
                                            // taken from the counter and the identity fields are
                                            // copied onto the result, even when login failed and
                                            // the peer is about to be disconnected.
                                            playerDatas[conn.RemoteUniqueIdentifier] = new PlayerData();
                                            PlayerData pD = playerDatas[conn.RemoteUniqueIdentifier];
                                            int loginResult = LoginPlayer(accountName, accountPassword, pD, out pD);
                                            pD.netID = peerIDCounter;
                                            peerIDCounter++;
                                            playerDatas[conn.RemoteUniqueIdentifier] = pD;
                                            playerDatas[conn.RemoteUniqueIdentifier].MachineGuid = machineGuid;
                                            playerDatas[conn.RemoteUniqueIdentifier].UserName = userName;
                                            playerDatas[conn.RemoteUniqueIdentifier].MachineName = machineName;
                                            playerDatas[conn.RemoteUniqueIdentifier].MachineGuid = machineGuid;
                                            playerDatas[conn.RemoteUniqueIdentifier].MacAddrs = macAddrs;
                                            playerDatas[conn.RemoteUniqueIdentifier].DiskSerial = DiskSerial;
                                            playerDatas[conn.RemoteUniqueIdentifier].CpuId = CpuId;
                                            playerDatas[conn.RemoteUniqueIdentifier].UniqueId = UniqueId;
                                            playerDatas[conn.RemoteUniqueIdentifier].MonitorID = MonitorID;
                                            playerDatas[conn.RemoteUniqueIdentifier].VideoID = VideoID;
                                            playerDatas[conn.RemoteUniqueIdentifier].PrimaryHash = PrimaryHash;
                                            playerDatas[conn.RemoteUniqueIdentifier].MotherboardSerial = MotherboardSerial;
                                            playerDatas[conn.RemoteUniqueIdentifier].netID = pD.netID;
                                            playerDatas[conn.RemoteUniqueIdentifier].displayName = playerDatas[conn.RemoteUniqueIdentifier].name;
                                            playerDatas[conn.RemoteUniqueIdentifier].isGuest = false;
                                            // The rank prefix is added in front of the stored
                                            // name. Example: rank 25 and name "bob" give "`6@bob",
                                            // rank 12 gives "`#@bob".
                                            if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 20)
                                            {
                                                playerDatas[conn.RemoteUniqueIdentifier].displayName = "`6@" + playerDatas[conn.RemoteUniqueIdentifier].displayName;
                                            }
                                            else if (playerDatas[conn.RemoteUniqueIdentifier].rankLevel >= 10)
                                            {
                                                playerDatas[conn.RemoteUniqueIdentifier].displayName = "`#@" + playerDatas[conn.RemoteUniqueIdentifier].displayName;
                                            }
                                            switch (loginResult)
                                            {
                                                case 1:
                                                    // isIn lets the disconnect handler save this player.
                                                    // Any other connection logged in with the same
                                                    // userID gets a notice and is disconnected, and the
                                                    // new session is told so.
                                                    playerDatas[conn.RemoteUniqueIdentifier].isIn = true;
                                                    bool kickedOther = false;
                                                    foreach (var p in server.Connections)
                                                    {
                                                        PlayerData pdP;
                                                        if (playerDatas.TryGetValue(p.RemoteUniqueIdentifier, out pdP))
                                                        {
                                                            if (pdP.userID == playerDatas[conn.RemoteUniqueIdentifier].userID && p.RemoteUniqueIdentifier != conn.RemoteUniqueIdentifier)
                                                            {
                                                                SendConsoleMessage(p, "Someone else is logging on this account. There is no need to worry if this is you logging in from another device.");
                                                                p.Disconnect("Bye");
                                                                kickedOther = true;
                                                            }
                                                        }
                                                    }
                                                    if (kickedOther == true)
                                                    {
                                                        SendConsoleMessage(conn, "`4ALREADY ON?! `oKicking off the other device so you can log on. (If this is you then there is no need to worry.)");
                                                    }
                                                    SendPlayerData(msg.SenderConnection, playerDatas[conn.RemoteUniqueIdentifier]);
                                                    SendInventory(msg.SenderConnection, playerDatas[conn.RemoteUniqueIdentifier].inventory);
                                                    SendWorldSelect(conn);
                                                    SendLogonDialog(conn);
                                                    break;
                                                // -2 covers both an unregistered name and a name
                                                // with characters other than letters and digits. The
                                                // default branch covers -3, a load or hash failure.
                                                case -2:
                                                    SendPacket(conn, NetMessage.ConsoleLog, "`4Unable to log on: `oThat account is not registered!");
                                                    conn.Disconnect("Disconnect");
                                                    break;
                                                case -1:
                                                    SendPacket(conn, NetMessage.ConsoleLog, "`4Unable to log on: `oWrong username or password!");
                                                    conn.Disconnect("Disconnect");
                                                    break;
                                                default:
                                                    SendPacket(conn, NetMessage.ConsoleLog, "`4Unable to log on: `oAn unknown error has occurred while trying to log in. Please try registering again.");
                                                    conn.Disconnect("Disconnect");
                                                    break;
                                            }
                                        }
                                    }
                                }
                                else if (packetId == NetMessage.GamePacket)
                                {
                                    var length = msg.ReadInt32();
                                    if (length < 0 || length > msg.LengthBytes - 8) break;
                                    var data = msg.ReadBytes(length);
                                    // The body is parsed by GameUpdatePacket.FromBytes, and the
                                    // switch uses its packetType. Types not listed are ignored.
                                    GameUpdatePacket packet = GameUpdatePacket.FromBytes(data);
                                    Console.WriteLine($"Got game packet type {packet.packetType}");

                                    switch (packet.packetType)
                                    {
                                        case GameUpdatePacketType.MovePlayer:
                                            // Movement is taken only from players in a resolvable
                                            // world. The stored position and facing (from the
                                            // FacingLeft bit of nFlags) are updated before
                                            // relaying.
                                            if (GetPlayersWorld(msg.SenderConnection) == null) break;
                                            playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].lastMoveAt = Utils.GetTimeInMsSinceEpoch();
                                            playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].x = packet.X;
                                            playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].y = packet.Y;
                                            playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].facesRight = (packet.nFlags & (int)PlayerMoving.FacingLeft) == 0;
                                            // playerID is overwritten with the sender's netID, so
                                            // the relayed move always names the sender whatever
                                            // the client put there.
                                            packet.playerID = playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].netID;

                                            // Invisible mods
                                            if (playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].isInvisible) { packet.X = -1000; packet.Y = -1000; }

                                            // The move goes to everyone in the same world except
                                            // the sender. For invisible players only the relayed
                                            // copy carries -1000, and the stored x and y keep the
                                            // real tile.
                                            foreach (var p in server.Connections)
                                            {
                                                if (p.Status == NetConnectionStatus.Connected && playerDatas.ContainsKey(p.RemoteUniqueIdentifier) && playerDatas[p.RemoteUniqueIdentifier].currentWorld == playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].currentWorld && p.RemoteUniqueIdentifier != msg.SenderConnection.RemoteUniqueIdentifier)
                                                {
                                                    SendPacketRaw(p, packetId, packet.GetBytes());
                                                }
                                            }
                                            break;
                                        case GameUpdatePacketType.ActivateItem:
                                            {
                                                World world = GetPlayersWorld(conn);
                                                PlayerData pD;
                                                if (!playerDatas.TryGetValue(conn.RemoteUniqueIdentifier, out pD)) break;
                                                if (world == null) break;
                                                // The packet's playerID is passed as the first
                                                // argument to CollectItem along with the collector's
                                                // netID and position. A non-null result is added to
                                                // the server-side inventory only, with no AddItem
                                                // packet here.
                                                WorldItem item = world.CollectItem(packet.playerID, pD.netID, pD.x, pD.y);
                                                if (item != null)
                                                {
                                                    pD.inventory.AddItem(item.ID, item.amount);
                                                }
                                            }
                                            break;
                                        case GameUpdatePacketType.UseDoor:
                                            {
                                                World world = GetPlayersWorld(conn);
                                                if (world == null) break;
                                                // Coordinates come from the client, so they are
                                                // range-checked before indexing Map.
                                                if (packet.punchedTileX < 0 || packet.punchedTileY < 0 || packet.punchedTileX >= world.Width || packet.punchedTileY >= world.Height) break;
                                                if (ItemData.GetProperty(world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "TpDoor"))
                                                {
                                                    // A door with a password stores this packet for the
                                                    // enter_tpdoor_password reply and asks for the
                                                    // password. Without one the door is used at once.
                                                    if (!string.IsNullOrWhiteSpace(world.Map[packet.punchedTileX, packet.punchedTileY, 0].StringData[4]))
                                                    {
                                                        playerDatas[conn.RemoteUniqueIdentifier].packetForUseDoorLater = packet;
                                                        SendInputDialog(conn, "enter_tpdoor_password", "This door is locked with a password, please enter it.", "Door Locked!", world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "`oPress `2ENTER`o to try this password, or `2ESC`o to not do that.");
                                                    }
                                                    else
                                                    {
                                                        OnUseDoor(conn, world, packet);
                                                    }
                                                }
                                                // Using a main door leaves the world.
                                                if (ItemData.GetProperty(world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "MainDoor"))
                                                {
                                                    OnExitWorld(conn, playerDatas[conn.RemoteUniqueIdentifier].currentWorld);
                                                }
                                            }
                                            break;
                                        case GameUpdatePacketType.UseSwitch:
                                            {
                                                World world = GetPlayersWorld(conn);
                                                if (world == null) break;
                                                if (packet.punchedTileX < 0 || packet.punchedTileY < 0 || packet.punchedTileX >= world.Width || packet.punchedTileY >= world.Height) break;
                                                // Each switch property toggles its own world flag.
                                                // Pressure switches only store a press time, which
                                                // the pressure state below is built from.
                                                // SetSwitchState then re-applies all four states.
                                                if (ItemData.GetProperty(world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "SwitcherinoBlock"))
                                                {
                                                    world.onOffSwitchState = !world.onOffSwitchState;
                                                }
                                                if (ItemData.GetProperty(world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "SwitcherinoBlockTF"))
                                                {
                                                    world.trueFalseSwitchState = !world.trueFalseSwitchState;
                                                }
                                                if (ItemData.GetProperty(world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "SwitcherinoBlockNJ"))
                                                {
                                                    world.ninjaSwitchState = !world.ninjaSwitchState;
                                                }
                                                if (ItemData.GetProperty(world.Map[packet.punchedTileX, packet.punchedTileY, 0].ID, "PressureSwitch"))
                                                {
                                                    world.pSwitchLastPressed = Utils.GetTimeInMsSinceEpoch() - 10;
                                                }
                                                world.SetSwitchState(world.onOffSwitchState, world.trueFalseSwitchState, world.ninjaSwitchState, world.pSwitchState);
                                            }
                                            break;
                                        case GameUpdatePacketType.PlaceTile:
                                        case GameUpdatePacketType.UseItem:
                                        case GameUpdatePacketType.PlaceBackground:
                                        case GameUpdatePacketType.BreakBackground:
                                        case GameUpdatePacketType.BreakTile:
                                        case GameUpdatePacketType.PlantTree:
                                        case GameUpdatePacketType.UseLock:
                                        case GameUpdatePacketType.UseWrench:
                                        case GameUpdatePacketType.HarvestTree:
                                            // Every tile action goes to OnTileUpdate with the
                                            // client's coordinates, item id and the sender's
                                            // netID.
                                            OnTileUpdate(packet.punchedTileX, packet.punchedTileY, packet.blockPlaced, packet.packetType, msg.SenderConnection, playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].netID);
                                            break;
                                    }
                                }
                                else if (packetId == NetMessage.ServerHello)
                                {
                                    var length = msg.ReadInt32();
                                    if (length < 0 || length > msg.LengthBytes - 8) break;
                                    var data = msg.ReadBytes(length);
                                    var helloString = Encoding.ASCII.GetString(data);
                                    Console.WriteLine("Got hello packet from " + msg.SenderEndPoint.Address + ": " + helloString);
                                    // Plain handshake: "Hello" gets "Hi!", any other text gets
                                    // "Welcome!".
                                    if (helloString == "Hello")
                                    {
                                        SendPacket(conn, NetMessage.ServerHello, "Hi!");
                                    }
                                    else
                                    {
                                        SendPacket(conn, NetMessage.ServerHello, "Welcome!");
                                    }
                                }
                                // Ends Data handling. Breaks inside the handlers above also land
                                // here, so every message reaches Recycle below.
                                break;

                            case NetIncomingMessageType.WarningMessage:
                            case NetIncomingMessageType.ErrorMessage:
                            case NetIncomingMessageType.VerboseDebugMessage:
                            case NetIncomingMessageType.DebugMessage:
                                // Lidgren's warning, error and debug messages carry one string,
                                // which is printed.
                                Console.WriteLine($"Got debug message: {msg.ReadString()}");
                                break;

                            case NetIncomingMessageType.StatusChanged:
                                // For StatusChanged messages the first byte is the new
                                // NetConnectionStatus.
                                var status = (NetConnectionStatus)msg.ReadByte();

                                if (status == NetConnectionStatus.Connected)
                                {
                                    Console.WriteLine($"A new client connected from {msg.SenderEndPoint.Address}.");
                                    long key = msg.SenderConnection.RemoteUniqueIdentifier;

                                    // Sent right after connect, before any logon data has been
                                    // read.
                                    SendPacket(msg.SenderConnection, NetMessage.ServerHello, "AcceptedLogon1234812");

                                    // A connection gets an entry with a netID right away, so the
                                    // logon handler and the text handlers can index playerDatas
                                    // before sign-in.
                                    playerDatas[key] = new PlayerData() { netID = peerIDCounter };
                                    peerIDCounter++;
                                }
                                else if (status == NetConnectionStatus.Disconnected)
                                {
                                    Console.WriteLine($"Player at IP {msg.SenderEndPoint.Address} just left the game...");

                                    if (playerDatas.ContainsKey(msg.SenderConnection.RemoteUniqueIdentifier))
                                    {
                                        // A player still in a world leaves it first, so others get
                                        // RemovePlayer and currentPeople is decremented. Only
                                        // entries marked isIn by a successful sign-in are saved.
                                        // The entry is then removed.
                                        if (playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].currentWorld != "EXIT")
                                        {
                                            OnExitWorld(msg.SenderConnection, playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].currentWorld);
                                        }
                                        if (playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].isIn)
                                        {
                                            Console.WriteLine("Saving their player data...");
                                            playerDatas[msg.SenderConnection.RemoteUniqueIdentifier].SaveFile();
                                        }
                                        playerDatas[msg.SenderConnection.RemoteUniqueIdentifier] = null;
                                        playerDatas.Remove(msg.SenderConnection.RemoteUniqueIdentifier);
                                    }
                                }
                                break;
                        }
                        // Hands the message back to Lidgren's pool. Every switch branch reaches
                        // this line.
                        server.Recycle(msg);
                    }
                }
            }
            catch (Exception e)
            {
                // The file name is built from the current month, day, year, hour, minute, second
                // and millisecond, so each crash report gets a file of its own.
                string crashReportFileName = "ServerCrashReport_{0}.{1}.{2}_at_{3}.{4}.{5},{6}.txt";
                crashReportFileName = string.Format(crashReportFileName, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Year, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);
                Console.WriteLine("Uh oh! Looks like the server crashed, because dralaZa wrote bad code! Send this message and the log file\n('"+ crashReportFileName + "') to the Discord server at https://chat.example/invite to report this bug!");
                string crashReport = "Uh oh! Looks like the server crashed, because dralaZa wrote bad code! See the exception message below:\n"+e.ToString();
                File.WriteAllText(crashReportFileName, crashReport);
                // Saves worlds and every remaining player entry, guests included, and then Run
                // returns. The console and save threads are not stopped here.
                worldDatabase.Save();
                foreach (KeyValuePair<long, PlayerData> player in playerDatas)
                {
                    player.Value.SaveFile();
                }
            }
        }
    }
}
