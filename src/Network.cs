/*
 * Runs the game's networking as a single MonoBehaviour, with most static members reaching one
 * instance that Awake sets. Awake registers prefab and vector types, attaches to the current
 * NetworkScene, and starts a LiteNetLib server or client according to mode. Clients connect to a
 * relay through ConnectToServer and the Connect coroutine, and retry after a disconnect or network
 * error. The server forwards each incoming packet to every other peer. Clients go through
 * ConnectInfo, then HelloPacket, then HelloPacketAck before session packets reach subscribers.
 * LateUpdate drives each frame: it sends scene updates, polls events so all handlers run there,
 * and measures throughput.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class Network : MonoBehaviour
{
    /// <summary>
    /// Local starts no NetManager in Awake, IsRelayConnected treats it as always connected, and
    /// FindGameSession answers at once. PeerToPeer gets a time-based player id in FindScene.
    /// </summary>
    public enum NetworkMode
    {
        Local,
        Client,
        Server,
        PeerToPeer,
    }

    /// <summary>
    /// UpdateRequired is never produced in this class; it only passes through ConnectionStatus from
    /// the server link status.
    /// </summary>
    public enum NetworkConnectionStatus
    {
        NotConnected,
        Connected,
        UpdateRequired,
    }

    /// <summary>
    /// Signature for SubscribePacket handlers; the delivery method passed is the one of the packet
    /// currently being read.
    /// </summary>
    public delegate void ReceivePacketDelegate(object packet, DeliveryMethod deliveryMethod);

    public delegate void SessionConnectedDelegate(bool connected, byte[] players);

    /// <summary>
    /// Written just before ReadAllPackets in the receive handler, so it is meaningful only while
    /// that call runs.
    /// </summary>
    private DeliveryMethod currentPacketDeliveryMethod;

    /// <summary>
    /// Like most static accessors here, this reads the singleton without a null check, so it needs
    /// Awake to have run.
    /// </summary>
    public static NetworkMode Mode
    {
        get => instance.mode;
        set => instance.mode = value;
    }

    private NetManager netManager;
    private EventBasedNetListener eventListener;
    /// <summary>
    /// Awake replaces this with a fresh processor, so subscriptions made before Awake are lost.
    /// </summary>
    public static NetPacketProcessor packets = new NetPacketProcessor();
    public NetworkMode mode;
    private string serverAddress = "localhost";
    private int port = 8900;
    public string sharedKey = "sharedkey";
    /// <summary>
    /// 0 means no id yet: LateUpdate sends no scene updates and SpawnLocalPlayer refuses to spawn.
    /// Being static, it outlives the instance, so PeerToPeer keeps the first id it picks.
    /// </summary>
    public static byte playerId = 0;
    public static string SharedKey => instance?.sharedKey;
    /// <summary>
    /// Stays -1 unless Awake registers playerPrefab; SpawnLocalPlayer checks it with
    /// Prefabs.IsValid.
    /// </summary>
    private int playerPrefabId = -1;
    public GameObject playerPrefab;
    public GameObject[] gamePrefabs;
    private NetworkPrefabs prefabs = new NetworkPrefabs();
    public static NetworkPrefabs Prefabs => instance.prefabs;
    public bool enableSmoothing;
    public static bool EnableSmoothing => instance != null && instance.enableSmoothing;
    /// <summary>
    /// Copied into the NetManager every LateUpdate; 0 turns loss simulation off.
    /// </summary>
    [Header("Simulate Packet Loss (%)")] [Range(0, 100)]
    public int packetLoss;

    /// <summary>
    /// latency is the shortest simulated delay and latency + jitter the longest; latency 100 with
    /// jitter 50 gives delays from 100 to 150 ms, and both at 0 turn simulation off.
    /// </summary>
    [Header("Simulate Latency (milliseconds)")] [Range(0, 500)]
    public int latency;

    [Range(0, 500)]
    public int jitter;


    private NetworkScene scene;

    public static NetworkScene Scene => instance?.scene;
    public static int PlayerPrefabId
    {
        get => instance.playerPrefabId;
        set => instance.playerPrefabId = value;
    }

    /// <summary>
    /// Sent by a client once it has its ConnectInfo; each receiver answers with a HelloPacketAck
    /// and sends its owned objects to the sender.
    /// </summary>
    private class HelloPacket
    {
        public byte playerId { get; set; }
    }

    /// <summary>
    /// targetPlayer names the player who sent the HelloPacket; receivers keep an ack only when it
    /// is addressed to them.
    /// </summary>
    private class HelloPacketAck
    {
        public byte targetPlayer { get; set; }
        public byte playerId { get; set; }
    }

    /// <summary>
    /// Carries the assigned player id, the ids already in the session and the clock values from
    /// which the session time offset is derived.
    /// </summary>
    public class ConnectInfo
    {
        public byte playerId { get; set; }
        public byte[] players { get; set; }
        public int serverTime { get; set; }
        public int sessionCreateTime { get; set; }
        public int sessionId { get; set; }
    }

    /// <summary>
    /// Handled only while in a session: the player is removed from the scene and their acks are
    /// dropped, so IsHelloSequenceCompleted turns false for them.
    /// </summary>
    private class Bye
    {
        public byte playerId { get; set; }
    }

    private class SessionReady
    {
        public long timestamp { get; set; }
    }

    private class SessionUpdated
    {
        public string[] ids { get; set; }
    }

    /// <summary>
    /// Built by FindGameSession with gameId set to sharedKey and sessionId defaulting to -1.
    /// </summary>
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

    /// <summary>
    /// Holds acks from both directions: ones received addressed to this player, and ones recorded
    /// after answering a peer's hello. Both store the remote player in playerId, which
    /// IsHelloSequenceCompleted searches.
    /// </summary>
    private List<HelloPacketAck> helloPacketAcks = new List<HelloPacketAck>();

    public void Awake()
    {
        Debug.Log("Awake");
        // Set first because everything below, and every static accessor, goes through instance.
        instance = this;
        packets = new NetPacketProcessor();
        eventListener = new EventBasedNetListener();
        netManager = new NetManager(eventListener) {EnableStatistics = true};

        // Lets packet classes carry Vector2, Vector3 and Quaternion fields; registration happens
        // before any handler subscribes packet classes.
        packets.RegisterNestedType(
            (writer, vector) => NetworkUtils.Put(writer, vector),
            reader => NetworkUtils.GetVector2(reader)
        );
        packets.RegisterNestedType(
            (writer, vector) => NetworkUtils.Put(writer, vector),
            reader => NetworkUtils.GetVector3(reader)
        );
        packets.RegisterNestedType(
            (writer, quaternion) => NetworkUtils.Put(writer, quaternion),
            reader => NetworkUtils.GetQuaternion(reader)
        );

        // Every scene load reattaches to that scene's NetworkScene.
        SceneManager.sceneLoaded += SceneChanged;

        // The player prefab is registered before the game prefabs, which follow in array order.
        if (playerPrefab != null)
        {
            playerPrefabId = prefabs.RegisterPrefab(playerPrefab);
        }

        foreach (GameObject prefab in gamePrefabs)
        {
            prefabs.RegisterPrefab(prefab);
        }

        // Runs before the network starts, so playerId and scene ownership are set before any
        // packet is polled.
        FindScene();

        // Client mode only starts the NetManager here; connecting waits for ConnectToServer.
        if (mode == NetworkMode.Server)
        {
            StartServer();
        }
        else if (mode == NetworkMode.Client)
        {
            StartClient();
        }
    }

    public static void ConnectToServer(string address)
    {
        instance?.InitializeRelay(address);
    }

    public void InitializeRelay(string address)
    {
        string[] split = address.Split(':');
        if (split.Length != 2)
        {
            Debug.LogError("Could not parse relay server address: " + address);
            return;
        }

        serverAddress = split[0];
        if (!int.TryParse(split[1], out port))
        {
            Debug.LogError("Could not parse relay server address: " + address);
            return;
        }
        
        StartCoroutine(Connect());
    }

    public void OnApplicationQuit()
    {
        Stop();
    }

    public void OnDestroy()
    {
        Stop();
    }

    /// <summary>
    /// Runs from both OnApplicationQuit and OnDestroy; after it, accessors that null-check instance
    /// return null or false and the others throw.
    /// </summary>
    private void Stop()
    {
        ServerLink.Instance.Shutdown();
        SceneManager.sceneLoaded -= SceneChanged;
        instance = null;
        if (netManager != null)
        {
            netManager.Stop();
        }
    }

    private void SceneChanged(Scene newScene, LoadSceneMode mode)
    {
        Debug.Log("SceneChanged");
        FindScene();
    }

    /// <summary>
    /// With no NetworkScene in the loaded scene, scene becomes null and nothing is activated.
    /// </summary>
    private void FindScene()
    {
        scene = FindObjectOfType<NetworkScene>();
        if (scene == null)
        {
            return;
        }

        scene.RegisterNetwork();

        // Local and Server always take id 1 and own the scene at once.
        if (mode == NetworkMode.Local || mode == NetworkMode.Server)
        {
            playerId = 1;
            scene.SetOwner(playerId);
        }
        else if (mode == NetworkMode.PeerToPeer)
        {
            // Assign an unique ID initially for game specific arbitration purpose, should be replaced later with session player ID
            if (playerId == 0)
            {
                // Seconds since the epoch modulo 254, plus 1, give 1 to 254; at 1000 seconds, 1000
                // % 254 = 238, so the id is 239.
                playerId = (byte) (1 + (DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds % 254));
            }
        }

        scene.Activate();
    }

    /// <summary>
    /// Attaches handlers with +=, so it must run once; StartClient and StartServer each call it.
    /// </summary>
    private void SetupEventHandlers()
    {
        netManager.UpdateTime = 0;

        // Only a server accepts connections, and only from peers presenting the same shared key.
        eventListener.ConnectionRequestEvent += request =>
        {
            if (mode == NetworkMode.Server)
            {
                request.AcceptIfKey(sharedKey);
            }
            else
            {
                request.Reject();
            }
        };

        eventListener.PeerConnectedEvent += peer =>
        {
            Debug.Log("Peer connected: " + peer);
            if (mode == NetworkMode.Server)
            {
                // Ids count up from 1 in a byte, so the 256th connection wraps the counter to 0.
                var playerId = ++serverPlayerIdCounter;
                packets.Send(peer,
                    new ConnectInfo {playerId = playerId},
                    DeliveryMethod.ReliableOrdered);
            }

            if (mode == NetworkMode.Client)
            {
                UpdateConnectionStatus();
                // After a successful connection, the next reconnect waits 2 seconds instead of
                // starting from 0.
                reconnectDelay = 2;
            }
        };

        eventListener.PeerDisconnectedEvent += (peer, disconnectInfo) =>
        {
            Debug.Log("Peer disconnected: " + peer + " - " + disconnectInfo.Reason + ", " +
                      disconnectInfo.SocketErrorCode);
            if (mode == NetworkMode.Client)
            {
                // Only remote players are removed; keys are copied first so the dictionary is not
                // being enumerated while PlayerDisconnected runs.
                helloPacketAcks.Clear();

                if (scene != null)
                {
                    var keys = new byte[scene.Players.Count];
                    scene.Players.Keys.CopyTo(keys, 0);
                    foreach (byte key in keys)
                    {
                        if (key != playerId)
                        {
                            scene.PlayerDisconnected(key);
                        }
                    }

                    connectedToSession = false;
                }

                // A headless build exits on losing the relay instead of reconnecting.
                if(Application.isBatchMode)
                {
                    Application.Quit();
                }
                
                UpdateConnectionStatus();
                // Reconnects only when no peer is still connected.
                if (instance.netManager.GetPeersCount(ConnectionState.Connected) <= 0)
                {
                    StartCoroutine(Connect());
                }
            }
        };

        eventListener.NetworkReceiveEvent += (fromPeer, dataReader, channel, deliveryMethod) =>
        {
            // Forwards the raw payload with the same delivery method to every peer except the
            // sender, then still reads the packet itself below.
            if (mode == NetworkMode.Server)
            {
                foreach (NetPeer peer in netManager.ConnectedPeerList)
                {
                    if (peer != fromPeer)
                    {
                        peer.Send(dataReader.RawData, dataReader.UserDataOffset, dataReader.UserDataSize, deliveryMethod);
                    }
                }
            }

            try
            {
                // Exceptions from any handler are logged here, so one bad packet does not break
                // event polling.
                currentPacketDeliveryMethod = deliveryMethod;
                packets.ReadAllPackets(dataReader, fromPeer);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        };
        eventListener.NetworkErrorEvent += (endPoint, socketErrorCode) =>
        {
            if (instance != null && instance.netManager != null &&
                instance.netManager.GetPeersCount(ConnectionState.Connected) <= 0)
            {
                StartCoroutine(Connect());
            }
        };

        packets.Subscribe<ConnectInfo, NetPeer>((connectInfo, peer) =>
            {
                connectedToSession = true;
                playerId = connectInfo.playerId;
                sessionId = connectInfo.sessionId;
                sessionCreateTime = connectInfo.sessionCreateTime;
                // Server seconds minus local seconds; serverTime 1000 and local 990.4 give
                // (int)9.6 = 9.
                sessionTimeOffset = (int) (connectInfo.serverTime - (DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds));
                helloPacketAcks.Clear();
                // With at most one id in players, this client is alone in the session and takes
                // ownership of the scene.
                if (connectInfo.players.Length <= 1)
                {
                    scene.SetOwner(playerId);
                }

                // Null entries list remote players before their objects arrive; SpawnLocalPlayer
                // treats a null entry as not spawned.
                foreach (byte remotePlayerId in connectInfo.players)
                {
                    if (!scene.Players.ContainsKey(remotePlayerId))
                    {
                        scene.SetPlayerObject(remotePlayerId, null);
                    }
                }

                // Starts the hello handshake; Send works now because connectedToSession was set
                // above.
                Send(new HelloPacket {playerId = playerId}, DeliveryMethod.ReliableOrdered);

                OnConnectedToSession?.Invoke(true, connectInfo.players);
            },
            () => new ConnectInfo()
        );
        packets.Subscribe<Bye, NetPeer>((packet, peer) =>
            {
                // Session packets that arrive before ConnectInfo or after LeaveGameSession are
                // dropped here and in the other session handlers.
                if (!instance.connectedToSession)
                {
                    return;
                }

                Debug.Log("Player disconnected: " + packet.playerId);
                scene.PlayerDisconnected(packet.playerId);
                helloPacketAcks.RemoveAll(obj => obj.playerId == packet.playerId);
            },
            () => new Bye()
        );

        packets.Subscribe<SessionReady>(packet =>
        {
            if (!instance.connectedToSession)
            {
                return;
            }

            Debug.Log("Session ready.");
            scene.SessionReady(packet.timestamp);
        }, () => new SessionReady());

        packets.Subscribe<SessionUpdated>(packet =>
        {
            if (!instance.connectedToSession)
            {
                return;
            }

            Debug.Log("Session updated.");
            scene.SessionUpdated(packet.ids);
        }, () => new SessionUpdated());

        packets.Subscribe<HelloPacket, NetPeer>((packet, peer) =>
        {
            if (!instance.connectedToSession)
            {
                return;
            }

            if (peer == null)
            {
                return;
            }

            Debug.Log("Hello from peer: " + peer.Address + ":" + peer.Port);
            // Owned objects go only to the newcomer; the ack goes out through the relay to
            // everyone, and other players discard it by targetPlayer.
            scene.SendOwnedToPeer(peer);

            Send(new HelloPacketAck {playerId = playerId, targetPlayer = packet.playerId}
                , DeliveryMethod.ReliableOrdered);

            helloPacketAcks.Add(new HelloPacketAck
            {
                playerId = packet.playerId,
                targetPlayer = playerId
            });
        }, () => new HelloPacket());

        packets.Subscribe<HelloPacketAck, NetPeer>((packet, peer) =>
        {
            // The relay forwards acks meant for other players too, so those are discarded here.
            if (packet.targetPlayer != playerId) return;
            helloPacketAcks.Add(packet);
            Debug.Log("Got hello packet ack from: " + packet.playerId);
        }, () => new HelloPacketAck());
    }

    private void StartClient()
    {
        SetupEventHandlers();
        netManager.Start();

        // Starting at 0 makes the first Connect attempt immediate.
        reconnectDelay = 0;
    }

    public static void DisconnectRelay()
    {
        if (instance != null)
        {
            instance.netManager.DisconnectAll();
        }
    }

    /// <summary>
    /// Does nothing if already connected or if an attempt is pending. Otherwise it waits
    /// reconnectDelay seconds, so successive retries wait 0, 1, 2, 3, 4, 4 seconds.
    /// </summary>
    private IEnumerator Connect()
    {
        if (IsRelayConnected)
        {
            Debug.Log("Relay already connected");
            yield break;
        }

        if(netManager.GetPeersCount(ConnectionState.Outgoing) > 0)
        {
            yield break;
        }
        
        yield return new WaitForSecondsRealtime(reconnectDelay);
        reconnectDelay = Mathf.Clamp(reconnectDelay + 1, 0, 4);
        try
        {
            // An exception from Connect is logged and this coroutine ends without retrying.
            netManager.Connect(serverAddress, port, sharedKey);
        }
        catch (Exception e)
        {
            Debug.Log("Error connecting: " + e.Message);
        }

        Debug.Log("Connecting to " + serverAddress + ":" + port);
    }

    private void StartServer()
    {
        SetupEventHandlers();
        // Listens on port, 8900 unless InitializeRelay changed it.
        netManager.Start(port); /* Start server on specified port*/
    }

    /// <summary>
    /// Only the server increments this; its first peer gets id 1.
    /// </summary>
    private byte serverPlayerIdCounter;

    /// <summary>
    /// Set by ConnectInfo and cleared by LeaveGameSession and, when a scene exists, by a relay
    /// disconnect; it gates Send, SubscribePacket dispatch and the session handlers.
    /// </summary>
    private bool connectedToSession;

    private int reconnectDelay;

    private int sessionId;
    /// <summary>
    /// In Local mode, seconds after sessionCreateTime before LateUpdate fires SessionReady; set to
    /// -1 once fired so it fires once.
    /// </summary>
    private int sessionJoinWindow;
    private int sessionTimeOffset;
    private int sessionCreateTime;

    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static SessionConnectedDelegate OnConnectedToSession;

    public static int SessionId => instance.sessionId;
    public static int SessionCreateTime => instance.sessionCreateTime;
    /// <summary>
    /// SessionTime uses the relay session's offset, while Time uses the ServerAPI offset; both
    /// count from the Unix epoch.
    /// </summary>
    public static int SessionTime => (int) (DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds + instance.sessionTimeOffset);
    public static long SessionTimeMilliseconds => (long) (DateTime.UtcNow.Subtract(UnixEpoch).TotalMilliseconds + instance.sessionTimeOffset * 1000L);
    public static int Time => (int) (DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds + ServerAPI.TimeOffsetSeconds);
    public static long TimeMilliseconds => (long) (DateTime.UtcNow.Subtract(UnixEpoch).TotalMilliseconds + ServerAPI.TimeOffset);
    public static bool IsTimeSyncDone => ServerAPI.IsTimeSyncDone;

    /// <summary>
    /// With Time = 90000, Day is 1 and DayTimeLeft is 86400 - 3600 = 82800.
    /// </summary>
    public static int Day => Time / 86400;
    public static int DayTimeLeft => 86400 - (Time % 86400);

    public static void FindGameSession(string filter, string gameMode, string level, int minNumPlayers, int maxNumPlayers, int joinWindow, string playerId, int sessionId = -1)
    {
        instance.sessionJoinWindow = joinWindow;
        // Local mode reports a session at once containing only the local player, and LateUpdate
        // later fires SessionReady after joinWindow seconds.
        if (Mode == NetworkMode.Local)
        {
            instance.sessionCreateTime = Time;
            instance.sessionTimeOffset = 0;
            OnConnectedToSession?.Invoke(true, new[] {Network.playerId});
            return;
        }

        // Dropped without notice when no peer is connected.
        SendToServer(
            new FindSession()
            {
                gameId = instance.sharedKey, filter = filter, gameMode = gameMode, level = level, minPlayers = minNumPlayers, maxPlayers = maxNumPlayers, playerId = playerId,
                joinWindow = joinWindow, sessionId = sessionId
            }, DeliveryMethod.ReliableOrdered);
    }

    public static bool IsConnectedToSession => instance != null && instance.connectedToSession;

    public static void LeaveGameSession()
    {
        // The flag is cleared right after sending, so later session packets are ignored and a
        // second call sends nothing.
        if (instance.connectedToSession)
        {
            SendToServer(new LeaveSessionPacket {playerId = Network.playerId}, DeliveryMethod.ReliableOrdered);
            instance.connectedToSession = false;
        }
    }

    public static GameObject SpawnLocalPlayer(
        Vector3? position = null,
        Quaternion? rotation = null,
        NetworkPrefabs.SerializeGenerated serialize = null)
    {
        if (playerId == 0)
        {
            Debug.LogError("Not connected to session, playerId = 0");
            return null;
        }
        
        if (Scene == null)
        {
            Debug.LogError("NetworkScene not found");
            return null;
        }
        
        Debug.Log("Spawn local player: " + playerId);
        // Reports an unregistered or unset player prefab, including the -1 left when playerPrefab
        // was null.
        if (!Prefabs.IsValid(PlayerPrefabId))
        {
            Debug.Log("Invalid player prefab: " + PlayerPrefabId);
            return null;
        }

        // A null entry, as left by the ConnectInfo handler, still counts as not spawned.
        if (Scene.Players.ContainsKey(playerId) && Scene.Players[playerId] != null)
        {
            Debug.LogError("Player already spawned!");
            return null;
        }

        // Without a position, the scene chooses the player's spawn point; rotation defaults to
        // identity.
        return Scene.Instantiate(playerId, PlayerPrefabId, position ?? Scene.GetPlayerSpawnPosition(playerId), rotation ?? Quaternion.identity, null, 0,
            serializeParameters: serialize);
    }

    public static string DebugText()
    {
        // Unity's bool conversion also treats a destroyed instance or scene as missing.
        if (!instance || !instance.scene)
        {
            return string.Empty;
        }

        // bytesIn and bytesOut are bytes per second measured in LateUpdate.
        var text = "Frame=" + instance.scene.Frame +
                   "\nIN: " + instance.bytesIn + "  OUT: " + instance.bytesOut + "\n\nPlayer: " + playerId +
                   "\nPeers connected: " + instance.netManager.ConnectedPeerList.Count + "\n";
        foreach (var peer in instance.netManager.ConnectedPeerList)
        {
            text += peer.Address + " --- Ping: " + peer.Ping;
        }

        return text;
    }

    public static int Ping
    {
        get
        {
            // For a client the relay is its only peer, so this is relay ping; 0 with no peer.
            if (instance.netManager.ConnectedPeerList.Count > 0)
            {
                return instance.netManager.ConnectedPeerList[0].Ping;
            }
            else
            {
                return 0;
            }
        }
    }

    private long bytesInPrev;
    private long bytesOutPrev;
    private float bytesIn;
    private float bytesOut;
    private float statsTimer;

    public void LateUpdate()
    {
        if (netManager == null)
        {
            return;
        }

        // Simulation settings are applied every frame, so inspector changes take effect while
        // running.
        var minLatency = latency;
        var maxLatency = latency + jitter;
        netManager.SimulateLatency = maxLatency > 0;
        netManager.SimulationMinLatency = minLatency;
        netManager.SimulationMaxLatency = maxLatency;
        netManager.SimulatePacketLoss = packetLoss > 0;
        netManager.SimulationPacketLossChance = packetLoss;

        // Scene state goes out before incoming events are handled for this frame.
        if (playerId != 0 && scene != null)
        {
            scene.SendUpdate();
        }

        // All listener and packet handlers run inside this call; without it no packet is
        // processed.
        netManager.PollEvents();

        statsTimer += UnityEngine.Time.deltaTime;
        // Averages over the real elapsed time: 3000 bytes received over 1.02 seconds give about
        // 2941 bytes per second.
        if (statsTimer > 1.0f)
        {
            bytesIn = (netManager.Statistics.BytesReceived - bytesInPrev) / statsTimer;
            bytesOut = (netManager.Statistics.BytesSent - bytesOutPrev) / statsTimer;
            bytesInPrev = netManager.Statistics.BytesReceived;
            bytesOutPrev = netManager.Statistics.BytesSent;
            statsTimer = 0.0f;
        }

        // Fires only in Local mode and only once, since sessionJoinWindow becomes -1.
        if (mode == NetworkMode.Local && sessionJoinWindow > 0 && SessionTime > sessionCreateTime + sessionJoinWindow)
        {
            sessionJoinWindow = -1;
            scene.SessionReady(SessionTime);
        }
    }

    /// <summary>
    /// Unlike Send, works outside a session, which FindGameSession and LeaveGameSession need.
    /// </summary>
    public static void SendToServer<T>(T packet, DeliveryMethod method) where T : class, new()
    {
        if (instance.netManager.GetPeersCount(ConnectionState.Connected) > 0)
        {
            packets.Send(instance.netManager, packet, method);
        }
    }

    /// <summary>
    /// Sends to every connected peer, which for a client is the relay; out of session the packet is
    /// dropped.
    /// </summary>
    public static void Send<T>(T packet, DeliveryMethod method) where T : class, new()
    {
        if (instance.connectedToSession)
        {
            if (instance.netManager.GetPeersCount(ConnectionState.Connected) > 0)
            {
                packets.Send(instance.netManager, packet, method);
            }
        }
    }
    
    /// <summary>
    /// Keyed by packet type so several handlers can share one type.
    /// </summary>
    private readonly Dictionary<Type, List<ReceivePacketDelegate>> packetHandlers =
        new Dictionary<Type, List<ReceivePacketDelegate>>();

    /// <summary>
    /// Besides storing the delegate, each call subscribes a dispatcher for T that reads the list at
    /// receive time and skips packets outside a session.
    /// </summary>
    public static void SubscribePacket<T>(ReceivePacketDelegate receivePacketDelegate) where T : class, new()
    {
        if (instance.packetHandlers.TryGetValue(typeof(T), out var handlers))
        {
            handlers.Add(receivePacketDelegate);
        }
        else
        {
            instance.packetHandlers[typeof(T)] = new List<ReceivePacketDelegate>() {receivePacketDelegate};
        }
        
        packets.Subscribe<T, NetPeer>((T packet, NetPeer peer) =>
        {
            if (!instance.connectedToSession) return;
            if (instance.packetHandlers.TryGetValue(typeof(T), out var handlers))
            {
                foreach (var packetDelegate in handlers)
                {
                    packetDelegate(packet, instance.currentPacketDeliveryMethod);
                }
            }
        }, () => new T());
    }

    /// <summary>
    /// Removing the last delegate leaves an empty list, so packets of T are still read and then
    /// dropped.
    /// </summary>
    public static void UnsubscribePacket<T>(ReceivePacketDelegate receivePacketDelegate)
    {
        if (instance == null)
        {
            return;
        }

        if (instance.packetHandlers.TryGetValue(typeof(T), out var handlers))
        {
            handlers.Remove(receivePacketDelegate);
        }
    }

    private static Network instance = null;

    public delegate void ConnectionStatusDelegate(NetworkConnectionStatus status);

    public static ConnectionStatusDelegate ConnectionStatusChanged;
    /// <summary>
    /// Starts at NotConnected, so the first change to any other status is signalled.
    /// </summary>
    private NetworkConnectionStatus prevSignaledConnectionStatus = NetworkConnectionStatus.NotConnected;

    /// <summary>
    /// Listeners hear only changes; relay connect and disconnect both call this.
    /// </summary>
    public static void UpdateConnectionStatus()
    {
        NetworkConnectionStatus status = ConnectionStatus;
        if (status != instance.prevSignaledConnectionStatus)
        {
            instance.prevSignaledConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(status);
        }
    }

    /// <summary>
    /// True once an ack for that player was exchanged in either direction.
    /// </summary>
    public static bool IsHelloSequenceCompleted(byte playerId)
    {
        return instance.helloPacketAcks.FindIndex(obj => obj.playerId == playerId) != -1;
    }

    public static NetworkConnectionStatus ConnectionStatus 
    {
        get 
        { 
            // A connected server link yields Connected only if the relay is connected too; any
            // other link status is returned as is.
            if (ServerAPI.Instance == null)
            {
                return NetworkConnectionStatus.NotConnected;
            }

            return ServerAPI.Instance.ServerLinkConnectionStatus == NetworkConnectionStatus.Connected ? IsRelayConnected ? NetworkConnectionStatus.Connected : NetworkConnectionStatus.NotConnected : ServerAPI.Instance.ServerLinkConnectionStatus;
        }
    }

    /// <summary>
    /// Local mode counts as connected without any peer.
    /// </summary>
    private static bool IsRelayConnected => Mode == NetworkMode.Local || instance.netManager.GetPeersCount(ConnectionState.Connected) > 0;

    public static float MaxPredictionTime = 0.15f;

    private readonly List<byte> localBotPlayers = new List<byte>();
    /// <summary>
    /// Returns a copy, so callers cannot alter the list; null without an instance.
    /// </summary>
    public static byte[] LocalBotPlayers => instance?.localBotPlayers?.ToArray();

    public static void AddLocalBot(byte localPlayerId)
    {
        instance?.localBotPlayers.Add(localPlayerId);
    }

    public static void RemoveLocalBot(byte localPlayerId)
    {
        instance?.localBotPlayers.Remove(localPlayerId);
    }

    /// <summary>
    /// True for the lowest player id: keys {3, 5, 7} make only 3 first. With no scene or players,
    /// every id counts as first.
    /// </summary>
    public static bool IsFirstPlayer(byte playerId)
    {
        var playerKeys = instance?.scene?.Players.Keys;
        if (playerKeys?.Count > 0)
        {
            byte leastId = 255;
            foreach (var key in playerKeys)
            {
                if (key < leastId)
                {
                    leastId = key;
                }
            }

            return playerId == leastId;
        }
        
        return true;
    }   
    
    /// <summary>
    /// Counts local bots as well as the local human player.
    /// </summary>
    public static bool IsLocalPlayer(byte playerId)
    {
        return playerId == Network.playerId || instance.localBotPlayers.Contains(playerId);
    }

    public static bool IsLocalHumanPlayer(byte playerId)
    {
        return playerId == Network.playerId;
    }
    
    public static bool IsLocalBotPlayer(byte playerId)
    {
        return instance.localBotPlayers.Contains(playerId);
    }
}
