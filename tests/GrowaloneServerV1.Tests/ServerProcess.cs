/*
 * Drives the real server from tests through its console and a TCP socket. ServerProcess starts the
 * built server DLL in a fresh copy of content/; a reader thread collects stdout lines that Type
 * and WaitFor coordinate through a mark and Monitor pulses. Client connects to port 25567 and
 * sends a handshake frame. Its own reader thread turns length-prefixed frames into Msg entries,
 * which Expect, Has and Clear consume under the same lock-and-pulse pattern. Test parallelization
 * is off for the assembly, since every server and client uses one port and RuleTests changes the
 * current directory.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using GrowaloneServerV1;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GrowaloneServerV1.Tests;

/// <summary>The built server started in a temporary working directory holding a copy of content/.</summary>
public sealed class ServerProcess : IDisposable
{
    public readonly string Dir;
    readonly Process process;
    /// <summary>
    /// Holds every stdout line in order. It is guarded by locking the list itself, which is also
    /// the monitor WaitFor waits on.
    /// </summary>
    readonly List<string> lines = new();
    /// <summary>
    /// Index in lines where output of the last typed command starts. WaitFor searches only from
    /// here, so output of earlier commands cannot satisfy a new wait.
    /// </summary>
    int mark;

    public ServerProcess(string dir = null)
    {
        Dir = dir ?? NewWorkDir("growalone");
        // Runs the server DLL found next to the test assembly through the dotnet host, with the
        // temporary directory as working directory so its relative paths resolve there.
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "GrowaloneServerV1.dll"))
        {
            WorkingDirectory = Dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        process = Process.Start(psi);
        // Appends each line and wakes any WaitFor, ending when stdout closes. Being a background
        // thread, it cannot keep the test process alive.
        new Thread(() =>
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
                lock (lines) { lines.Add(line); Monitor.PulseAll(lines); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>A new temporary directory holding a copy of the repository's content/.</summary>
    public static string NewWorkDir(string prefix)
    {
        var root = AppContext.BaseDirectory;
        // Climbs up from the test binaries until a folder holds content/itemdata.txt. If none
        // does, GetDirectoryName returns null and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "content", "itemdata.txt")))
            root = Path.GetDirectoryName(root);
        var dir = Directory.CreateTempSubdirectory(prefix).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "content"));
        // Only top-level files of content/ are copied, not subfolders.
        foreach (var f in Directory.GetFiles(Path.Combine(root, "content")))
            File.Copy(f, Path.Combine(dir, "content", Path.GetFileName(f)));
        return dir;
    }

    public void Type(string line)
    {
        // The mark is set before writing, so a reply that arrives at once still falls after it.
        lock (lines) mark = lines.Count;
        process.StandardInput.WriteLine(line);
    }

    /// <summary>Waits for an output line containing text, printed since the last line typed, and returns it.</summary>
    public string WaitFor(string text, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        lock (lines)
            while (true)
            {
                // Rescans from the mark on every wake. Monitor.Wait releases the lock so the
                // reader thread can add lines, and on timeout the whole output is shown.
                var found = lines.Skip(mark).FirstOrDefault(l => l.Contains(text));
                if (found != null) return found;
                var left = end - DateTime.Now;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException($"no output line containing '{text}'; got:\n" + string.Join("\n", lines));
                Monitor.Wait(lines, left);
            }
    }

    public bool WaitForExit(int seconds) => process.WaitForExit(seconds * 1000);

    /// <summary>The RemoteUniqueIdentifier that the console's "online" lists for a player.</summary>
    public long Uid(string name)
    {
        Type("online");
        var line = WaitFor(name);
        // Parses the first integer after the name on the matching line; for "ann -12", the rest is
        // " -12", which gives -12.
        return long.Parse(System.Text.RegularExpressions.Regex.Match(line.Substring(line.IndexOf(name) + name.Length), "-?[0-9]+").Value);
    }

    /// <summary>Gives a player a rank, as an operator does at the console.</summary>
    public void Rank(string name, int level)
    {
        Type("rank " + Uid(name));
        // The level is sent as its own line after the rank command and uid.
        Type(level.ToString());
        WaitFor("Ranked player to level " + level);
    }

    public Client Connect() => new Client();

    /// <summary>Registers an account through the desktop form, as a guest does.</summary>
    public void CreateAccount(string name, string password)
    {
        // Logs on as a guest named "new" plus the name, submits the form, then waits for the
        // server to close the connection.
        using var c = Connect().LogonOk("new" + name);
        c.Register(name, password);
        c.ExpectText(NetMessage.ConsoleLog, "Created your account successfully");
        c.WaitClosed();
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; WaitForExit then waits until it has gone.
        if (!process.HasExited)
            process.Kill(true);
        process.WaitForExit();
    }
}

public record Msg(NetMessage Type, byte[] Data)
{
    /// <summary>
    /// Decodes as ASCII; Packet reparses the bytes on every access.
    /// </summary>
    public string Text => Encoding.ASCII.GetString(Data);
    public GameUpdatePacket Packet => GameUpdatePacket.FromBytes(Data);
}

/// <summary>A game client speaking the wire format of stubs/Lidgren.Network.</summary>
public sealed class Client : IDisposable
{
    public const string AppId = "GrowaloneMultiplayer3219842";
    readonly TcpClient tcp = new();
    readonly NetworkStream stream;
    readonly List<Msg> inbox = new();
    bool closed;

    public Client(byte kind = 0, string appId = AppId)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (true)
        {
            // Retries every 200 ms for up to 30 s while the server may still be starting; after
            // the deadline the SocketException propagates.
            try { tcp.Connect("127.0.0.1", 25567); break; }
            catch (SocketException) when (DateTime.Now < end) { Thread.Sleep(200); }
        }
        stream = tcp.GetStream();
        // The handshake frame is one kind byte followed by the ASCII app id.
        SendFrame(new[] { kind }.Concat(Encoding.ASCII.GetBytes(appId)).ToArray());
        new Thread(() =>
        {
            try
            {
                byte[] frame;
                while ((frame = ReadFrame()) != null)
                    lock (inbox) { inbox.Add(frame.Length < 8 ? new Msg(0, frame) : new Msg((NetMessage)BitConverter.ToInt32(frame, 0), frame[8..])); Monitor.PulseAll(inbox); }
            }
            catch (Exception) { }
            // Any read error or end of stream sets closed and pulses, so Expect and WaitClosed
            // stop waiting.
            lock (inbox) { closed = true; Monitor.PulseAll(inbox); }
        }) { IsBackground = true }.Start();
    }

    byte[] ReadFrame()
    {
        var len = ReadExactly(4);
        // Returns null when the stream ends inside either the 4-byte length or the body.
        return len == null ? null : ReadExactly(BitConverter.ToInt32(len));
    }

    byte[] ReadExactly(int count)
    {
        var b = new byte[count];
        // Stream.Read may return fewer bytes than asked, so this loops; a return of 0 means the
        // peer closed.
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(b, read, count - read)) <= 0) return null;
        return b;
    }

    public void SendFrame(byte[] payload) => stream.Write(BitConverter.GetBytes(payload.Length).Concat(payload).ToArray());

    public void Send(NetMessage type, byte[] data) =>
        SendFrame(BitConverter.GetBytes((int)type).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray());

    public void Send(NetMessage type, string text) => Send(type, Encoding.ASCII.GetBytes(text));

    public void Say(string text) => Send(NetMessage.GameMessage, text);

    public void Chat(string text) => Say("2347923148912|2347238971444\n|text|" + text);

    /// <summary>Answers an input dialog.</summary>
    public void Input(string dialog, string text) => Say($"2347923148912|2347238971444_dialog_return\ndialog_name|{dialog}\ntext|{text}");

    /// <summary>Fills in the desktop account form.</summary>
    public void Register(string name, string password, string verify = null, string contact = "me@example.com", int agree = 1) =>
        Say($"action|custom_dialog_return\ndialog_name|account_create\naccount_name|{name}\naccount_pass|{password}\naccount_passverify|{verify ?? password}\ncontact_info|{contact}\ngdpr_agree|{agree}");

    public void Send(GameUpdatePacketType type, int x = 0, int y = 0, int block = 0, int playerID = 0) =>
        Send(NetMessage.GamePacket, new GameUpdatePacket { packetType = type, punchedTileX = (short)x, punchedTileY = (short)y, blockPlaced = block, playerID = playerID }.GetBytes());

    /// <summary>Takes the first received message that matches, waiting for it.</summary>
    public Msg Expect(Func<Msg, bool> match, string what, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        lock (inbox)
            while (true)
            {
                // Takes the oldest match and removes it, so repeated expectations consume messages
                // in arrival order while the others stay queued.
                var m = inbox.FirstOrDefault(match);
                if (m != null) { inbox.Remove(m); return m; }
                var left = end - DateTime.Now;
                // A closed connection fails at once instead of waiting out the time, but only
                // after the inbox has been checked.
                if (left <= TimeSpan.Zero || closed)
                    throw new TimeoutException($"expected {what}; got:\n" + string.Join("\n", inbox.Select(i => i.Type + " " + (i.Type == NetMessage.GamePacket ? i.Packet.packetType.ToString() : i.Text))));
                Monitor.Wait(inbox, left);
            }
    }

    public string ExpectText(NetMessage type, string contains, int seconds = 15) =>
        Expect(m => m.Type == type && m.Text.Contains(contains), $"{type} '{contains}'", seconds).Text;

    public GameUpdatePacket ExpectPacket(GameUpdatePacketType type, Func<GameUpdatePacket, bool> match = null, int seconds = 15) =>
        Expect(m => m.Type == NetMessage.GamePacket && m.Packet.packetType == type && (match == null || match(m.Packet)), type.ToString(), seconds).Packet;

    /// <summary>True when a message that matches has arrived; it is not taken.</summary>
    public bool Has(Func<Msg, bool> match) { lock (inbox) return inbox.Any(match); }

    public bool HasPacket(GameUpdatePacketType type) => Has(m => m.Type == NetMessage.GamePacket && m.Packet.packetType == type);

    /// <summary>
    /// Drops everything received so far, so a later Expect cannot match stale messages.
    /// </summary>
    public void Clear() { lock (inbox) inbox.Clear(); }

    /// <summary>Waits until the server closes the connection.</summary>
    public bool WaitClosed(int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        lock (inbox)
            while (!closed && DateTime.Now < end)
                Monitor.Wait(inbox, end - DateTime.Now);
        return closed;
    }

    /// <summary>A LogonRequest as the game client sends it, with hardware IDs of the given machine.</summary>
    public void Logon(string name, bool signIn = false, string password = "", string machine = null, string product = "Growalone", string version = "1.3.1", string hash = null)
    {
        machine ??= "machine-" + name;
        var guid = "guid-" + machine;
        // Each machine name yields distinct hardware ids. UID7 is computed from the guid and
        // machine name unless a hash is passed in to replace it.
        hash ??= HardwareInfo.GetPrimaryHash(guid, machine).ToString();
        Send(NetMessage.LogonRequest, $"requestedName|{name}\naccountName|{(signIn ? name : "")}\naccPassword|{password}\nwantsSignIn|{(signIn ? 1 : 0)}\n" +
            $"CompanyName|dralaZa\nProductName|{product}\nProductVersion|{version}\nAssemblyGuid|80bb5cca-bcce-45f6-8f58-e34be224818a\n" +
            $"userName|user-{machine}\nmachineName|{machine}\nis64BitOS|1\nUID0|{guid}\nUID1|mac-{machine}\nUID2|disk-{machine}\nUID3|cpu-{machine}\nUID4|unique-{machine}\nUID5|monitor-{machine}\nUID6|video-{machine}\nUID7|{hash}\nUID8|board-{machine}");
    }

    /// <summary>Logs on, waits for the logon dialog and drops what came with it.</summary>
    public Client LogonOk(string name, bool signIn = false, string password = "", string product = "Growalone")
    {
        Logon(name, signIn, password, product: product);
        // Waits for the logon dialog, then drops it and anything sent with it.
        ExpectText(NetMessage.GameMessage, "iname|logon_dialog");
        Clear();
        return this;
    }

    /// <summary>Waits until the server has answered all sent before, then drops what it sent.</summary>
    public void Sync()
    {
        // Relies on the server answering one connection's messages in order: once the /time reply
        // arrives, earlier messages have been answered, and Clear drops those answers.
        Chat("/time");
        ExpectText(NetMessage.ConsoleLog, "Current server time is");
        Clear();
    }

    /// <summary>Enters a world and returns the main door position from SetSpawnpoint.</summary>
    public (int x, int y) Enter(string world)
    {
        Say("action|join_request\nname|" + world);
        // Waits for the entered log line, then for the SetSpawnpoint packet, whose X and Y are
        // cast to int.
        ExpectText(NetMessage.ConsoleLog, "World `w" + world + "`o entered");
        var sp = ExpectPacket(GameUpdatePacketType.SetSpawnpoint);
        return ((int)sp.X, (int)sp.Y);
    }

    public void Dispose() => tcp.Dispose();
}
