/*
 * Runs each of the server's jobs end to end: every test starts its own ServerProcess, opens Client
 * connections that send hello frames, chat lines, dialog returns and GameUpdatePackets, and
 * asserts on the replies by message type and text. Console input goes in through Type and is
 * checked through WaitFor on the process output, while files under server.Dir show what was
 * written to disk. Several tests send requests that must be refused, then one that must succeed,
 * expect the reply to that last one and then assert with HasPacket or Has that no reply of the
 * refused kind came. Persistence hands its directory to a second process to check what survives a
 * restart.
 */
using GrowaloneServerV1;
using Xunit;
using T = GrowaloneServerV1.GameUpdatePacketType;
using M = GrowaloneServerV1.NetMessage;

namespace GrowaloneServerV1.Tests;

/// <summary>One test for each of the server's jobs, each through a real server process.</summary>
public class JobTests
{
    [Fact]
    public void Start()
    {
        using var server = new ServerProcess();
        // The startup log must show the version line and the fallback message for a missing
        // SuitData file.
        server.WaitFor("Version 1.10 beta build 3");
        server.WaitFor("Could not find valid SuitData file, reverting to the defaults!");
        using (var c = server.Connect())
            c.ExpectText(M.ServerHello, "AcceptedLogon1234812");
        Assert.True(Directory.Exists(Path.Combine(server.Dir, "players")));
        server.Type("help");
        server.WaitFor("Available commands:");
        // Typing exit on the console must end the process within the limit given to WaitForExit,
        // and afterwards the four listed worlds must exist as .lvl files.
        server.Type("exit");
        Assert.True(server.WaitForExit(20));
        foreach (var w in new[] { "TEST", "MAIN", "NEW", "START" })
            Assert.True(File.Exists(Path.Combine(server.Dir, "worlds", $"world_{w}.lvl")));
    }

    [Fact]
    public void HelloAndDiscovery()
    {
        using var server = new ServerProcess();
        using var c = server.Connect();
        c.ExpectText(M.ServerHello, "AcceptedLogon1234812");
        // Replies depend on the greeting: Hello gives Hi! and Hey there gives Welcome!.
        c.Send(M.ServerHello, "Hello");
        Assert.Equal("Hi!", c.ExpectText(M.ServerHello, "Hi!"));
        c.Send(M.ServerHello, "Hey there");
        Assert.Equal("Welcome!", c.ExpectText(M.ServerHello, "Welcome!"));
        // A GameMessage frame whose next four bytes hold -1, with nothing after them, must not
        // break the connection: the next Hello is still answered.
        c.SendFrame(BitConverter.GetBytes((int)M.GameMessage).Concat(BitConverter.GetBytes(-1)).ToArray());
        c.Send(M.ServerHello, "Hello");
        c.ExpectText(M.ServerHello, "Hi!");
        // The transport treats a first byte of 1 as a discovery request; this client expects an
        // empty payload and then a closed socket, which is what SendDiscoveryResponse produces for
        // a null or empty message.
        using var d = new Client(1);
        Assert.Empty(d.Expect(m => true, "discovery response").Data);
        Assert.True(d.WaitClosed());
    }

    [Fact]
    public void GuestLogon()
    {
        using var server = new ServerProcess();
        using var c = server.Connect();
        c.Logon("bob");
        var inv = c.Expect(m => m.Type == M.InventoryLoad, "InventoryLoad").Data;
        // A guest's InventoryLoad starts with a 32-bit 10; AccountLogon sees 11 there after /item
        // 88 has been given.
        Assert.Equal(10, BitConverter.ToInt32(inv, 0));
        c.Expect(m => m.Type == M.PlayerDataLoad, "PlayerDataLoad");
        c.ExpectText(M.WorldSelectLoad, "add_floater|START");
        c.ExpectText(M.ConsoleLog, "Where would you like to go?");
        c.ExpectText(M.GameMessage, "iname|logon_dialog");

        using var old = server.Connect();
        // Version 1.2.0 is turned away with a console line and a closed socket.
        old.Logon("old", version: "1.2.0");
        old.ExpectText(M.ConsoleLog, "wrong version");
        Assert.True(old.WaitClosed());

        using var cheat = server.Connect();
        // A logon carrying the hash 12345 is banned at once and disconnected.
        cheat.Logon("cheat", hash: "12345");
        cheat.ExpectText(M.ConsoleLog, "You are now `4BANNED");
        Assert.True(cheat.WaitClosed());
    }

    [Fact]
    public void EnterAndLeaveWorlds()
    {
        using var server = new ServerProcess();
        using var a = server.Connect().LogonOk("ann");
        using var b = server.Connect().LogonOk("ben");
        // Enter returns the coordinates of the world's door; in START its height is 25, and
        // Building and FarmingAndSplicing use heights 24 to 26 around the door column.
        var door = a.Enter("START");
        var world = a.Expect(m => m.Type == M.WorldLoad, "WorldLoad").Data;
        Assert.Equal(100, world[0]);
        Assert.Equal(25, door.y);
        b.Enter("START");
        a.ExpectText(M.ConsoleLog, "`wGuest_ben`# entered the world");
        // The newcomer's spawn must be at the door tile reported to the first player.
        a.ExpectPacket(T.SpawnPlayer, p => p.X == door.x && p.Y == door.y && p.punchedTileX == 0);

        // Join names are checked: a dash is refused and EXIT is reserved.
        b.Say("action|join_request\nname|BAD-NAME");
        b.ExpectText(M.ConsoleLog, "Only letters and numbers");
        b.Say("action|join_request\nname|EXIT");
        b.ExpectText(M.ConsoleLog, "Exit from what?");
        b.Say("action|quit_to_exit");
        b.ExpectText(M.ConsoleLog, "Where would you like to go?");
        // Quitting to the exit makes the others in the world see a RemovePlayer and a left
        // message.
        a.ExpectPacket(T.RemovePlayer);
        a.ExpectText(M.ConsoleLog, "`wGuest_ben`# left the world");

        // RECIPES is served with recipe text inside its WorldLoad. An unknown name such as
        // SOMENEWNAME creates a world whose door leads back to world selection, which then lists
        // that world.
        b.Enter("RECIPES");
        b.Expect(m => m.Type == M.WorldLoad && m.Text.Contains("Dirt + Rock = Brick"), "the recipe world");
        b.Say("action|quit_to_exit");
        var newDoor = b.Enter("SOMENEWNAME");
        b.Send(T.UseDoor, newDoor.x, newDoor.y);
        b.ExpectText(M.WorldSelectLoad, "add_floater|SOMENEWNAME");

        // Disposing a connection while it is inside a world removes that player for the others,
        // just as a quit does.
        using (var g = server.Connect().LogonOk("gus"))
            g.Enter("START");
        a.ExpectPacket(T.RemovePlayer);
        a.ExpectText(M.ConsoleLog, "`wGuest_gus`# left the world");
    }

    /// <summary>
    /// Reads a 16-bit length and then that many ASCII bytes, as AddString writes them. Example:
    /// bytes 05 00 followed by five letters at pos 1 give len 5 and move pos to 8, and the letters
    /// are read from 3 to 7.
    /// </summary>
    static string Str(byte[] b, ref int pos)
    {
        int len = BitConverter.ToInt16(b, pos);
        pos += 2 + len;
        return System.Text.Encoding.ASCII.GetString(b, pos - len, len);
    }

    [Fact]
    public void AccountRegistration()
    {
        using var server = new ServerProcess();
        using (var c = server.Connect().LogonOk("reg"))
        {
            // On a non-Android product get_account opens the account_create dialog, which Register
            // submits.
            c.Say("action|get_account");
            c.ExpectText(M.GameMessage, "end_dialog|account_create");
            c.Register("Alice", "pw.123");
            // SetHasGrowTogetherAccount holds a flag byte 1 and then the name and password in
            // Str's layout, so reading starts at offset 1.
            var acc = c.Expect(m => m.Type == M.SetHasGrowTogetherAccount, "SetHasGrowTogetherAccount").Data;
            int pos = 1;
            Assert.Equal(1, acc[0]);
            Assert.Equal("Alice", Str(acc, ref pos));
            Assert.Equal("pw.123", Str(acc, ref pos));
            c.ExpectText(M.ConsoleLog, "Created your account successfully! Relogging...");
            Assert.True(c.WaitClosed());
        }
        // The account file name is lowercase although the form used mixed case. total_uids.txt
        // reads 41 after this first registration and 42 after the second one below.
        Assert.True(File.Exists(Path.Combine(server.Dir, "players", "player_alice.plr")));
        Assert.Equal("41", File.ReadAllText(Path.Combine(server.Dir, "content", "total_uids.txt")));
        // The new account can log on with its password right away.
        using (server.Connect().LogonOk("Alice", true, "pw.123")) { }

        using (var c = server.Connect().LogonOk("reg2"))
        {
            // Each refusal is checked in turn: a name that differs only in case counts as taken, a
            // space is invalid in a name or a password, the two passwords must match, a contact of
            // one space counts as blank, and agree must not be 0.
            c.Register("alice", "pw.123");
            c.ExpectText(M.ConsoleLog, "since it is already registered");
            c.Register("bad name", "pw.123");
            c.ExpectText(M.ConsoleLog, "since your name is invalid");
            c.Register("bob", "pw 123");
            c.ExpectText(M.ConsoleLog, "since your password is invalid");
            c.Register("bob", "pw.123", "pw.124");
            c.ExpectText(M.ConsoleLog, "since the two password fields don't match");
            c.Register("bob", "pw.123", contact: " ");
            c.ExpectText(M.ConsoleLog, "since your contact info is blank");
            c.Register("bob", "pw.123", agree: 0);
            c.ExpectText(M.ConsoleLog, "Have you read and accepted the Terms of Service?");
        }

        // The GrowaloneAndroid product gets a five-step dialog instead, with one field per step,
        // and the return from the last step creates the account.
        using (var a = server.Connect().LogonOk("andy", product: "GrowaloneAndroid"))
        {
            a.Say("action|get_account");
            a.ExpectText(M.GameMessage, "iname|get_growid_step_1");
            a.Input("get_growid_step_1", "Andy");
            a.ExpectText(M.GameMessage, "iname|get_growid_step_2");
            a.Input("get_growid_step_2", "secret");
            a.ExpectText(M.GameMessage, "iname|get_growid_step_3");
            a.Input("get_growid_step_3", "secret");
            a.ExpectText(M.GameMessage, "iname|get_growid_step_4");
            a.Input("get_growid_step_4", "andy@example.com");
            a.ExpectText(M.GameMessage, "iname|get_growid_step_5");
            a.Say("action|dialog_return\ndialog_name|get_growid_step_5");
            a.ExpectText(M.ConsoleLog, "Created your account successfully");
        }
        Assert.Equal("42", File.ReadAllText(Path.Combine(server.Dir, "content", "total_uids.txt")));
    }

    [Fact]
    public void AccountLogon()
    {
        using var server = new ServerProcess();
        // CreateAccount sets up the account before connecting. After Rank, /gems and /item work
        // for it, and UseItem on 88 inside a world is answered with SetClothing.
        server.CreateAccount("lou", "pw123");
        using (var a = server.Connect().LogonOk("lou", true, "pw123"))
        {
            server.Rank("lou", 30);
            a.Chat("/gems 77");
            a.Chat("/item 88 1");
            a.Enter("START");
            a.Send(T.UseItem, block: 88);
            a.ExpectPacket(T.SetClothing, p => p.blockPlaced == 88);
        }
        // Waiting for this line after the connection is disposed ensures the data is on disk
        // before the second logon reads it.
        server.WaitFor("Saving their player data...");

        using var b = server.Connect();
        b.Logon("lou", true, "pw123");
        var pd = b.Expect(m => m.Type == M.PlayerDataLoad, "PlayerDataLoad").Data;
        // PlayerDataLoad starts with the worn item as a 16-bit value, 88. The name sits at offset
        // 9 in Str's layout and the gems follow it: for a three-letter name that is 9 + 2 + 3 =
        // 14, the offset Persistence reads directly.
        Assert.Equal(88, BitConverter.ToInt16(pd, 0));
        int pos = 9;
        Assert.Equal("lou", Str(pd, ref pos));
        Assert.Equal(77, BitConverter.ToInt32(pd, pos));
        var inv = b.Expect(m => m.Type == M.InventoryLoad, "InventoryLoad").Data;
        // 11 here, against a guest's 10, after the one extra item given earlier.
        Assert.Equal(11, BitConverter.ToInt32(inv, 0));
        b.Enter("START");
        b.ExpectText(M.GameMessage, "name|`6@lou");

        using var c = server.Connect();
        // A second logon from another machine ends the first session, and the new connection is
        // told the account is already on.
        c.Logon("lou", true, "pw123", machine: "other");
        b.ExpectText(M.ConsoleLog, "Someone else is logging on this account");
        Assert.True(b.WaitClosed());
        c.ExpectText(M.ConsoleLog, "`4ALREADY ON?!");

        using var wrong = server.Connect();
        // A wrong password and an unknown name each get their own console line, and the wrong
        // password also closes the socket.
        wrong.Logon("lou", true, "nope");
        wrong.ExpectText(M.ConsoleLog, "Wrong username or password!");
        Assert.True(wrong.WaitClosed());
        using var unknown = server.Connect();
        unknown.Logon("nobody", true, "pw123");
        unknown.ExpectText(M.ConsoleLog, "That account is not registered!");
    }

    [Fact]
    public void Building()
    {
        using var server = new ServerProcess();
        using var c = server.Connect().LogonOk("bill");
        var (dx, dy) = c.Enter("START");
        // Placing item 2 at (10, 20) is echoed with SetTile and takes one from the inventory,
        // shown as RemoveItem with 1 in playerID2.
        c.Send(T.PlaceTile, 10, 20, 2);
        c.ExpectPacket(T.SetTile, p => p.punchedTileX == 10 && p.punchedTileY == 20 && p.blockPlaced == 2);
        c.ExpectPacket(T.RemoveItem, p => p.blockPlaced == 2 && p.playerID2 == 1);
        c.Send(T.BreakTile, 10, 20);
        c.ExpectPacket(T.BreakTile, p => p.punchedTileX == 10 && p.punchedTileY == 20);
        // Breaking may yield gems or a drop of item 2 or 3, so any of these is accepted.
        c.Expect(m => m.Type == M.GamePacket && (m.Packet.packetType == T.SetGems || m.Packet.packetType == T.DropItem && (m.Packet.blockPlaced == 2 || m.Packet.blockPlaced == 3)), "gems or a dirt drop");

        c.Send(T.PlaceBackground, 10, 20, 6);
        c.ExpectPacket(T.SetTileBG, p => p.blockPlaced == 6);
        c.Send(T.BreakBackground, 10, 20);
        c.ExpectPacket(T.BreakBackground, p => p.punchedTileX == 10);

        // All four requests here must be refused: breaks at the door column at heights 26 and 25,
        // item 66 as a foreground tile and item 2 as a background. Once the accepted placement at
        // x 12 has been expected, none of BreakTile, SetTile or SetTileBG may have arrived.
        c.Send(T.BreakTile, dx, 26);
        c.Send(T.BreakTile, dx, 25);
        c.Send(T.PlaceTile, 11, 20, 66);
        c.Send(T.PlaceBackground, 11, 20, 2);
        c.Send(T.PlaceTile, 12, 20, 4);
        c.ExpectPacket(T.SetTile, p => p.punchedTileX == 12);
        Assert.False(c.HasPacket(T.BreakTile) || c.HasPacket(T.SetTile) || c.HasPacket(T.SetTileBG));

        // Item 126 is placed beside the door at height 24. Breaking it also sets the tile at
        // height 26 to 0 before the BreakTile for 24 arrives.
        server.Rank("Guest_bill", 30);
        c.Chat("/item 126 1");
        c.Send(T.PlaceTile, dx + 1, 24, 126);
        c.ExpectPacket(T.SetTile, p => p.blockPlaced == 126);
        c.Send(T.BreakTile, dx + 1, 24);
        c.ExpectPacket(T.SetTile, p => p.punchedTileY == 26 && p.blockPlaced == 0);
        c.ExpectPacket(T.BreakTile, p => p.punchedTileY == 24);
    }

    [Fact]
    public void Items()
    {
        using var server = new ServerProcess();
        using var c = server.Connect().LogonOk("ida");
        c.Enter("START");
        // Dropping 5 of item 2 is echoed as DropItem and RemoveItem with 5 in playerID2.
        // Collecting uses the drop's playerID, which CollectItem returns in blockPlaced.
        c.Say("action|drop\nitem|2|5");
        var drop = c.ExpectPacket(T.DropItem, p => p.blockPlaced == 2 && p.playerID2 == 5);
        c.ExpectPacket(T.RemoveItem, p => p.blockPlaced == 2 && p.playerID2 == 5);
        c.Send(T.ActivateItem, playerID: drop.playerID);
        c.ExpectPacket(T.CollectItem, p => p.blockPlaced == drop.playerID);

        c.Say("action|info\n|itemID|2");
        c.ExpectText(M.GameMessage, "msg|Plain dirt.\ntitle|About Dirt");

        // Trash reports -1 in playerID2. After it, dropping item 2 draws no DropItem and trashing
        // 66 draws no RemoveItem with -1, while dropping 66 still works.
        c.Say("action|trash\n|itemID|2");
        c.ExpectPacket(T.RemoveItem, p => p.blockPlaced == 2 && p.playerID2 == -1);
        c.Say("action|trash\n|itemID|66");
        c.Say("action|drop\nitem|2|1");
        c.Say("action|drop\nitem|66|1");
        c.ExpectPacket(T.DropItem, p => p.blockPlaced == 66);
        Assert.False(c.HasPacket(T.DropItem));
        Assert.False(c.Has(m => m.Type == M.GamePacket && m.Packet.packetType == T.RemoveItem && m.Packet.playerID2 == -1));
    }

    [Fact]
    public void FarmingAndSplicing()
    {
        using var server = new ServerProcess();
        using var c = server.Connect().LogonOk("fay");
        server.Rank("Guest_fay", 30);
        var (dx, dy) = c.Enter("START");
        c.Chat("/item 3 5");
        c.Chat("/item 5 5");
        // Planting item 3 beside the door shows as PlantTree with 2 and uses up item 3; harvesting
        // at once is refused.
        c.Send(T.PlantTree, dx + 1, 25, 3);
        c.ExpectPacket(T.PlantTree, p => p.punchedTileX == dx + 1 && p.blockPlaced == 2);
        c.ExpectPacket(T.RemoveItem, p => p.blockPlaced == 3);
        c.Send(T.HarvestTree, dx + 1, 25);
        c.ExpectText(M.GameMessage, "Cannot smash ungrown trees.");

        // Planting 5 on the same tile changes it to 18 and uses one of the five 5s given, so
        // dropping 5 of them fails and dropping the 4 that are left works.
        c.Send(T.PlantTree, dx + 1, 25, 5);
        c.ExpectPacket(T.PlantTree, p => p.blockPlaced == 18);
        c.ExpectPacket(T.RemoveItem, p => p.blockPlaced == 5);
        c.Say("action|drop\nitem|5|5");
        c.Say("action|drop\nitem|5|4");
        c.ExpectPacket(T.DropItem, p => p.blockPlaced == 5 && p.playerID2 == 4);
        Assert.False(c.HasPacket(T.DropItem));

        // After 17 seconds the tree can be harvested, and the drop is item 18 in an amount from 1
        // to 12.
        Thread.Sleep(17000);
        c.Send(T.HarvestTree, dx + 1, 25);
        c.ExpectPacket(T.HarvestTree, p => p.punchedTileX == dx + 1);
        c.ExpectPacket(T.DropItem, p => p.blockPlaced == 18 && p.playerID2 >= 1 && p.playerID2 <= 12);
    }

    [Fact]
    public void LocksAndOwnership()
    {
        using var server = new ServerProcess();
        server.CreateAccount("owner", "pw123");
        server.CreateAccount("smith", "pw123");
        server.CreateAccount("gil", "pw123");
        using var o = server.Connect().LogonOk("owner", true, "pw123");
        using var s = server.Connect().LogonOk("smith", true, "pw123");
        using var g = server.Connect().LogonOk("gil", true, "pw123");
        server.Rank("owner", 30);
        server.Rank("smith", 30);
        o.Chat("/item 38 1");
        o.Chat("/item 26 1");
        s.Chat("/item 26 1");
        o.Enter("LOCKW");
        g.Enter("LOCKW");

        // UseLock with item 38 opens place_lock. Confirming applies the lock to the whole world
        // for both players and starts a one-minute cooldown, so a second lock right after it is
        // refused.
        o.Send(T.UseLock, 10, 20, 38);
        o.ExpectText(M.GameMessage, "iname|place_lock");
        o.Say("action|dialog_return\ndialog_name|place_lock");
        o.Expect(m => m.Type == M.WorldLockApply, "WorldLockApply");
        g.Expect(m => m.Type == M.WorldLockApply, "WorldLockApply");
        g.ExpectPacket(T.SetTile, p => p.blockPlaced == 38);
        o.ExpectText(M.ConsoleLog, "placed on a `21 minute`o locking cooldown");

        o.Send(T.UseLock, 12, 20, 26);
        o.ExpectText(M.GameMessage, "iname|place_lock");
        o.Say("action|dialog_return\ndialog_name|place_lock");
        o.ExpectText(M.ConsoleLog, "You are on a 1 minute locking cooldown");

        // While the world is locked, a placement by a non-owner draws no SetTile, and re-entering
        // shows the owner's name. Once the owner breaks the lock, it comes back to the owner as
        // AddItem and the same placement is accepted.
        g.Send(T.PlaceTile, 11, 20, 2);
        g.Say("action|quit_to_exit");
        g.Enter("LOCKW");
        g.ExpectText(M.ConsoleLog, "`2[`wLOCKW`o owned by `wowner`2]");
        Assert.False(g.HasPacket(T.SetTile));

        o.Send(T.BreakTile, 10, 20);
        o.ExpectPacket(T.AddItem, p => p.blockPlaced == 38);
        g.ExpectPacket(T.BreakTile, p => p.punchedTileX == 10);
        g.Send(T.PlaceTile, 11, 20, 2);
        g.ExpectPacket(T.SetTile, p => p.punchedTileX == 11 && p.blockPlaced == 2);

        // Item 26 placed by a second account gives LockApply instead of WorldLockApply. A
        // placement at x 31 is still refused but one at x 33 is accepted, so the locked area
        // reaches x 31 but not x 33.
        s.Enter("LOCKW");
        s.Send(T.UseLock, 30, 20, 26);
        s.Say("action|dialog_return\ndialog_name|place_lock");
        s.Expect(m => m.Type == M.LockApply, "LockApply");
        g.ExpectPacket(T.SetTile, p => p.punchedTileX == 30 && p.blockPlaced == 26);
        g.Send(T.PlaceTile, 31, 20, 2);
        g.Send(T.PlaceTile, 33, 20, 2);
        g.ExpectPacket(T.SetTile, p => p.punchedTileX == 33);
        Assert.False(g.HasPacket(T.SetTile));

        // Even with rank 30, a guest account cannot place a lock.
        using var guest = server.Connect().LogonOk("gus");
        server.Rank("Guest_gus", 30);
        guest.Chat("/item 26 1");
        guest.Enter("LOCKW");
        guest.Send(T.UseLock, 50, 15, 26);
        guest.Say("action|dialog_return\ndialog_name|place_lock");
        guest.ExpectText(M.ConsoleLog, "Can't apply lock, you're a guest.");
        guest.ExpectText(M.ConsoleLog, "`4Unable to place lock.");
    }

    [Fact]
    public void WrenchSignsAndDoors()
    {
        // Builds a 20 by 20 world with five layers per cell, fills layers 0 and 1 with default
        // Blocks, and puts item 24 at (3, 4) with TINY in StringData[2]. It then writes the world
        // where the server loads it by name.
        var dir = ServerProcess.NewWorkDir("growalone");
        var small = new World { Name = "SMALL", Width = 20, Height = 20, Map = new Block[20, 20, 5], Locked = new int[20, 20] };
        for (int x = 0; x < 20; x++)
            for (int y = 0; y < 20; y++)
                (small.Map[x, y, 0], small.Map[x, y, 1]) = (new Block(), new Block());
        small.Map[3, 4, 0] = new Block(24) { StringData = new[] { "", "", "TINY", "", "" } };
        Directory.CreateDirectory(Path.Combine(dir, "worlds"));
        File.WriteAllBytes(Path.Combine(dir, "worlds", "world_SMALL.lvl"), small.SerializeRaw());
        using var server = new ServerProcess(dir);
        using var c = server.Connect().LogonOk("wes");
        using var w = server.Connect().LogonOk("wit");
        server.Rank("Guest_wes", 30);
        c.Chat("/item 46 1");
        c.Chat("/item 22 6");
        c.Chat("/item 24 1");
        c.Enter("OTHERW");
        c.Send(T.PlaceTile, 10, 20, 22);
        c.Send(T.UseWrench, 10, 20, 66);
        c.ExpectText(M.GameMessage, "iname|edit_tpdoor");
        // As these steps trace it, door text has colon-separated fields: the target door, this
        // door's own name, a label, a target world and a password. X:FAR:home names this door FAR
        // for the later jump from DOORS.
        c.Input("edit_tpdoor", "X:FAR:home");
        c.Say("action|quit_to_exit");

        c.Enter("DOORS");
        w.Enter("DOORS");
        c.Send(T.PlaceTile, 11, 20, 46);
        c.Send(T.UseWrench, 11, 20, 66);
        c.ExpectText(M.GameMessage, "iname|edit_sign");
        c.Input("edit_sign", "Hello sign");
        c.Expect(m => m.Type == M.TileDataUpdate && m.Text.Contains("Hello sign"), "the sign text");

        // Item 24 takes a single field, TARGET, and the door at (12, 20) that points at TARGET
        // moves the player to (13, 15).
        c.Send(T.PlaceTile, 13, 15, 24);
        c.Send(T.UseWrench, 13, 15, 66);
        c.ExpectText(M.GameMessage, "iname|edit_destonly");
        c.Input("edit_destonly", "TARGET");
        c.Send(T.PlaceTile, 12, 20, 22);
        c.Send(T.UseWrench, 12, 20, 66);
        c.Input("edit_tpdoor", "TARGET:NEAR:to target");
        c.Send(T.UseDoor, 12, 20);
        c.ExpectPacket(T.SetOwnPos, p => p.X == 13 && p.Y == 15);

        c.Send(T.PlaceTile, 14, 20, 22);
        c.Send(T.UseWrench, 14, 20, 66);
        // With a password set, UseDoor asks for it; a wrong answer is refused and the right one
        // moves the player to the door named NEAR at (12, 20).
        c.Input("edit_tpdoor", "NEAR:LOCKED:back::secret");
        c.Send(T.UseDoor, 14, 20);
        c.ExpectText(M.GameMessage, "iname|enter_tpdoor_password");
        c.Input("enter_tpdoor_password", "guess");
        c.ExpectText(M.ConsoleLog, "The password is incorrect.");
        c.Input("enter_tpdoor_password", "secret");
        c.ExpectPacket(T.SetOwnPos, p => p.X == 12 && p.Y == 20);

        c.Send(T.PlaceTile, 15, 20, 22);
        c.Send(T.UseWrench, 15, 20, 66);
        // A world field sends the player to OTHERW at its FAR door, (10, 20), and the others in
        // DOORS see the player leave.
        c.Input("edit_tpdoor", "FAR:AWAY:away:OTHERW");
        c.Send(T.UseDoor, 15, 20);
        c.ExpectText(M.ConsoleLog, "World `wOTHERW`o entered");
        c.ExpectPacket(T.SetOwnPos, p => p.X == 10 && p.Y == 20);
        w.ExpectText(M.ConsoleLog, "`wGuest_wes`# left the world");

        c.Send(T.PlaceTile, 20, 20, 22);
        c.Send(T.UseWrench, 20, 20, 66);
        // The password prompt is left unanswered while another door takes the player to SMALL's
        // TINY block at (3, 4). The late answer is then sent, and the test ends with Sync.
        c.Input("edit_tpdoor", "X:Y:pw::secret");
        c.Send(T.UseDoor, 20, 20);
        c.ExpectText(M.GameMessage, "iname|enter_tpdoor_password");
        c.Send(T.PlaceTile, 21, 20, 22);
        c.Send(T.UseWrench, 21, 20, 66);
        c.Input("edit_tpdoor", "TINY:T2:t2:SMALL");
        c.Send(T.UseDoor, 21, 20);
        c.ExpectText(M.ConsoleLog, "World `wSMALL`o entered");
        c.ExpectPacket(T.SetOwnPos, p => p.X == 3 && p.Y == 4);
        c.Input("enter_tpdoor_password", "secret");
        c.Sync();
    }

    [Fact]
    public void Switches()
    {
        using var server = new ServerProcess();
        using var c = server.Connect().LogonOk("sam");
        server.Rank("Guest_sam", 30);
        c.Enter("START");
        int i = 10;
        // Four items are placed at x 10 to 13. Each UseSwitch below toggles one bit of the state:
        // switches 10, 11, 12 and 13 give 1, 3, 7 and 15, and a second use at 10 clears bit 0 to
        // give 14.
        foreach (var item in new[] { 34, 36, 40, 42 })
        {
            c.Chat($"/item {item} 1");
            c.Send(T.PlaceTile, i++, 20, item);
        }
        c.ExpectPacket(T.SetTile, p => p.blockPlaced == 42);
        c.Clear();
        foreach (var (x, bits) in new[] { (10, 1), (11, 3), (12, 7), (13, 15), (10, 14) })
        {
            c.Send(T.UseSwitch, x, 20);
            c.ExpectPacket(T.SetOnOffBlockStates, p => p.blockPlaced == bits);
        }
        // With no further UseSwitch the state must then reach 6, which is 14 with the value 8 of x
        // 13 cleared; 20 is passed to ExpectPacket here.
        c.ExpectPacket(T.SetOnOffBlockStates, p => p.blockPlaced == 6, 20);
    }

    [Fact]
    public void WearablesAndTools()
    {
        using var server = new ServerProcess();
        using var c = server.Connect().LogonOk("wil");
        server.Rank("Guest_wil", 30);
        foreach (var item in new[] { 88, 52, 102, 54, 162 })
            c.Chat($"/item {item} 1");
        c.Chat("/item 246 25");
        c.Enter("START");
        // Using a worn item again takes it off and gives 0. The other items are reported in
        // different fields: 52 in punchedTileX, 102 in punchedTileY, 54 in playerID2, and 162 as
        // SetPlayerSet with 1.
        c.Send(T.UseItem, block: 88);
        c.ExpectPacket(T.SetClothing, p => p.blockPlaced == 88);
        c.Send(T.UseItem, block: 88);
        c.ExpectPacket(T.SetClothing, p => p.blockPlaced == 0);
        c.Send(T.UseItem, block: 52);
        c.ExpectPacket(T.SetClothing, p => p.punchedTileX == 52);
        c.Send(T.UseItem, block: 102);
        c.ExpectPacket(T.SetClothing, p => p.punchedTileY == 102);
        c.Send(T.UseItem, block: 54);
        c.ExpectPacket(T.SetClothing, p => p.playerID2 == 54);
        c.Send(T.UseItem, block: 162);
        c.ExpectPacket(T.SetPlayerSet, p => p.blockPlaced == 1);

        // Using item 246 with 25 in stock makes the 16-bit value at byte offset 4 of InventoryLoad
        // read 247. Using 248 sets it to 0 and returns 25 of item 246 as AddItem.
        c.Send(T.UseItem, block: 246);
        c.ExpectText(M.GameMessage, "I have formed the IRON FIST!!");
        Assert.Equal(247, BitConverter.ToInt16(c.Expect(m => m.Type == M.InventoryLoad, "InventoryLoad").Data, 4));
        c.Send(T.UseItem, block: 248);
        Assert.Equal(0, BitConverter.ToInt16(c.Expect(m => m.Type == M.InventoryLoad, "InventoryLoad").Data, 4));
        c.ExpectPacket(T.AddItem, p => p.blockPlaced == 246 && p.playerID2 == 25);
    }

    [Fact]
    public void Shop()
    {
        using var server = new ServerProcess();
        using var c = server.Connect().LogonOk("sue");
        server.Rank("Guest_sue", 30);
        // The buy request only asks. The chosen item stays pending, so the second confirmation
        // after /gems 150 needs no new buy request: it costs 100, leaves 50 and adds one item 28.
        c.Say("action|buy\nitem|MEDIUMLOCK");
        c.ExpectText(M.GameMessage, "Are you sure you want to buy Medium Lock for 100 coins?");
        c.Say("action|dialog_return\ndialog_name|buy_item");
        c.ExpectText(M.GameMessage, "You can't buy a Medium Lock for 100 coins! You only have 0 coins.");
        c.Chat("/gems 150");
        c.Say("action|dialog_return\ndialog_name|buy_item");
        c.ExpectPacket(T.SetGems, p => p.blockPlaced == 50);
        c.ExpectPacket(T.AddItem, p => p.blockPlaced == 28 && p.playerID2 == 1);
        c.ExpectText(M.GameMessage, "You have successfully bought Medium Lock! You now have 50 coins left.");

        c.Say("action|buy\nitem|NATURE_PACK");
        c.ExpectText(M.GameMessage, "msg|Coming soon...");
        // Adding 70 distinct items leaves no backpack space, so the small-lock purchase is
        // refused.
        for (int id = 300; id < 370; id++)
            c.Chat($"/item {id} 1");
        c.Say("action|buy\nitem|SMALLLOCK");
        c.Say("action|dialog_return\ndialog_name|buy_item");
        c.ExpectText(M.GameMessage, "You can't buy a Small Lock. You don't have enough backpack space!");
    }

    [Fact]
    public void ChatAndPlayerCommands()
    {
        using var server = new ServerProcess();
        using var a = server.Connect().LogonOk("amy");
        using var b = server.Connect().LogonOk("bo");
        a.Enter("START");
        b.Enter("START");
        b.Sync();
        // A newline in chat reaches the others as a space, after a chat bubble message.
        a.Chat("hello\nall");
        b.ExpectText(M.GameMessage, "action|show_chat_bubble");
        b.ExpectText(M.GameMessage, "action|log\nmsg|[Guest_amy] hello all");
        a.Chat("/help");
        a.ExpectText(M.ConsoleLog, "List of available commands: `o/help /stats /time /broadcast /bc");
        a.Chat("/stats");
        // /stats counts the two connected players.
        a.ExpectText(M.ConsoleLog, "Players connected: 2");
        a.Chat("/time");
        a.ExpectText(M.ConsoleLog, "Current server time is");
        // Others see the nickname without its backtick, and /nick with no argument restores the
        // guest name.
        a.Chat("/nick `6@Zed");
        b.ExpectText(M.GameMessage, "name|6@Zed");
        a.ExpectText(M.ConsoleLog, "Changed nickname to `w6@Zed");
        a.Chat("/nick");
        a.ExpectText(M.ConsoleLog, "Restored your old name.");
        b.ExpectText(M.GameMessage, "name|Guest_amy");
        // A broadcast costs 10: it is refused at 0 coins, and with 20 it goes out and leaves 10.
        // /bc is the short form.
        a.Chat("/broadcast big news");
        a.ExpectText(M.ConsoleLog, "You need 10 coins to broadcast.");
        server.Rank("Guest_amy", 30);
        a.Chat("/gems 20");
        a.Chat("/broadcast big news");
        b.ExpectText(M.ConsoleLog, "** Broadcast from `wGuest_amy`5 (in `wSTART`5): `wbig news");
        a.ExpectPacket(T.SetGems, p => p.blockPlaced == 10);
        a.Chat("/bc again");
        b.ExpectText(M.ConsoleLog, "`wagain");
        a.Chat("/dance");
        a.ExpectText(M.ConsoleLog, "Unknown command.");
    }

    [Fact]
    public void ModeratorAndAdminCommands()
    {
        using var server = new ServerProcess();
        using var m = server.Connect().LogonOk("mod");
        using var v = server.Connect().LogonOk("vic");
        server.Rank("Guest_mod", 30);
        m.Enter("START");
        v.Enter("START");
        // Without rank, these commands draw no SetGems or SetModPowers; the /time reply marks that
        // they have been processed.
        v.Chat("/gems 50");
        v.Chat("/ghost");
        v.Chat("/time");
        v.ExpectText(M.ConsoleLog, "Current server time is");
        Assert.False(v.HasPacket(T.SetGems) || v.HasPacket(T.SetModPowers));

        // SetModPowers carries ghost in punchedTileX and invisibility in punchedTileY, and other
        // players in the world receive it.
        m.Chat("/ghost");
        v.ExpectPacket(T.SetModPowers, p => p.punchedTileX == 1 && p.punchedTileY == 0);
        m.Chat("/invis");
        v.ExpectPacket(T.SetModPowers, p => p.punchedTileX == 1 && p.punchedTileY == 1);
        m.Chat("/gems 50");
        m.ExpectPacket(T.SetGems, p => p.blockPlaced == 50);
        m.Chat("/item 4 3");
        m.ExpectPacket(T.AddItem, p => p.blockPlaced == 4 && p.playerID2 == 3);
        m.Chat("/restart in five minutes");
        v.ExpectText(M.ConsoleLog, "`2Restart-Alert`5: `win five minutes");

        // Banning the world sends everyone inside it back to world selection and refuses later
        // joins.
        m.Chat("/banworld");
        v.ExpectText(M.ConsoleLog, "This world has been banned.");
        v.ExpectText(M.ConsoleLog, "Where would you like to go?");
        v.Say("action|join_request\nname|START");
        v.ExpectText(M.ConsoleLog, "That world is inaccessible.");

        // A partial name resolves to the full one, Guest_v to Guest_vic; 5 and spam follow as
        // further arguments.
        m.Chat("/ban Guest_v 5 spam");
        m.ExpectText(M.ConsoleLog, "You banned player `wGuest_vic");
        v.ExpectText(M.ConsoleLog, "You are now `4BANNED");
        Assert.True(v.WaitClosed());
    }

    [Fact]
    public void MovingAndRespawning()
    {
        using var server = new ServerProcess();
        using var a = server.Connect().LogonOk("ava");
        using var b = server.Connect().LogonOk("ben");
        a.Enter("START");
        // The SpawnPlayer with punchedTileX 1 gives this player's playerID, which later packets
        // are matched against.
        int id = a.ExpectPacket(T.SpawnPlayer, p => p.punchedTileX == 1).playerID;
        b.Enter("START");
        a.Send(NetMessage.GamePacket, new GameUpdatePacket { packetType = T.MovePlayer, X = 5.5f, Y = 20 }.GetBytes());
        b.ExpectPacket(T.MovePlayer, p => p.playerID == id && p.X == 5.5f && p.Y == 20);
        server.Rank("Guest_ava", 10);
        // Once invisible, the player's moves reach others as -1000, -1000 instead of the real
        // position.
        a.Chat("/invis");
        a.Send(NetMessage.GamePacket, new GameUpdatePacket { packetType = T.MovePlayer, X = 6, Y = 20 }.GetBytes());
        b.ExpectPacket(T.MovePlayer, p => p.X == -1000 && p.Y == -1000);
        // Respawn sends KillPlayer to everyone, the sender included, and the sender never received
        // any MovePlayer of its own.
        a.Say("action|respawn");
        b.ExpectPacket(T.KillPlayer, p => p.playerID == id);
        a.ExpectPacket(T.KillPlayer, p => p.playerID == id);
        Assert.False(a.HasPacket(T.MovePlayer));
    }

    [Fact]
    public void ConsoleAdministration()
    {
        using var server = new ServerProcess();
        // The banned list is empty on a fresh server. find matches part of a name and prints the
        // address next to the full name.
        server.Type("banned");
        server.WaitFor("There are no banned players.");
        var c = server.Connect().LogonOk("carl");
        server.Type("find car");
        server.WaitFor("Finds for player name 'car'");
        server.WaitFor("127.0.0.1Guest_carl");
        // Rank 25 puts the Administrator title in the /help reply.
        server.Rank("Guest_carl", 25);
        c.Chat("/help");
        c.ExpectText(M.ConsoleLog, "`6Administrator");

        // Each pass bans again and lifts the ban in another way: by player name in another case,
        // by user-machine name or by machine name. The logon at the end of each pass must succeed.
        foreach (var unban in new[] { "unban guest_carl", "unban_username user-machine-carl", "unban_machinename machine-carl" })
        {
            // A console ban takes four lines: the UID from Uid, the issuer, the reason, and a
            // length in seconds, with -1 for a ban that never ends.
            server.Type("ban " + server.Uid("Guest_carl"));
            server.Type("Op");
            server.Type("testing");
            server.Type("-1");
            c.ExpectText(M.ConsoleLog, "You are now `4BANNED");
            c.WaitClosed();
            server.Type("banned");
            // The banned list prints the name, user-machine name, machine name, issuer and reason
            // joined by colons.
            server.WaitFor("Guest_carl:user-machine-carl:machine-carl:Op:testing:");
            server.Type(unban);
            server.WaitFor("Unbanned player Guest_carl.");
            c.Dispose();
            c = server.Connect().LogonOk("carl");
        }
        // An unknown name or command gets its own reply. After exit, banned_players.bin exists and
        // so does a player file for the guest.
        server.Type("unban nobody");
        server.WaitFor("Player not found");
        server.Type("fly");
        server.WaitFor("Unknown command.");
        server.Type("exit");
        Assert.True(server.WaitForExit(20));
        Assert.True(File.Exists(Path.Combine(server.Dir, "content", "banned_players.bin")));
        Assert.True(File.Exists(Path.Combine(server.Dir, "players", "player_Guest_carl.plr")));
        c.Dispose();
    }

    [Fact]
    public void BansAtLogon()
    {
        using var server = new ServerProcess();
        server.CreateAccount("rex", "pw123");
        var t = server.Connect().LogonOk("tom");
        var r = server.Connect().LogonOk("rex", true, "pw123");
        var i = server.Connect().LogonOk("ivy");
        // Three bans of different lengths: 3600 seconds, -1 for no end, and one second.
        foreach (var (name, secs) in new[] { ("Guest_tom", 3600), ("rex", -1), ("Guest_ivy", 1) })
        {
            server.Type("ban " + server.Uid(name));
            server.Type("Op");
            server.Type("griefing");
            server.Type(secs.ToString());
            server.WaitFor("Banned player " + name);
        }
        foreach (var c in new[] { t, r, i })
            c.Dispose();

        // A new guest name from the banned machine is still refused, so the ban also follows the
        // machine.
        using var t2 = server.Connect();
        t2.Logon("tom2", machine: "machine-tom");
        t2.ExpectText(M.ConsoleLog, "You are currently banned.");
        t2.ExpectText(M.ConsoleLog, "The ban is issued by `wOp`o for `wgriefing`o and lasts `w");
        Assert.True(t2.WaitClosed());
        // The account's ban holds from another machine and reports that it never expires.
        using var r2 = server.Connect();
        r2.Logon("rex", true, "pw123", machine: "elsewhere");
        r2.ExpectText(M.ConsoleLog, "and will `4never`o expire");
        Assert.True(r2.WaitClosed());
        // Waiting 2 seconds lets the one-second ban run out, so the next logon is welcomed back
        // instead of refused.
        Thread.Sleep(2000);
        using var i2 = server.Connect();
        i2.Logon("ivy");
        i2.ExpectText(M.ConsoleLog, "`2Welcome back`o: You are unbanned.");
        i2.ExpectText(M.GameMessage, "iname|logon_dialog");
    }

    [Fact]
    public void Persistence()
    {
        string dir;
        using (var server = new ServerProcess())
        {
            dir = server.Dir;
            // The first process stores gems, a sign text and a ban, then exits so all of it is
            // written. The second process, started on the same directory, must read all of it
            // back.
            server.CreateAccount("pat", "pw123");
            using var p = server.Connect().LogonOk("pat", true, "pw123");
            server.Rank("pat", 30);
            p.Chat("/gems 77");
            p.Chat("/item 46 1");
            p.Enter("START");
            p.Send(T.PlaceTile, 10, 20, 46);
            p.Send(T.UseWrench, 10, 20, 66);
            p.Input("edit_sign", "Kept text");
            p.Expect(m => m.Type == M.TileDataUpdate, "TileDataUpdate");
            using var bad = server.Connect().LogonOk("bad");
            server.Type("ban " + server.Uid("Guest_bad"));
            server.Type("Op");
            server.Type("cheating");
            server.Type("-1");
            server.WaitFor("Banned player Guest_bad");
            server.Type("exit");
            Assert.True(server.WaitForExit(20));
        }
        using (var server = new ServerProcess(dir))
        {
            using var p = server.Connect();
            p.Logon("pat", true, "pw123");
            var pd = p.Expect(m => m.Type == M.PlayerDataLoad, "PlayerDataLoad").Data;
            // Gems at offset 14: the name in Str's layout starts at 9, and 9 + 2 + 3 letters = 14.
            Assert.Equal(77, BitConverter.ToInt32(pd, 14));
            p.Enter("START");
            p.Expect(m => m.Type == M.WorldLoad && m.Text.Contains("Kept text"), "the saved sign");
            using var bad = server.Connect();
            bad.Logon("bad");
            bad.ExpectText(M.ConsoleLog, "You are currently banned.");

            // After 33 new worlds in a row, the first has a file on disk and the last does not.
            for (int w = 1; w <= 33; w++)
            {
                p.Say("action|quit_to_exit");
                p.Enter("W" + w);
            }
            Assert.True(File.Exists(Path.Combine(dir, "worlds", "world_W1.lvl")));
            Assert.False(File.Exists(Path.Combine(dir, "worlds", "world_W33.lvl")));

            // Four zero bytes sent as a GamePacket make the server report a crash, save its worlds
            // and write exactly one ServerCrashReport file.
            p.Send(NetMessage.GamePacket, new byte[4]);
            server.WaitFor("Looks like the server crashed");
            server.WaitFor("Worlds saved!");
            Assert.Single(Directory.GetFiles(dir, "ServerCrashReport_*.txt"));
        }
    }

    [Fact]
    public void DataHandler()
    {
        // Saves and loads a generated world through a file and through a stream, and compares the
        // SerializeRaw output so that a StringData entry and the lock owner's name must both
        // survive.
        var world = World.Generate("DATA");
        world.Map[3, 4, 0].StringData[0] = "kept";
        world.WorldLockedByName = "someone";
        var path = Path.GetTempFileName();
        GrowaloneXNAEdition.DataHandler.SaveMap(world, path);
        var loaded = (World)GrowaloneXNAEdition.DataHandler.LoadMap(path);
        Assert.Equal(world.SerializeRaw(), loaded.SerializeRaw());

        var stream = new MemoryStream();
        GrowaloneXNAEdition.DataHandler.SerializeData(world, stream);
        var again = (World)GrowaloneXNAEdition.DataHandler.DeserializeData(new MemoryStream(stream.ToArray()));
        Assert.Equal(world.SerializeRaw(), again.SerializeRaw());
    }
}
