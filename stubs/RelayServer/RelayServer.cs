// Stand-in for the game's relay/matchmaking and backend server, another program than this project:
// matches peers into sessions on FindSession, answers ConnectInfo, sends SessionUpdated, SessionReady and Bye,
// forwards every other packet to the other members of the sender's session, and answers a RaceFinishedPacket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;

// The packets the server reads or writes: same names, properties and order as the game's, so their LiteNetLib type hashes match
public class Network
{
    public class ConnectInfo
    {
        public byte playerId { get; set; }
        public byte[] players { get; set; }
        public int serverTime { get; set; }
        public int sessionCreateTime { get; set; }
        public int sessionId { get; set; }
    }

    public class Bye
    {
        public byte playerId { get; set; }
    }

    public class SessionReady
    {
        public long timestamp { get; set; }
    }

    public class SessionUpdated
    {
        public string[] ids { get; set; }
    }

    public class FindSession
    {
        public string gameId { get; set; }
        public string playerId { get; set; }
        public string filter { get; set; }
        public int minPlayers { get; set; }
        public int maxPlayers { get; set; }
        public int joinWindow { get; set; }
        public int sessionId { get; set; }
        public string gameMode { get; set; }
        public string level { get; set; }
    }

    public class LeaveSessionPacket
    {
        public byte playerId { get; set; }
    }

    public class RaceFinishedPacket
    {
        public byte numPlayers { get; set; }
        public byte[] defeatedPlayers { get; set; }
    }

    public class RankUpdatePacket
    {
        public int rankDelta { get; set; }
    }
}

public class Session
{
    public int id;
    public Network.FindSession find;
    public int createTime;
    public bool ready;
    public readonly Dictionary<NetPeer, (byte playerId, string account)> members = new Dictionary<NetPeer, (byte, string)>();
}

public static class RelayServer
{
    private static readonly NetPacketProcessor packets = new NetPacketProcessor();
    private static readonly List<Session> sessions = new List<Session>();
    private static readonly Dictionary<NetPeer, Session> sessionOf = new Dictionary<NetPeer, Session>();
    private static int nextSessionId = 1;

    private static int Now => (int) DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8900;
        string key = args.Length > 1 ? args[1] : "sharedkey";
        var listener = new EventBasedNetListener();
        var manager = new NetManager(listener);
        var handled = new[] {Hash(new Network.FindSession()), Hash(new Network.LeaveSessionPacket()), Hash(new Network.RaceFinishedPacket {defeatedPlayers = new byte[0]})};

        listener.ConnectionRequestEvent += request => request.AcceptIfKey(key);
        listener.PeerConnectedEvent += peer => Console.WriteLine("Peer connected: " + peer);
        listener.PeerDisconnectedEvent += (peer, info) =>
        {
            Console.WriteLine("Peer disconnected: " + peer + " - " + info.Reason);
            Leave(peer);
        };
        listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
        {
            if (handled.Contains(reader.PeekULong()))
            {
                packets.ReadAllPackets(reader, peer);
            }
            else if (sessionOf.TryGetValue(peer, out Session session))
            {
                foreach (NetPeer other in session.members.Keys.Where(other => other != peer))
                {
                    other.Send(reader.RawData, reader.UserDataOffset, reader.UserDataSize, method);
                }
            }
        };

        packets.Subscribe<Network.FindSession, NetPeer>(Find, () => new Network.FindSession());
        packets.Subscribe<Network.LeaveSessionPacket, NetPeer>((packet, peer) => Leave(peer), () => new Network.LeaveSessionPacket());
        packets.Subscribe<Network.RaceFinishedPacket, NetPeer>((packet, peer) => Send(peer, new Network.RankUpdatePacket {rankDelta = packet.defeatedPlayers.Length}),
            () => new Network.RaceFinishedPacket());

        manager.Start(port);
        Console.WriteLine("Relay server listening on port " + port);
        while (manager.IsRunning)
        {
            manager.PollEvents();
            foreach (Session session in sessions.Where(s => !s.ready && Now > s.createTime + s.find.joinWindow && s.members.Count >= s.find.minPlayers).ToArray())
            {
                Ready(session);
            }

            Thread.Sleep(15);
        }
    }

    private static void Find(Network.FindSession find, NetPeer peer)
    {
        Leave(peer);
        Session session = sessions.FirstOrDefault(s => s.members.Count < s.find.maxPlayers && (find.sessionId >= 0
            ? s.id == find.sessionId
            : s.find.gameId == find.gameId && s.find.gameMode == find.gameMode && s.find.level == find.level && s.find.filter == find.filter));
        if (session == null)
        {
            session = new Session {id = nextSessionId++, find = find, createTime = Now};
            sessions.Add(session);
        }

        byte playerId = 1;
        while (session.members.Values.Any(member => member.playerId == playerId))
        {
            playerId++;
        }

        session.members[peer] = (playerId, find.playerId);
        sessionOf[peer] = session;
        Console.WriteLine("Session " + session.id + ": player " + playerId + " (" + find.playerId + ") joined");
        Send(peer, new Network.ConnectInfo
        {
            playerId = playerId, players = session.members.Values.Select(member => member.playerId).ToArray(), serverTime = Now,
            sessionCreateTime = session.createTime, sessionId = session.id
        });
        SendToSession(session, new Network.SessionUpdated {ids = session.members.Values.Select(member => member.account).ToArray()});
        if (session.members.Count >= session.find.maxPlayers)
        {
            Ready(session);
        }
    }

    private static void Ready(Session session)
    {
        if (!session.ready)
        {
            session.ready = true;
            Console.WriteLine("Session " + session.id + " ready");
            SendToSession(session, new Network.SessionReady {timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()});
        }
    }

    private static void Leave(NetPeer peer)
    {
        if (sessionOf.Remove(peer, out Session session))
        {
            byte playerId = session.members[peer].playerId;
            session.members.Remove(peer);
            Console.WriteLine("Session " + session.id + ": player " + playerId + " left");
            SendToSession(session, new Network.Bye {playerId = playerId});
            if (session.members.Count == 0)
            {
                sessions.Remove(session);
            }
        }
    }

    private static void SendToSession<T>(Session session, T packet) where T : class, new()
    {
        foreach (NetPeer member in session.members.Keys)
        {
            Send(member, packet);
        }
    }

    private static void Send<T>(NetPeer peer, T packet) where T : class, new()
    {
        peer.Send(Write(packet), DeliveryMethod.ReliableOrdered);
    }

    private static NetDataWriter Write<T>(T packet) where T : class, new()
    {
        var writer = new NetDataWriter();
        packets.Write(writer, packet);
        return writer;
    }

    private static ulong Hash<T>(T packet) where T : class, new()
    {
        return BitConverter.ToUInt64(Write(packet).Data, 0);
    }
}
