/*
 * Starts the built example and relay programs as separate dotnet processes and checks their
 * behaviour end to end. RunningProgram owns one process: it types commands on standard input and
 * collects output lines from a background callback, and WaitFor and Until poll those lines with 15
 * s limits. Joining and Session start a relay and clients in a fixed order and wait for each
 * program's readiness message before typing the next command. Each relay test uses its own port,
 * and the server tests use 8900.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using Xunit;

// A program of this project run as its README says, fed commands on its input, its output read
public sealed class RunningProgram : IDisposable
{
    /// <summary>
    /// The path from the test project folder, three levels above the base directory, down to the
    /// base directory; programs are looked up at the same relative place in their own projects, so
    /// they must be built with the same configuration and framework.
    /// </summary>
    private static readonly string Output = Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "../../.."), AppContext.BaseDirectory);
    /// <summary>
    /// The folder that holds the test project and the projects named in Relay and Example.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly Process process;
    private readonly List<string> lines = new List<string>();

    public RunningProgram(string project, string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") {RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true};
        start.ArgumentList.Add(Path.Combine(Root, project, Output, dll));
        args.ToList().ForEach(start.ArgumentList.Add);
        process = Process.Start(start);
        // Output arrives on another thread, so every access to lines takes the lock; Data is null
        // at end of stream, so searches skip nulls.
        process.OutputDataReceived += (sender, e) =>
        {
            lock (lines) lines.Add(e.Data);
        };
        process.BeginOutputReadLine();
    }

    public static RunningProgram Relay(int port) => new RunningProgram("stubs/RelayServer", "RelayServer.dll", port.ToString());

    public static RunningProgram Example(params string[] args) => new RunningProgram("example", "Example.dll", args);

    /// <summary>
    /// True if the process ends within 15 s.
    /// </summary>
    public bool Exited => process.WaitForExit(15000);

    public void Type(string command) => process.StandardInput.WriteLine(command);

    // Waits, at most 15 s, for a line that holds the text, after the lines already matched by earlier waits when from is given
    public string WaitFor(string text, int from = 0)
    {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 15000; Thread.Sleep(20))
        {
            lock (lines)
            {
                // Skipping from ignores lines an earlier wait already saw, such as an older
                // Connected status.
                string line = lines.Skip(from).FirstOrDefault(l => l != null && l.Contains(text));
                if (line != null) return line;
            }
        }

        // On timeout the whole output goes into the message.
        lock (lines) throw new Exception("No \"" + text + "\" in:\n" + string.Join("\n", lines));
    }

    // Types the command every half second until a line holds the text
    public string Until(string command, string text)
    {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 15000; Thread.Sleep(500))
        {
            // Counting first means only output that comes after this command can match.
            int from = Count;
            Type(command);
            // The program gets 200 ms to answer; with the loop's 500 ms sleep, the command repeats
            // about every 0.7 s.
            Thread.Sleep(200);
            lock (lines)
            {
                if (lines.Skip(from).Any(l => l != null && l.Contains(text))) return text;
            }
        }

        // After 15 s, one last wait over all lines either returns or throws with the output.
        return WaitFor(text);
    }

    public int Count
    {
        get
        {
            lock (lines) return lines.Count;
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree, then waits for the exit to finish.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }
}

public class ProcessTests
{
    // A client of the relay on that port, looking for the session
    private static RunningProgram Joining(int port)
    {
        var client = RunningProgram.Example("client", "localhost:" + port);
        // The find command is typed only after the peer connection is reported.
        client.WaitFor("Peer connected");
        client.Type("find 1 4 1");
        return client;
    }

    // Relay server (stand-in) and two clients, the first spawned and moved before the second joins
    private static (RunningProgram relay, RunningProgram a, RunningProgram b) Session(int port)
    {
        // Clients connect only after the relay reports it is listening.
        var relay = RunningProgram.Relay(port);
        relay.WaitFor("listening");
        var a = Joining(port);
        a.WaitFor("OnConnectedToSession player 1 players 1");
        // Spawning and moving before b joins means b must receive that state as a newcomer.
        a.Type("spawn");
        a.Type("move 1 2 3");
        var b = Joining(port);
        // A hello acknowledged by player 1 shows b has reached a.
        b.WaitFor("Got hello packet ack from: 1");
        return (relay, a, b);
    }

    [Fact]
    public void NetworkServer_GivesIdsFromOneAndForwardsOnlyUserData()
    {
        using var server = RunningProgram.Example("server");
        server.WaitFor("Activate");
        var processor = new NetPacketProcessor();
        var ids = new List<byte>();
        var received = new List<string>();
        // ConnectInfo packets give each raw client its player id.
        processor.Subscribe<Network.ConnectInfo>(info => ids.Add(info.playerId), () => new Network.ConnectInfo());
        var listener = new EventBasedNetListener();
        listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
        {
            // A message that starts with a zero ulong is user data, recorded as number plus
            // string; anything else goes to the packet processor.
            if (reader.PeekULong() == 0) received.Add(reader.GetULong() + reader.GetString());
            else processor.ReadAllPackets(reader);
        };
        var clients = new[] {new NetManager(listener), new NetManager(listener)};
        foreach (var client in clients)
        {
            client.Start();
            client.Connect("localhost", 8900, "sharedkey");
        }

        var writer = new NetDataWriter();
        writer.Put(0UL);
        writer.Put("hello");
        bool sent = false;
        for (var clock = Stopwatch.StartNew(); received.Count == 0 && clock.ElapsedMilliseconds < 10000; Thread.Sleep(20))
        {
            foreach (var client in clients) client.PollEvents();
            // Client 0 sends once, as soon as both ids have arrived; after that sent stays true.
            if (ids.Count == 2 && !sent) clients[0].FirstPeer.Send(writer, DeliveryMethod.ReliableOrdered);
            sent = ids.Count == 2;
        }

        foreach (var client in clients) client.Stop();
        Assert.Equal(new byte[] {1, 2}, ids.OrderBy(id => id));
        // Ids start at 1, and the user data comes back as "0hello".
        Assert.Equal("0hello", received.FirstOrDefault());
    }

    [Fact]
    public void NetworkServer_RelaysTwoClientsMoves()
    {
        using var server = RunningProgram.Example("server");
        server.WaitFor("Activate");
        using var a = RunningProgram.Example("client", "localhost:8900");
        using var b = RunningProgram.Example("client", "localhost:8900");
        a.WaitFor("OnConnectedToSession");
        b.WaitFor("OnConnectedToSession");
        a.Type("spawn");
        // The player id is the last word of the spawn message.
        string player = a.WaitFor("Spawn local player").Split(' ').Last();
        b.WaitFor("playerJoined " + player);
        a.Type("move 4 5 6");
        // Asks b for its status repeatedly until a's move shows, printed with two decimals.
        b.Until("status", "Player " + player + " at (4.00, 5.00, 6.00)");
    }

    [Fact]
    public void Client_ReportsBadAddress_ReconnectsAfterDrop_QuitsInBatchMode()
    {
        using (var bad = RunningProgram.Example("client", "nowhere"))
        {
            // An unparsable address is reported; leaving the using block ends the process.
            bad.WaitFor("Could not parse relay server address: nowhere");
        }

        var (relay, a, b) = Session(8911);
        using (relay)
        using (a)
        using (b)
        {
            // Lines before seen are ignored, so the earlier Connected status cannot satisfy the
            // waits after the drop.
            int seen = a.Count;
            a.Type("drop");
            a.WaitFor("ConnectionStatusChanged NotConnected", seen);
            a.WaitFor("Peer connected", seen);
            a.WaitFor("ConnectionStatusChanged Connected", seen);

            using var batch = RunningProgram.Example("client", "localhost:8911", "-batchmode");
            batch.WaitFor("Peer connected");
            batch.Type("drop");
            // In batch mode, dropping the connection should end the program.
            Assert.True(batch.Exited);
        }
    }

    [Fact]
    public void Clients_JoinSessionWithSessionEventsStatusAndTimeSync()
    {
        var (relay, a, b) = Session(8912);
        using (relay)
        using (a)
        using (b)
        {
            b.WaitFor("OnConnectedToSession player 2 players 1,2");
            a.WaitFor("sessionReady");
            a.WaitFor("ConnectionStatusChanged Connected");
            // The account line holds exactly two comma-separated fields.
            Assert.Equal(2, a.WaitFor(",account").Split(',').Length);
            Thread.Sleep(1100);
            int seen = b.Count;
            b.Until("status", "TimeSyncDone True");
            // The first IN line after the time-sync wait must not show zero.
            Assert.DoesNotContain("IN: 0 ", b.WaitFor("IN: ", seen));
            b.WaitFor("ConnectionStatus Connected");
            b.WaitFor("Session 1");
        }
    }

    [Fact]
    public void Clients_ReplicateMovesAndObjectsToNewcomer_AndAnswerRaceResult()
    {
        var (relay, a, b) = Session(8913);
        using (relay)
        using (a)
        using (b)
        {
            b.WaitFor("playerJoined 1");
            b.Type("spawn");
            b.Type("create");
            a.WaitFor("playerJoined 2");
            b.Type("move 7 8 9");
            a.Until("status", "Player 2 at (7.00, 8.00, 9.00)");
            // 33554435 equals (2 << 24) | 3, an id owned by player 2.
            a.WaitFor("PositionSync 33554435 (2)    Box(Clone)");
            b.Type("status");
            b.WaitFor("Player 1 at (1.00, 2.00, 3.00)");

            b.Type("race 1 3");
            // The race command from b should be answered with a rank update.
            b.WaitFor("RankUpdatePacket 2");

            // A newcomer still gets the owner's later objects when an earlier one was destroyed by another player
            b.Type("create");
            a.Until("status", "PositionSync 33554437 (2)    Box(Clone)");
            // Player a destroys b's earlier box before newcomer c joins.
            a.Type("destroy 33554435");
            using var c = Joining(8913);
            // c must still get owner 2's later box, 33554437, which is (2 << 24) | 5.
            c.Until("status", "PositionSync 33554437 (2)    Box(Clone)");
        }
    }

    [Fact]
    public void Client_LeavesSession_FirstPlayerTakesItsTransferrableObject()
    {
        var (relay, a, b) = Session(8914);
        using (relay)
        using (a)
        using (b)
        {
            b.Type("spawn");
            b.Type("create");
            a.WaitFor("playerJoined 2");
            b.Type("leave");
            a.WaitFor("playerLeft 2");
            // b's box keeps its id but now shows owner 1.
            a.Until("status", "PositionSync 33554435 (1)    Box(Clone)");
            // The status no longer lists player 2's object.
            Assert.DoesNotContain("2: Player(Clone)", a.WaitFor("Player 1 at"));
        }
    }
}
