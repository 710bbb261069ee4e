/*
 * Checks server rules in process rather than over the network. A static constructor builds one
 * temporary working directory with copied content/ and empty worlds/ and players/ folders, makes
 * it the current directory and loads item and splicing data before any test runs. Each test then
 * calls World, WorldDatabase, Inventory, ItemData, Utils, Splicing, Server and SuitData directly
 * and asserts on their results or on files under relative paths. All tests share the single
 * Program.Server instance, including its playerDatas table.
 */
using GrowaloneServerV1;
using Lidgren.Network;
using Xunit;

namespace GrowaloneServerV1.Tests;

/// <summary>The rules the jobs rest on, in process, in a working directory holding a copy of content/.</summary>
public class RuleTests
{
    /// <summary>
    /// Runs once, before the first test of the class. Relative paths such as worlds/world_FMT.lvl
    /// and content/suitdata.txt resolve against the directory set here, so data is initialized only
    /// after the move. The ??= keeps a Server that already exists in the process instead of
    /// creating a second one on port 25567.
    /// </summary>
    static RuleTests()
    {
        var dir = ServerProcess.NewWorkDir("growalone-rules");
        Directory.CreateDirectory(Path.Combine(dir, "worlds"));
        Directory.CreateDirectory(Path.Combine(dir, "players"));
        Directory.SetCurrentDirectory(dir);
        ItemData.Initialize();
        Splicing.Initialize();
        Program.Server ??= new Server(25567);
    }

    [Fact]
    public void WorldLoadFileReadsFormatsZeroToTwo()
    {
        var world = World.Generate("FMT");
        world.WorldLockedBy = 45;
        world.WorldLockedByName = "ann";
        world.Banned = true;
        world.Map[7, 8, 0].StringData[3] = "text";
        world.worldItems[5] = new WorldItem { ID = 2, amount = 3, PosX = 64, PosY = 96 };
        // Serializes the newest format; the steps below cut bytes from this image to build older
        // formats.
        var raw = world.SerializeRaw();

        File.WriteAllBytes("worlds/world_FMT.lvl", raw);
        var f2 = World.LoadFile("FMT");
        Assert.Equal(raw, f2.SerializeRaw());
        Assert.True(f2.Banned);
        Assert.Equal(3, f2.worldItems[5].amount);

        // Dropping the last byte and setting byte 1 to 1 makes a format 1 file. The test expects
        // the locker name to survive but Banned to read false.
        var f1Bytes = raw[..^1];
        f1Bytes[1] = 1;
        File.WriteAllBytes("worlds/world_FMT.lvl", f1Bytes);
        var f1 = World.LoadFile("FMT");
        Assert.Equal("ann", f1.WorldLockedByName);
        Assert.False(f1.Banned);

        // Format 0 drops the first two bytes and the last six (1 + 2 + 3). The test expects an
        // empty locker name, while the locker id, sign text and tiles still load.
        File.WriteAllBytes("worlds/world_FMT.lvl", raw[2..^(1 + 2 + 3)]);
        var f0 = World.LoadFile("FMT");
        Assert.Equal("", f0.WorldLockedByName);
        Assert.Equal(45, f0.WorldLockedBy);
        Assert.Equal("text", f0.Map[7, 8, 0].StringData[3]);
        Assert.Equal(world.Map[40, 50, 0].ID, f0.Map[40, 50, 0].ID);

        // A missing file yields a world carrying the requested name rather than an exception.
        Assert.Equal("MISSING", World.LoadFile("MISSING").Name);
    }

    [Fact]
    public void GetWorldNameRules()
    {
        var db = new WorldDatabase();
        // A 25-character name returns null. An empty name maps to START, lookups ignore case so
        // both calls return the same instance, and a space throws.
        Assert.Null(db.GetWorld(new string('A', 25), 0));
        Assert.Same(db.GetWorld("START", 0), db.GetWorld("", 0));
        Assert.Same(db.GetWorld("MyWorld", 0), db.GetWorld("MYWORLD", 0));
        Assert.Throws<Exception>(() => db.GetWorld("my world", 0));
        // A banned world refuses rank 9 with this message but admits rank 10.
        db.GetWorld("MYWORLD", 0).Banned = true;
        Assert.Equal("That world is inaccessible.", Assert.Throws<Exception>(() => db.GetWorld("MYWORLD", 9)).Message);
        Assert.NotNull(db.GetWorld("MYWORLD", 10));
    }

    [Fact]
    public void LockAreaStopsAtTheEdges()
    {
        var world = World.Generate("LOCKS");
        // The owner id is 7 in all three calls. The 11-wide area centred on 50,30 spans 45..55 by
        // 25..35, which gives the 121 tiles counted below.
        world.LockArea(50, 30, 11, 7);
        world.LockArea(1, 1, 3, 7);
        world.LockArea(98, 58, 7, 7);
        int Count(int x0, int x1, int y0, int y1) =>
            Enumerable.Range(x0, x1 - x0 + 1).Sum(x => Enumerable.Range(y0, y1 - y0 + 1).Count(y => world.Locked[x, y] == 7));
        Assert.Equal(121, Count(45, 55, 25, 35));
        Assert.Equal(0, Count(44, 44, 25, 35) + Count(56, 56, 25, 35));
        // Near the edges the test expects only 4 locked tiles in 0..2 with row 0 clear, and 16 in
        // 90..99 by 50..59 with column 99 and row 59 clear.
        Assert.Equal(4, Count(0, 2, 0, 2));
        Assert.Equal(0, world.Locked[0, 0] + world.Locked[2, 0]);
        Assert.Equal(16, Count(90, 99, 50, 59));
        Assert.Equal(0, world.Locked[99, 58] + world.Locked[98, 59]);
    }

    [Fact]
    public void OwnsAreaRules()
    {
        var server = Program.Server;
        var world = World.Generate("OWN");
        var player = new PlayerData { userID = 41 };
        world.Locked[5, 5] = 1;
        // A tile locked by id 1 refuses user 41, the unlocked neighbour admits 41, and rankLevel
        // 20 overrides the tile lock.
        Assert.False(server.OwnsArea(world, 5, 5, 41, player));
        Assert.True(server.OwnsArea(world, 6, 5, 41, player));
        Assert.True(server.OwnsArea(world, 5, 5, 41, new PlayerData { userID = 41, rankLevel = 20 }));

        world.WorldLockedBy = 42;
        world.Locked[6, 5] = 2;
        Assert.False(server.OwnsArea(world, 6, 5, 41, player));
        Assert.True(server.OwnsArea(world, 5, 5, 41, player));
        // The world lock holder 42 passes on tile 6,5 even though that tile is locked by 2.
        Assert.True(server.OwnsArea(world, 6, 5, 42, new PlayerData { userID = 42 }));
    }

    [Fact]
    public void InventoryAddDrainAndLoad()
    {
        var inv = new Inventory(false);
        // Adding item 0 stores nothing, so only item 2 remains, with 5 + 4 = 9.
        inv.AddItem(0, 5);
        inv.AddItem(2, 5);
        inv.AddItem(2, 4);
        Assert.Equal(9, inv.items.Single().count);
        // Draining more than is held leaves the stack at 9; draining exactly 9 removes the entry.
        inv.DrainItem(2, 10);
        Assert.Equal(9, inv.items[0].count);
        inv.DrainItem(2, 9);
        Assert.Empty(inv.items);
        inv.AddItem(4, 3);
        // Negative amounts subtract: 3 - 1 = 2, then 2 - 2 = 0 removes the entry, so ContainsItem
        // returns -1.
        inv.AddItem(4, -1);
        Assert.Equal(2, inv.items.Single().count);
        inv.AddItem(4, -2);
        Assert.Equal(-1, inv.ContainsItem(4));

        // These entries bypass AddItem. After the round trip the test expects items 2, 8, 0 and
        // 66, with the third entry holding count 255.
        inv.items.AddRange(new[] { new InventoryItem { item = 2, count = 1 }, new InventoryItem { item = 8, count = 2 }, new InventoryItem { item = 6, count = 0 } });
        var ds = new BinaryDeserialization { buffer = inv.SerializeRaw() };
        var loaded = Inventory.DeserializeRaw(ds);
        Assert.Equal(new[] { 2, 8, 0, 66 }, loaded.items.Select(i => i.item));
        Assert.Equal(255, loaded.items[2].count);
    }

    [Fact]
    public void ItemDataParsesTheContentFile()
    {
        Assert.Equal("gives:247|requires:25", ItemData.GetProperties(246)[0]);
        Assert.Equal("drops 246", ItemData.GetProperties(58)[0]);
        Assert.Equal(0.5f, ItemData.GetStrength(2));
        Assert.Equal(ItemData.GetRarity(2), ItemData.GetRarity(3));
        Assert.False(ItemData.IsRemovable(66));
        Assert.True(ItemData.IsRemovable(2));
        // Unknown id 9999 gets a generated name, while GetItemData falls back to the Fist entry.
        Assert.Equal("null_item9999", ItemData.ReturnItemName(9999));
        Assert.Equal("Fist", ItemData.GetItemData(9999).name);
        // Every non-plantable item without the NoDrop, NoPlace or Dynamite property must have a
        // plantable item at the next id.
        foreach (var item in ItemData.Items.Where(i => !ItemData.IsPlantable(i.Key) && !i.Value.properties.Contains("NoDrop") && !i.Value.properties.Contains("NoPlace") && !i.Value.properties.Contains("Dynamite")))
            Assert.True(ItemData.IsPlantable(item.Key + 1), $"{item.Value.name} breaks into a seed");
    }

    [Fact]
    public void UtilsFormatTimeAndSolidity()
    {
        // The argument is in seconds. 90061 = 86400 + 3600 + 60 + 1 gives one of each unit, and
        // zero units are left out, so 172920 shows only days and minutes.
        Assert.Equal("None", Utils.LongToFormatTime(0));
        Assert.Equal("1 day, 1 hour, 1 min, 1 sec", Utils.LongToFormatTime(90061));
        Assert.Equal("2 days, 2 mins", Utils.LongToFormatTime(2 * 86400 + 120));
        Assert.True(Utils.IsSolid(Utils.GetSolidity(2), false, false, false, false));
        Assert.False(Utils.IsSolid(Utils.GetSolidity(0), true, true, true, true));
        Assert.True(Utils.IsSolid(15, true, false, false, false));
        Assert.False(Utils.IsSolid(16, true, false, false, false));
        Assert.True(Utils.IsSolid(25, false, false, true, true));
        Assert.False(Utils.IsSolid(29, false, false, false, true));
    }

    [Fact]
    public void SplicingInEitherOrderOrNotAtAll()
    {
        // Player data is looked up by the connection's RemoteUniqueIdentifier, so id 77 ties this
        // peer to this player.
        var peer = new NetConnection { RemoteUniqueIdentifier = 77 };
        var player = new PlayerData();
        player.inventory.AddItem(3, 2);
        player.inventory.AddItem(17, 2);
        Program.Server.playerDatas[77] = player;

        var tree = new Block(74);
        tree.IntData[0] = 4;
        // With IntData[0] already 4, splicing item 3 makes it 18 and costs one item 3. A second
        // splice with 17 changes neither the tree nor the count.
        Splicing.SpliceItem(3, tree, peer);
        Assert.Equal(18, tree.IntData[0]);
        Assert.Equal(1, player.inventory.items[player.inventory.ContainsItem(3)].count);

        Splicing.SpliceItem(17, tree, peer);
        Assert.Equal(18, tree.IntData[0]);
        Assert.Equal(2, player.inventory.items[player.inventory.ContainsItem(17)].count);
    }

    [Fact]
    public void LoginPlayerRefusesBadNamesAndBrokenFiles()
    {
        var fallback = new PlayerData();
        // Login returns -2 for a name with a space and -3 for an unreadable player file. In both
        // cases the out data is the fallback object.
        Assert.Equal(-2, Program.Server.LoginPlayer("bad name", "pw", fallback, out var data));
        Assert.Same(fallback, data);
        File.WriteAllBytes("players/player_broken.plr", new byte[] { 1, 2 });
        // The test expects the name Broken to reach the file player_broken.plr.
        Assert.Equal(-3, Program.Server.LoginPlayer("Broken", "pw", fallback, out data));
        Assert.Same(fallback, data);
    }

    [Fact]
    public void SuitDataReadsItsFileOrFallsBack()
    {
        // Lines after the [SUITDATA] header read id|second identifier|triggerer id|..., and #
        // lines are skipped.
        File.WriteAllLines("content/suitdata.txt", new[] { "[SUITDATA]", "# a comment", "2|GoldSet|88|gold" });
        SuitData.Initialize();
        Assert.Equal(88, SuitData.suitDatas[2].TriggererID);
        Assert.Equal("GoldSet", SuitData.suitDatas[2].SecondIdentifier);
        // Without the header this line is not used, and the defaults give suit 0 triggerer 164.
        File.WriteAllLines("content/suitdata.txt", new[] { "0|Wrong|1|x" });
        SuitData.Initialize();
        Assert.Equal(164, SuitData.suitDatas[0].TriggererID);
        // Removes the written file so a later Initialize does not read it.
        File.Delete("content/suitdata.txt");
    }
}
