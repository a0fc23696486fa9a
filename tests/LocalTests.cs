/*
 * Runs the networking library in Local mode inside one process. Each test starts from the
 * example's scene and a Network object built by Program, advances frames by hand through Step, and
 * checks results both through the API and through the text the library writes to Console. That
 * output is captured in a StringWriter, so many assertions search the log for messages. Network
 * keeps static state such as the player id, prefab id and callbacks, so Dispose clears what a test
 * leaves behind before the next constructor builds a fresh scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reads the parameters that SpawnLocalPlayer's serialize delegate wrote
public class ParameterProbe : NetworkComponent
{
    /// <summary>
    /// Holds the spawn parameter; the spawn test expects 42 here.
    /// </summary>
    public int parameter;

    /// <summary>
    /// Reads exactly one int, matching the single Put(42) in the spawn test's serialize delegate.
    /// </summary>
    public override void DeserializeGenerated(NetDataReader reader) => parameter = reader.GetInt();
}

// Network in Local mode with the example's scene, as the host builds it; each test steps frames itself.
public class LocalTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore the real console.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly GameObject network;
    /// <summary>
    /// Not readonly because LoadLevel replaces it when a Unity scene loads, so tests see the newest
    /// NetworkScene.
    /// </summary>
    private NetworkScene scene;

    public LocalTests()
    {
        // Redirected first, so messages written while the scene is built and the network starts
        // also reach the log.
        Console.SetOut(log);
        // Subscribed before anything loads, so a later SceneManager.LoadScene rebuilds the scene
        // through LoadLevel.
        SceneManager.sceneLoaded += LoadLevel;
        scene = Program.BuildScene();
        network = Program.StartNetwork(Network.NetworkMode.Local, null);
    }

    public void Dispose()
    {
        SceneManager.sceneLoaded -= LoadLevel;
        // Callbacks are static and added with +=, so a handler left here would still run in the
        // next test.
        Network.OnConnectedToSession = null;
        // Destroys every object, so the next BuildScene and StartNetwork start from nothing.
        foreach (var transform in Object.FindObjectsOfType<Transform>())
        {
            Object.Destroy(transform.gameObject);
        }

        Console.SetOut(console);
    }

    /// <summary>
    /// Gives a loaded level a fresh NetworkScene plus one transferrable component named Level,
    /// which the scene-load test expects to be owned by player 1 and active.
    /// </summary>
    private void LoadLevel(Scene newScene, LoadSceneMode mode)
    {
        scene = Program.BuildScene();
        var level = new GameObject("Level").AddComponent<PositionSync>();
        level.allowOwnershipTransfer = true;
        scene.RegisterComponent(level);
    }

    /// <summary>
    /// The sleep lets real time pass between frames; frame counts and session timing in these tests
    /// follow elapsed time, not the number of steps.
    /// </summary>
    private static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Engine.Step();
            Thread.Sleep(10);
        }
    }

    private static PositionSync Component(string name, byte owner, bool transferrable)
    {
        var component = new GameObject(name).AddComponent<PositionSync>();
        component.owner = owner;
        component.allowOwnershipTransfer = transferrable;
        return component;
    }

    [Fact]
    public void FindGameSession_JoinsAtOnceThenSessionReadyAfterJoinWindow()
    {
        byte[] joined = null;
        Network.OnConnectedToSession += (connected, players) => joined = players;
        Network.FindGameSession("", "race", "Level", 1, 4, 1, "me");

        // The join callback fires inside FindGameSession itself, listing only local player 1.
        Assert.Equal(new byte[] {1}, joined);
        Step();
        Assert.DoesNotContain("sessionReady", log.ToString());
        // Up to 300 steps of at least 10 ms each, about three seconds, for sessionReady to be
        // logged.
        for (int i = 0; i < 300 && !log.ToString().Contains("sessionReady"); i++)
        {
            Step();
        }

        Assert.Contains("sessionReady", log.ToString());
        // Session age when ready must lie between 1 and 3.
        Assert.InRange(Network.SessionTime - Network.SessionCreateTime, 1, 3);
    }

    [Fact]
    public void SpawnLocalPlayer_HandsParametersAndRefusesWhenItCannotSpawn()
    {
        // Adding the probe to the prefab before spawning gives the clone a component that reads
        // the serialized parameter.
        network.GetComponent<Network>().playerPrefab.AddComponent<ParameterProbe>();
        GameObject player = Network.SpawnLocalPlayer(serialize: writer => writer.Put(42));

        Assert.Equal(42, player.GetComponent<ParameterProbe>().parameter);
        Assert.Equal(new Vector3(0, 0, 0), player.transform.position);
        // Each refusal below is reached only after the previous cause has been removed.
        Assert.Null(Network.SpawnLocalPlayer());
        Assert.Contains("Player already spawned!", log.ToString());

        // Disconnecting player 1 clears its spawned player, so the prefab check is the one that
        // refuses.
        scene.PlayerDisconnected(1);
        Network.PlayerPrefabId = 5;
        Assert.Null(Network.SpawnLocalPlayer());
        Assert.Contains("Invalid player prefab: 5", log.ToString());

        Network.playerId = 0;
        Assert.Null(Network.SpawnLocalPlayer());
        Assert.Contains("Not connected to session, playerId = 0", log.ToString());

        Network.playerId = 1;
        // With the player id restored, only the missing scene and network objects refuse the
        // spawn.
        Object.Destroy(scene.gameObject);
        Object.Destroy(network);
        Assert.Null(Network.SpawnLocalPlayer());
        Assert.Contains("NetworkScene not found", log.ToString());
    }

    [Fact]
    public void LocalBots_AreLocalPlayersButNotHumans()
    {
        // Bot 7 and remote player 9 are registered without objects; human player 1 is not
        // registered here, so each count is 1.
        Network.AddLocalBot(7);
        scene.SetPlayerObject(7, null);
        scene.SetPlayerObject(9, null);
        GameObject box = scene.Instantiate(7, Program.gamePrefab, Vector3.zero, Quaternion.identity);

        Assert.True(box.GetComponent<PositionSync>().IsLocalPlayer);
        Assert.True(Network.IsLocalBotPlayer(7) && !Network.IsLocalHumanPlayer(7) && Network.IsLocalHumanPlayer(1));
        Assert.Equal(new byte[] {7}, Network.LocalBotPlayers);
        Assert.Equal((1, 1), (scene.LocalPlayerCount, scene.RemotePlayerCount));
        Assert.True(Network.IsFirstPlayer(7) && !Network.IsFirstPlayer(9));

        Network.RemoveLocalBot(7);
        Assert.False(Network.IsLocalPlayer(7));
        // Ownership is read live: once the bot is removed, its box is no longer local.
        Assert.False(box.GetComponent<PositionSync>().IsLocalPlayer);
    }

    [Fact]
    public void SceneLoad_RegistersNewSceneOwnsAndActivatesItsLevel()
    {
        NetworkScene before = scene;
        SceneManager.LoadScene("Level");

        NetworkComponent level = scene.networkComponents.Single();
        // Unity's overloaded equality makes the destroyed old scene equal null; LoadLevel has
        // already put the new one in the field.
        Assert.True(before == null);
        Assert.Same(scene, Network.Scene);
        Assert.Equal(1, level.owner);
        Assert.True(level.gameObject.activeSelf);
    }

    [Fact]
    public void InstantiateAndDestroyNetworkObject()
    {
        GameObject seen = null;
        GameObject box = scene.Instantiate(1, Program.gamePrefab, new Vector3(1, 2, 3), Quaternion.identity, null, 0, gameObject => seen = gameObject);

        var component = box.GetComponent<PositionSync>();
        Assert.Same(box, seen);
        Assert.Equal(new Vector3(1, 2, 3), box.transform.position);
        // The owner sits above the low 24 bits, which hold a counter: owner 1's first object gets
        // 16777217.
        Assert.Equal((1 << 24) | 1, component.id);
        Assert.Same(component, scene.GetNetworkComponentById(component.id));

        scene.DestroyNetworkObject(box);
        Assert.True(box == null);
        Assert.Null(scene.GetNetworkComponentById(component.id));
        Assert.DoesNotContain(component, scene.networkComponents);

        // A GameObject without network components is not destroyed through the scene; an error is
        // logged.
        scene.DestroyNetworkObject(new GameObject("plain"));
        Assert.Contains("Unable to destroy object with no components", log.ToString());
    }

    [Fact]
    public void SendUpdate_ClearsDirtyBitsOfActiveLocallyOwnedComponentsOnly()
    {
        var own = Component("own", 1, false);
        var remote = Component("remote", 2, false);
        var inactive = Component("inactive", 1, false);
        inactive.gameObject.SetActive(false);
        foreach (var component in new[] {own, remote, inactive})
        {
            scene.RegisterComponent(component);
            // All three start dirty; only the active, locally owned one should have its bits
            // cleared.
            component.networkBitsDirty = 1;
        }

        Step();
        // The pause between steps lets enough time pass for a scene update to go out.
        Thread.Sleep(100);
        Step();

        Assert.Equal((0, 1, 1), (own.networkBitsDirty, remote.networkBitsDirty, inactive.networkBitsDirty));
        // About 120 ms of steps and sleeps should yield 5 to 50 frames.
        Assert.InRange(scene.Frame, 5u, 50u);
    }

    [Fact]
    public void SceneUpdateHeader_PacksFrameIn24BitsAndHalvedPingCapped()
    {
        // The packet type is private, so it is reached and invoked by reflection.
        Type packetType = typeof(NetworkScene).GetNestedType("SceneUpdatePacket", System.Reflection.BindingFlags.NonPublic);
        dynamic packet = Activator.CreateInstance(packetType);

        packetType.GetMethod("Init").Invoke(packet, new object[] {(byte) 1, 0x1234567u, 101, new byte[0]});
        // Only the low 24 bits of the frame survive: 0x1234567 becomes 0x234567.
        Assert.Equal(0x234567u, packetType.GetMethod("GetFrame").Invoke(packet, null));
        // The values fit a ping stored halved: 101 becomes 50 and reads back as 100.
        Assert.Equal(100, packetType.GetMethod("GetPing").Invoke(packet, null));

        packetType.GetMethod("Init").Invoke(packet, new object[] {(byte) 1, 5u, 2000, new byte[0]});
        // 2000 halves to 1000, above a cap of 255, so it reads back as 510.
        Assert.Equal(510, packetType.GetMethod("GetPing").Invoke(packet, null));
    }

    [Fact]
    public void Players_JoinWhenTheirObjectIsActiveAndLeave()
    {
        GameObject player = Network.SpawnLocalPlayer();
        var remote = new GameObject("Remote");
        // Starting inactive shows that joining waits until the player's object is active.
        remote.SetActive(false);
        scene.SetPlayerObject(5, remote);

        Assert.Same(player, scene.LocalPlayer);
        Assert.Contains("playerJoined 1 new=True", log.ToString());
        Assert.DoesNotContain("playerJoined 5", log.ToString());
        remote.SetActive(true);
        Assert.Contains("playerJoined 5 new=True", log.ToString());
        // The helper that waited for activation is removed once it has fired.
        Assert.Null(remote.GetComponent<CallWhenActive>());

        scene.PlayerDisconnected(5);
        Assert.Contains("playerLeft 5", log.ToString());
        // Leaving also destroys the player's object.
        Assert.True(remote == null);
    }

    [Fact]
    public void PlayerDisconnected_OnlyFirstRemainingPlayerTakesTransferrableComponents()
    {
        var level = Component("Level", 5, true);
        var fixedOwner = Component("Fixed", 5, false);
        var other = Component("Other", 6, true);
        foreach (var component in new[] {level, fixedOwner, other})
        {
            scene.RegisterComponent(component);
        }

        // Players 1 and 5 remain; when 5 leaves, local player 1 is first, so it takes Level but
        // not the non-transferrable Fixed.
        scene.SetPlayerObject(1, null);
        scene.SetPlayerObject(5, null);
        scene.PlayerDisconnected(5);
        Assert.Equal((1, 5), (level.owner, fixedOwner.owner));

        // Local player 3 is not the first remaining player (1 is), so it takes nothing from 6.
        Network.playerId = 3;
        scene.SetPlayerObject(3, null);
        scene.SetPlayerObject(6, null);
        scene.PlayerDisconnected(6);
        Assert.Equal(6, other.owner);
    }

    [Fact]
    public void SpawnPoints_ByIndexOfSortedPlayerIds()
    {
        scene.SetPlayerObject(1, null);
        scene.SetPlayerObject(7, null);

        // With ids 1 and 7 registered, 7 sits at index 1, at (10,0,0); unregistered 4 lands there
        // too and 9 at the origin.
        Assert.Equal(new Vector3(10, 0, 0), scene.GetPlayerSpawnPosition(7));
        Assert.Equal(new Vector3(10, 0, 0), scene.GetPlayerSpawnPosition(4));
        Assert.Equal(new Vector3(0, 0, 0), scene.GetPlayerSpawnPosition(9));
        // In the list 1, 3, id 2 takes index 1.
        Assert.Equal(new Vector3(10, 0, 0), scene.GetPlayerSpawnTransform(2, new byte[] {1, 3}).position);

        GameObject player = Network.SpawnLocalPlayer(new Vector3(3, 3, 3));
        // Moves the player from (3,3,3) to a free spawn point, expected at the origin.
        scene.ResetPlayerToFreeSpawnPoint();
        Assert.Equal(new Vector3(0, 0, 0), player.transform.position);

        foreach (var spawnPoint in GameObject.FindGameObjectsWithTag("Respawn"))
        {
            Object.Destroy(spawnPoint);
        }

        // With every Respawn-tagged object gone, no spawn point remains.
        Assert.Null(scene.GetRandomSpawnPoint());
        Assert.Contains("No spawn points found", log.ToString());
    }

    [Fact]
    public void Reset_NumbersSceneComponentsAndSetOwnerOnlyMovesTransferrable()
    {
        var level = Component("Level", 0, true);
        var door = Component("Door", 0, false);
        // Reset picks up components that exist but were never registered, in creation order, and
        // numbers them from 1.
        scene.Reset();

        Assert.Equal(new NetworkComponent[] {level, door}, scene.networkComponents);
        Assert.Equal((1, 2), (level.id, door.id));
        // Registering an already listed component adds no duplicate.
        scene.RegisterComponent(level);
        Assert.Equal(2, scene.networkComponents.Count);

        scene.SetOwner(4);
        // Only the transferrable component changes owner; Door keeps 0.
        Assert.Equal((4, 0), (level.owner, door.owner));
    }

    [Fact]
    public void DebugTexts_ShowPlayersStateAndComponents()
    {
        Network.SpawnLocalPlayer();
        Step();
        scene.SetPlayerObject(2, null);
        scene.GetPlayerNetworkInfo(2);
        scene.GetPlayerNetworkInfo(3).Ping = 40;

        // Player 2 is registered with a null object and shows as DEAD; player 3 has only network
        // info and shows as DISCONNECTED with the ping set here.
        Assert.Equal("1: Player(Clone) (me): 0ms\n2: DEAD: 0ms\n3: DISCONNECTED: 40ms\n", scene.DebugNetworkStats());
        // 16777217 is owner 1's first object id.
        Assert.Contains("PositionSync 16777217 (1)    Player(Clone)", scene.DebugText());
        Assert.Contains("Player: 1", Network.DebugText());
    }
}
