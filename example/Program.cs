// The host's part, which Unity and a scene file do for the game: builds the scene's objects, sets their
// fields while they are inactive, activates them, then runs the frame loop and takes one command a line.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// The game prefabs' component: syncs its position
public class PositionSync : NetworkComponent
{
    /// <summary>
    /// Last position written by Serialize or read from the network; Update compares the transform
    /// with it.
    /// </summary>
    private Vector3 sent;

    public void Update()
    {
        // The comparison is exact, so any change since the last sent or received value counts,
        // however small.
        if (!transform.position.Equals(sent))
        {
            // This only raises the flag; sent changes only in Serialize, so the flag is set again
            // every frame until that write happens.
            networkBitsDirty = 1;
        }
    }

    public override void SerializeCreate(NetDataWriter writer) => NetworkUtils.Put(writer, transform.position);

    /// <summary>
    /// Setting sent along with the position keeps the next Update from treating the received value
    /// as a local change to send back.
    /// </summary>
    public override void DeserializeCreate(NetDataReader reader) => transform.position = sent = NetworkUtils.GetVector3(reader);

    public override void Serialize(NetDataWriter writer)
    {
        sent = transform.position;
        NetworkUtils.Put(writer, sent);
    }

    /// <summary>
    /// The sender byte is ignored; as at creation, sent follows the received value.
    /// </summary>
    public override void Deserialize(NetDataReader reader, byte sender) => transform.position = sent = NetworkUtils.GetVector3(reader);
}

public static class Program
{
    /// <summary>
    /// Set by StartNetwork and copied by the create command, so it is null until the network has
    /// started.
    /// </summary>
    public static GameObject gamePrefab;
    /// <summary>
    /// The last object made by create, which destroy removes when it is given no id.
    /// </summary>
    private static GameObject created;

    // What the level's scene file holds: two spawn points and the NetworkScene
    public static NetworkScene BuildScene()
    {
        for (int i = 0; i < 2; i++)
        {
            // Two Respawn-tagged points, at x = 0 and x = 10.
            new GameObject("Spawn" + i) {tag = "Respawn"}.transform.position = new Vector3(10 * i, 0, 0);
        }

        var scene = new GameObject("NetworkScene").AddComponent<NetworkScene>();
        scene.playerJoined = (id, player, isNew) => Console.WriteLine("playerJoined " + id + " new=" + isNew);
        scene.playerLeft = (id, player) => Console.WriteLine("playerLeft " + id);
        scene.sessionReady = timestamp => Console.WriteLine("sessionReady " + timestamp);
        scene.sessionUpdated = ids => Console.WriteLine("sessionUpdated " + string.Join(",", ids));
        return scene;
    }

    // A prefab is an asset: inactive, kept across scene loads
    private static GameObject Prefab(string name, bool transferrable)
    {
        var prefab = new GameObject(name);
        // The prefab is deactivated before the component is added, so PositionSync never wakes on
        // the prefab itself, only on its copies.
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        prefab.AddComponent<PositionSync>().allowOwnershipTransfer = transferrable;
        return prefab;
    }

    // The objects that stay across levels: Network, and in client mode ServerAPI pointed at the same server
    public static GameObject StartNetwork(Network.NetworkMode mode, string server)
    {
        var gameObject = new GameObject("Network");
        // The object stays inactive until every field is set: the activation at the end is what
        // wakes ServerAPI and Network, so they already see serverAddress, mode and the prefabs.
        gameObject.SetActive(false);
        Object.DontDestroyOnLoad(gameObject);
        if (mode == Network.NetworkMode.Client)
        {
            gameObject.AddComponent<ServerAPI>().serverAddress = server;
        }

        var network = gameObject.AddComponent<Network>();
        network.mode = mode;
        network.playerPrefab = Prefab("Player", false);
        network.gamePrefabs = new[] {gamePrefab = Prefab("Box", true)};
        gameObject.SetActive(true);
        if (mode == Network.NetworkMode.Client)
        {
            Network.ConnectToServer(server);
        }

        return gameObject;
    }

    public static void Command(string line)
    {
        // Runs of spaces count as one, so 'move  1 2' gives move, 1 and 2.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Gives the word at that index as an int, or the default when the line is shorter: for
        // 'find 2', Arg(1, 1) is 2 and Arg(2, 4) is 4. A word that is not a number throws, and
        // Main reports it.
        int Arg(int index, int value) => words.Length > index ? int.Parse(words[index]) : value;
        NetworkScene scene = Network.Scene;
        // An empty line gives null, which matches no case, so nothing happens.
        switch (words.FirstOrDefault())
        {
            case "find":
                // The account name carries the process id, so two processes on one machine present
                // different accounts.
                Network.FindGameSession("", "race", "Level", Arg(1, 1), Arg(2, 4), Arg(3, 3), "account" + Environment.ProcessId);
                break;
            case "spawn":
                Console.WriteLine("spawned " + (Network.SpawnLocalPlayer() != null));
                break;
            case "move":
                scene.LocalPlayer.transform.position = new Vector3(Arg(1, 0), Arg(2, 0), Arg(3, 0));
                break;
            case "create":
                // The owner defaults to this player's id; the cast keeps the low byte, so 'create
                // 300' gives owner 44.
                created = scene.Instantiate((byte) Arg(1, Network.playerId), gamePrefab, new Vector3(5, 0, 5), Quaternion.identity, null, (byte) NetworkScene.GameObjectFlag.Transferrable);
                break;
            case "destroy":
                // With an id, the object holding the component of that id is destroyed; without
                // one, the last created object is.
                scene.DestroyNetworkObject(words.Length > 1 ? scene.GetNetworkComponentById(Arg(1, 0)).gameObject : created);
                break;
            case "bot":
                Network.AddLocalBot((byte) Arg(1, 100));
                // Runs create through Command again, so the box gets the bot's id as its owner,
                // 100 by default.
                Command("create " + Arg(1, 100));
                break;
            case "leave":
                Network.LeaveGameSession();
                break;
            case "drop":
                Network.DisconnectRelay();
                break;
            case "race":
                // Every word after race must parse as a byte from 0 to 255, or byte.Parse throws
                // and no packet is sent.
                Network.SendToServer(new Network.RaceFinishedPacket {numPlayers = 2, defeatedPlayers = words.Skip(1).Select(byte.Parse).ToArray()}, DeliveryMethod.ReliableOrdered);
                break;
            case "level":
                // Loading destroys the objects not kept by DontDestroyOnLoad, and the sceneLoaded
                // handler from Main rebuilds the spawn points and NetworkScene.
                SceneManager.LoadScene("Level");
                break;
            case "status":
                Console.WriteLine(Network.DebugText() + "\n" + scene.DebugNetworkStats() + scene.DebugText() + "ConnectionStatus " + Network.ConnectionStatus +
                                  "\nTime " + Network.Time + " Day " + Network.Day + " TimeSyncDone " + Network.IsTimeSyncDone + "\nSession " + Network.SessionId);
                // Entries whose player object is null or destroyed are skipped.
                foreach (var player in scene.Players.Where(player => player.Value != null))
                {
                    Console.WriteLine("Player " + player.Key + " at " + player.Value.transform.position);
                }

                break;
            case "quit":
                // This clears Application.isPlaying, so Main's loop stops after the current pass.
                Application.Quit();
                break;
        }
    }

    public static void Main(string[] args)
    {
        // Dropping -batchmode wherever it appears keeps the mode as the first word and the address
        // as the second.
        string[] words = args.Where(arg => arg != "-batchmode").ToArray();
        // The word server or client picks that mode; anything else, no argument included, runs
        // Local.
        var mode = words.FirstOrDefault() == "server" ? Network.NetworkMode.Server : words.FirstOrDefault() == "client" ? Network.NetworkMode.Client : Network.NetworkMode.Local;
        SceneManager.sceneLoaded += (scene, loadMode) => BuildScene();
        Network.OnConnectedToSession += (connected, players) => Console.WriteLine("OnConnectedToSession player " + Network.playerId + " players " + string.Join(",", players));
        Network.ConnectionStatusChanged += status => Console.WriteLine("ConnectionStatusChanged " + status);
        // The first scene is built directly, before Network wakes, because sceneLoaded is raised
        // only by LoadScene.
        BuildScene();
        StartNetwork(mode, words.Length > 1 ? words[1] : "localhost:8900");
        Network.SubscribePacket<Network.RankUpdatePacket>((packet, method) => Console.WriteLine("RankUpdatePacket " + ((Network.RankUpdatePacket) packet).rankDelta));

        var lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a background thread reads lines and queues them. Commands
        // still run on the main thread between frames, and this thread does not keep the process
        // alive.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
            {
                lines.Enqueue(line);
            }
        }) {IsBackground = true}.Start();

        while (Application.isPlaying)
        {
            // Every queued line is run before the next frame.
            while (lines.TryDequeue(out string line))
            {
                try
                {
                    Command(line);
                }
                catch (Exception e)
                {
                    // Any exception from a command, a bad number included, is printed and the loop
                    // goes on.
                    Console.WriteLine("Command failed: " + e.Message);
                }
            }

            Engine.Step();
            // A 15 ms pause caps the loop near 66 frames a second (1000 / 15), and fewer when Step
            // itself takes time.
            Thread.Sleep(15);
        }
    }
}
