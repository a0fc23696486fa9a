/*
 * Keeps the networked scene in step between players. It assigns component ids, spawns and destroys
 * prefabs locally while sending create and destroy packets, and applies the matching packets from
 * peers. All send and receive paths share the networkComponents list and the componentsById index.
 * Each tick SendUpdate advances per-player frame estimates, then sends the dirty state of locally
 * owned components once per delivery method, which OnReceiveSceneUpdate reads back by id. Create
 * packets for owned objects are kept so SendOwnedToPeer can replay them. RegisterNetwork must run
 * before packets arrive, and Activate enables the components it hid.
 */
using UnityEngine;
using System.Collections.Generic;

using LiteNetLib;
using LiteNetLib.Utils;
using System;

using System.Linq;

public partial class NetworkScene : MonoBehaviour {

    /// <summary>
    /// Player object per player id. A key that is present with a null or destroyed value is
    /// reported as DEAD rather than DISCONNECTED.
    /// </summary>
    public Dictionary<byte, GameObject> Players { get; } = new Dictionary<byte, GameObject>();

    /// <summary>
    /// Every registered component, in registration order. It is pruned of destroyed entries each
    /// Update.
    /// </summary>
    [HideInInspector]
    public List<NetworkComponent> networkComponents = new List<NetworkComponent>();
    /// <summary>
    /// Counter for the low 24 bits of new ids. It is serialized with the scene, and Reset sets it
    /// back to 1.
    /// </summary>
    [HideInInspector][SerializeField]
    private int nextFreeId = 1;

    /// <summary>
    /// Filled lazily per player by GetPlayerNetworkInfo, including the local player's own entry
    /// that backs Frame.
    /// </summary>
    private Dictionary<byte, PlayerNetworkInfo> playerNetworkInfo = new Dictionary<byte, PlayerNetworkInfo>();

    /// <summary>
    /// Create packets this client replays to joining peers: objects it owns, owner 0 objects it
    /// spawned, and transferrable ones it adopted.
    /// </summary>
    private List<CreateObjectPacket> createdObjects = new List<CreateObjectPacket>();
    /// <summary>
    /// Create packets of remote-owned objects flagged Transferrable, kept so the first player can
    /// adopt them if their owner leaves. Entries are dropped on destroy by matching packet id.
    /// </summary>
    private List<CreateObjectPacket> transferrableObjects = new List<CreateObjectPacket>();

    /// <summary>
    /// Maps a network id to its component for incoming packets. A key can still point at a
    /// destroyed component, which the receive paths test against null.
    /// </summary>
    private Dictionary<int, NetworkComponent> componentsById = new Dictionary<int, NetworkComponent>();

    /// <summary>
    /// The local player's estimated frame, advanced in SendUpdate and stamped into every outgoing
    /// update header.
    /// </summary>
    public uint Frame {
        get {
            return GetPlayerNetworkInfo(Network.playerId).LocalEstimatedFrame;
        }
    }

    /// <summary>
    /// Creates an empty entry on first request, so it never returns null. Merely asking also adds
    /// the player to the DebugNetworkStats output.
    /// </summary>
    public PlayerNetworkInfo GetPlayerNetworkInfo(byte player) {
        PlayerNetworkInfo info;
        if(!playerNetworkInfo.TryGetValue(player, out info)) {
            info = new PlayerNetworkInfo();
            playerNetworkInfo.Add(player, info);
        }
        return info;
    }

    /// <summary>
    /// Returns null for unknown ids, and the stored reference for known ones, even if Unity has
    /// destroyed that component.
    /// </summary>
    public NetworkComponent GetNetworkComponentById(int id) {
        NetworkComponent networkComponent;
        if(componentsById.TryGetValue(id, out networkComponent)) {
            return networkComponent;
        } else {
            return null;
        }
    }

    /// <summary>
    /// Counts Players keys, so a player whose object is null but who has not been removed is still
    /// counted.
    /// </summary>
    public int LocalPlayerCount {
        get {
            return Players.Keys.Count((byte x) => Network.IsLocalPlayer(x));
        }
    }

    public int RemotePlayerCount {
        get {
            return Players.Keys.Count((byte x) => !Network.IsLocalPlayer(x));
        }
    }

    public GameObject LocalPlayer {
        get {
            if(Players.TryGetValue(Network.playerId, out GameObject player)) {
                return player;
            } else {
                return null;
            }
        }
    }

    /// <summary>
    /// Writer and reader pair for create data and instantiate parameters, kept apart from the scene
    /// update pair below. Both writers auto-resize from an initial 1400 bytes.
    /// </summary>
    private NetDataWriter componentDataWriter = new NetDataWriter(true, 1400);
    private NetDataReader componentDataReader = new NetDataReader();
    private NetDataWriter netDataWriter = new NetDataWriter(true, 1400);
    private NetDataReader netDataReader = new NetDataReader();
    /// <summary>
    /// Reused for every outgoing scene update, since Init overwrites all its fields just before
    /// each send.
    /// </summary>
    private SceneUpdatePacket updatePacket = new SceneUpdatePacket();

    /// <summary>
    /// Bit values ORed into CreateObjectPacket.flags and tested with HasFlag.
    /// </summary>
    public enum GameObjectFlag {
        /// <summary>
        /// No flags set
        /// </summary>
        None = 0,
        /// <summary>
        /// Ownership is transferred to remaining players when the owner leaves the game
        /// Only needed on the first player, where remaining objects are deleted when they leave
        /// </summary>
        Transferrable = 1 << 0,
        /// <summary>
        /// Object is created once, and then does not persist between level resets (for client side objects only)
        /// </summary>
        CreateAndForget = 1 << 1,
    }
    public delegate void OnBeforeSerializeDelegate(GameObject gameObject);

    /// <summary>
    /// Places the player id in the top byte and the counter in the low 24 bits, so owner 3 with
    /// nextFreeId 5 gives (3 &lt;&lt; 24) | 5 = 50331653. The counter advances on every call, which
    /// means one Instantiate of a three-component prefab consumes four values.
    /// </summary>
    private int NewId(byte owner) {
        int id = owner << 24 | (nextFreeId & 0xffffff);
        nextFreeId++;

        return id;
    }

    /// <summary>
    /// Keeps only the low 16 bits, so the round trip through LocalIdToGlobalId restores an id only
    /// while its counter is below 65536. For example, 0x0300ABCD gives 0xABCD, which maps back to
    /// 0x0300ABCD with player 3.
    /// </summary>
    private ushort GlobalIdToLocalId(int id) {
        return (ushort)(id & 0xffff);
    }

    private int LocalIdToGlobalId(byte playerId, ushort localId) {
        return playerId << 24 | localId;
    }

    public delegate void PlayerJoinEvent(byte playerId, GameObject player, bool isNewPlayer);
    public PlayerJoinEvent playerJoined;

    /// <summary>
    /// isNewPlayer is read before the assignment, so replacing an existing player's object reports
    /// false. If the object is inactive, a CallWhenActive callback raises the event instead, using
    /// the arguments captured now.
    /// </summary>
    public void SetPlayerObject(byte playerId, GameObject gameObject) {

        bool isNewPlayer = !Players.ContainsKey(playerId);

        Players[playerId] = gameObject;

        if(gameObject != null && playerJoined != null) {
            if(gameObject.activeSelf) {
                playerJoined.Invoke(playerId, gameObject, isNewPlayer);
            } else {
                var callWhenActive = gameObject.AddComponent<CallWhenActive>();
                callWhenActive.callback = () => {
                    playerJoined.Invoke(playerId, gameObject, isNewPlayer);
                };
            }
        }
    }


    public delegate void PlayerLeaveEvent(byte playerId, GameObject player);
    public PlayerLeaveEvent playerLeft;
    public delegate void SessionReadyEvent(long timestamp);
    public SessionReadyEvent sessionReady;
    public delegate void SessionUpdatedEvent(string[] ids);
    public SessionUpdatedEvent sessionUpdated;

    /// <summary>
    /// The player is removed from Players before playerLeft fires and its object is destroyed
    /// afterwards, so handlers still receive the object but no longer find it in Players.
    /// </summary>
    public void PlayerDisconnected(byte playerId) {
        GameObject playerObject = null;

        if(Players.TryGetValue(playerId, out playerObject)) {
            Players.Remove(playerId);
        }

        if(playerLeft != null) {
            playerLeft.Invoke(playerId, playerObject);
        }

        if(playerObject != null) {
            Destroy(playerObject);
        }

        // Only the first player adopts the departing player's objects; other clients only drop
        // that player's entry and object.
        if(Network.IsFirstPlayer(Network.playerId)) {

            //Transfer ownership of any transferrable objects
            foreach(var createPacket in transferrableObjects) {
                // Adopted packets move to createdObjects so that later joiners are sent them by
                // SendOwnedToPeer.
                if(createPacket.owner == playerId) {
                    createPacket.owner = Network.playerId;
                    createdObjects.Add(createPacket);
                }
            }
            //Remove locally created transferrable objects from list
            transferrableObjects.RemoveAll(createPacket => createPacket.owner == Network.playerId);

            // Skipped when the departing id is our own. Components without allowOwnershipTransfer
            // keep the departed owner.
            if(playerId != Network.playerId) {
                foreach(var networkComponent in networkComponents) {
                    if(networkComponent.allowOwnershipTransfer
                        && networkComponent.owner == playerId) {
                        networkComponent.owner = Network.playerId;
                    }
                }
            }

        }

    }

    /// <summary>
    /// Unsubscribes the three handlers before subscribing them again. Components placed in the
    /// scene are indexed under their stored ids and deactivated until Activate runs.
    /// </summary>
    public void RegisterNetwork() {
        UnregisterNetwork();

        networkComponents.RemoveAll((networkComponent) => networkComponent == null);

        foreach(var networkComponent in networkComponents) {
            componentsById[networkComponent.id] = networkComponent;
            networkComponent.gameObject.SetActive(false);
        }

        Network.SubscribePacket<CreateObjectPacket>(OnReceiveCreateObject);
        Network.SubscribePacket<DestroyObjectPacket>(OnReceiveDestroyObject);
        Network.SubscribePacket<SceneUpdatePacket>(OnReceiveSceneUpdate);
    }

    public void OnDestroy() {
        UnregisterNetwork();
    }

    private void UnregisterNetwork() {
        Network.UnsubscribePacket<CreateObjectPacket>(OnReceiveCreateObject);
        Network.UnsubscribePacket<DestroyObjectPacket>(OnReceiveDestroyObject);
        Network.UnsubscribePacket<SceneUpdatePacket>(OnReceiveSceneUpdate);
    }

    /// <summary>
    /// Checks the prefab, instantiates it from the parameters blob, then gives the new components
    /// the packet ids in GetComponentsInChildren order, which has to match the sender's order and
    /// count. Create data is then read per component, and any bytes left over are applied as a
    /// normal update.
    /// </summary>
    private void OnReceiveCreateObject(object packetObj, DeliveryMethod deliveryMethod) {
        CreateObjectPacket packet = (CreateObjectPacket)packetObj;

        if(!Network.Prefabs.IsValid(packet.prefab)) {
            return;
        }

        // Only clients reject packets that reuse an id they already know; in other modes the index
        // entries are overwritten.
        if(Network.Mode == Network.NetworkMode.Client) {
            //Don't let a client forcefully take over an already owned object!
            foreach(int id in packet.componentIds) {
                if(componentsById.ContainsKey(id)) {
                    //We already have an object with this id. Ignore
                    return;
                }
            }
        }

        componentDataReader.SetSource(packet.parameters);

        // A parentId below zero means no parent, which Instantiate sends as -1. An unknown parent
        // is logged and the object spawns without a parent.
        NetworkComponent parent = null;
        if(packet.parentId >= 0) {
            componentsById.TryGetValue(packet.parentId, out parent);
            if(parent == null) {
                Debug.LogError("Invalid parent id: " + packet.parentId + ", prefab: " + Network.Prefabs.GetName(packet.prefab) + " (" + packet.prefab + ")");
            }
        }

        GameObject newGameObject = Network.Prefabs.InstantiatePrefab(packet.prefab, packet.position, packet.rotation, componentDataReader, parent != null ? parent.transform : null);

        if(!newGameObject) {
            Debug.LogError("Error creating network object with prefab: " + packet.prefab);
            return;
        }

        var networkComponents = newGameObject.GetComponentsInChildren<NetworkComponent>();
        // Ids are assigned by position, so on a count mismatch they can't be assigned and the new
        // object is destroyed.
        if(networkComponents.Length != packet.componentIds.Length) {
            Debug.LogError("Prefab components don't match");
            //Cleanup
            Destroy(newGameObject);
            return;
        }

        // Locally owned creates are stored for replay, while remote ones are kept only when
        // Transferrable, for possible adoption.
        if(Network.IsLocalPlayer(packet.owner)) {
            createdObjects.Add(packet);
        } else {
            if(packet.HasFlag(GameObjectFlag.Transferrable)) {
                transferrableObjects.Add(packet);
            }
        }

        componentDataReader.SetSource(packet.data);
        for(int i = 0; i < networkComponents.Length; i++) {
            NetworkComponent networkComponent = networkComponents[i];
            networkComponent.id = packet.componentIds[i];
            networkComponent.owner = packet.owner;
            networkComponent.DeserializeCreate(componentDataReader);

            this.networkComponents.Add(networkComponent);
            componentsById[networkComponent.id] = networkComponent;
        }

        // Leftover data after the create state is read as ordinary component updates in the same
        // component order, stopping as soon as the reader is empty.
        for(int i = 0; i < networkComponents.Length; i++) {
            if(componentDataReader.EndOfData) {
                break;
            }
            networkComponents[i].Deserialize(componentDataReader, packet.owner);
        }

        // Player prefabs with owner 0 are not registered as players.
        if(packet.prefab == Network.PlayerPrefabId
            && packet.owner != 0) {
            SetPlayerObject(packet.owner, newGameObject);
        }
    }

    /// <summary>
    /// Drops any transferrable entry by packet id, which is 0 when the sender had no matching
    /// create packet. It then removes each listed id from the index and destroys the object if the
    /// component still exists.
    /// </summary>
    private void OnReceiveDestroyObject(object packetObj, DeliveryMethod deliveryMethod) {
        DestroyObjectPacket packet = (DestroyObjectPacket)packetObj;

        transferrableObjects.RemoveAll(createPacket => createPacket.id == packet.id);

        NetworkComponent testComponent;
        foreach(var componentId in packet.componentIds) {
            if(componentsById.TryGetValue(componentId, out testComponent)) {
                componentsById.Remove(componentId);
                if(testComponent != null) {
                    Destroy(testComponent.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Unreliable updates go through frame ordering and timing; other channels skip that but
    /// require the sender's hello sequence to be finished. The body is a run of int ids, each
    /// followed by that component's data, so one unknown id abandons the rest because its data
    /// length can't be skipped.
    /// </summary>
    private void OnReceiveSceneUpdate(object packetObj, DeliveryMethod deliveryMethod) {
        SceneUpdatePacket packet = (SceneUpdatePacket)packetObj;

        netDataReader.SetSource(packet.data);

        if(deliveryMethod == DeliveryMethod.Unreliable) {
            var networkInfo = GetPlayerNetworkInfo(packet.sender);

            //Discard packets older than the last received frame
            if(packet.GetFrame() <= networkInfo.LastReceivedFrame) {
                return;
            }

            // Ping and latency are refreshed only by packets that advance the frame.
            networkInfo.Ping = packet.GetPing();

            networkInfo.LastReceivedFrame = packet.GetFrame();
            // Catches the estimate up when the sender is ahead, restarting the fractional time so
            // SendUpdate counts on from this frame.
            if(networkInfo.LocalEstimatedFrame < networkInfo.LastReceivedFrame) {
                networkInfo.LocalEstimatedFrame = networkInfo.LastReceivedFrame;
                networkInfo.TimeAccum = 0;
            }

            // Takes half of each round trip and converts milliseconds to seconds: a sender ping of
            // 100 and our ping of 60 give 0.05 + 0.03 = 0.08 s. AvgLatency then moves 10% toward
            // each sample.
            float packetLatency = packet.GetPing() / 2000f + Network.Ping / 2000f;
            networkInfo.AvgLatency = Mathf.Lerp(networkInfo.AvgLatency, packetLatency, 0.1f);
            networkInfo.Latency = packetLatency;
        }

        if(deliveryMethod != DeliveryMethod.Unreliable && !Network.IsHelloSequenceCompleted(packet.sender)) {
            Debug.LogWarning("Player " + packet.sender + " hello sequence not yet completed, skipping update packet");
            return;
        }

        NetworkComponent networkComponent;
        while(!netDataReader.EndOfData) {
            int componentId = netDataReader.GetInt();
            if(componentsById.TryGetValue(componentId, out networkComponent)) {
                if(networkComponent != null) {
                    networkComponent.Deserialize(netDataReader, packet.sender);
                } else {
                    Debug.LogWarning("Unkown component id (" + componentId + "): whole update packet lost! deliveryMethod: " + deliveryMethod);
                    return;
                }
            } else {
                Debug.LogWarning("Unkown component id (" + componentId + "): whole update packet lost! deliveryMethod: " + deliveryMethod);
                return;
            }
        }
    }

    /// <summary>
    /// Also run from OnValidate. It sets the player id to 0 and rebuilds the list from every
    /// NetworkComponent found in the scene, issuing fresh ids with the counter starting again at 1.
    /// </summary>
    public void Reset() {
        Network.playerId = 0;
        networkComponents.Clear();
        nextFreeId = 1;

        var objs = FindObjectsOfType<NetworkComponent>();
        foreach(var obj in objs) {
            RegisterComponent(obj);
        }
    }

    /// <summary>
    /// Picks uniformly among objects tagged Respawn, and logs an error and returns null when there
    /// are none.
    /// </summary>
    public Transform GetRandomSpawnPoint() {
        var spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
        if(spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return null;
        }

        int spawnIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
        return spawnPoints[spawnIndex].transform;
    }

    public Vector3 GetRandomSpawnPosition() {
        var spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
        if(spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return Vector3.zero;
        }

        int spawnIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
        return spawnPoints[spawnIndex].transform.position;
    }

    /// <summary>
    /// Chooses a spawn point by rank: the player id is placed once among the current player ids,
    /// the list is sorted, and its rank modulo the spawn count selects the point. With players {1,
    /// 4, 7} and two points, player 4 ranks 1 and gets point 1. A newcomer 9 ranks 3, so it gets 3
    /// % 2 = point 1.
    /// </summary>
    public Transform GetPlayerSpawnPoint(byte playerId) {
        var spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
        if(spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return null;
        }

        List<byte> playerIds = new List<byte>();
        foreach(var playerKv in Players) {
            playerIds.Add(playerKv.Key);
        }
        // Removing and then adding keeps the id in the list exactly once, whether or not it is
        // already a player.
        playerIds.Remove(playerId);
        playerIds.Add(playerId);
        playerIds.Sort();

        int spawnIndex = playerIds.IndexOf(playerId);
        if(spawnIndex >= 0) {
            return spawnPoints[spawnIndex % spawnPoints.Length].transform;
        } else {
            //Couldn't find spawn...
            return null;
        }
    }

    public Vector3 GetPlayerSpawnPosition(byte playerId) {
        var spawnPoint = GetPlayerSpawnPoint(playerId);
        return spawnPoint ? spawnPoint.position : Vector3.zero;
    }

    /// <summary>
    /// Same random choice, but it can take a caller-supplied candidate array instead of searching
    /// by tag.
    /// </summary>
    public Transform GetRandomSpawnTransform(GameObject[] spawnPoints = null) {
        if (spawnPoints == null) { spawnPoints = GameObject.FindGameObjectsWithTag("Respawn"); }

        if(spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return null;
        }

        int spawnIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
        return spawnPoints[spawnIndex].transform;
    }

    public Vector3 GetRandomSpawnPosition(GameObject[] spawnPoints = null) {
        if (spawnPoints == null) { spawnPoints = GameObject.FindGameObjectsWithTag("Respawn"); }

        if (spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return Vector3.zero;
        }

        int spawnIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
        return spawnPoints[spawnIndex].transform.position;
    }

    /// <summary>
    /// Same ranking as GetPlayerSpawnPoint, but when playerIdList is given it ranks against that
    /// list instead of the current Players keys.
    /// </summary>
    public Transform GetPlayerSpawnTransform(byte playerId, byte[] playerIdList = null, GameObject[] spawnPoints = null) {
        if (spawnPoints == null) { spawnPoints = GameObject.FindGameObjectsWithTag("Respawn"); }

        if (spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return null;
        }

        List<byte> playerIds = new List<byte>();
        if (playerIdList != null) {
            playerIds.AddRange(playerIdList);
        } else {
            foreach(var playerKv in Players) {
                playerIds.Add(playerKv.Key);
            }
        }
        playerIds.Remove(playerId);
        playerIds.Add(playerId);
        playerIds.Sort();

        int spawnIndex = playerIds.IndexOf(playerId);
        if (spawnIndex >= 0) {
            return spawnPoints[spawnIndex % spawnPoints.Length].transform;
        } else {
            //Couldn't find spawn...
            return null;
        }
    }

    /// <summary>
    /// Same rank-modulo choice, returning a position, with Vector3.zero when no spawn point exists.
    /// </summary>
    public Vector3 GetPlayerSpawnPosition(byte playerId, GameObject[] spawnPoints = null) {
        if (spawnPoints == null) { spawnPoints = GameObject.FindGameObjectsWithTag("Respawn"); }

        if (spawnPoints.Length == 0) {
            Debug.LogError("No spawn points found");
            return Vector3.zero;
        }

        List<byte> playerIds = new List<byte>();
        foreach (var playerKv in Players) {
            playerIds.Add(playerKv.Key);
        }
        playerIds.Remove(playerId);
        playerIds.Add(playerId);
        playerIds.Sort();

        int spawnIndex = playerIds.IndexOf(playerId);
        if (spawnIndex >= 0) {
            return spawnPoints[spawnIndex % spawnPoints.Length].transform.position;
        } else {
            //Couldn't find spawn...
            return Vector3.zero;
        }
    }

    /// <summary>
    /// Moves the local player's object to its ranked spawn position, and does nothing if there is
    /// no local player object.
    /// </summary>
    public void ResetPlayerToFreeSpawnPoint() {
        if(Players.TryGetValue(Network.playerId, out GameObject player)) {
            player.transform.position = this.GetPlayerSpawnPosition(Network.playerId);
        }
    }

    /// <summary>
    /// Instantiate a registered network prefab
    /// </summary>
    /// <param name="prefab">Prefab GameObject used for instantiating</param>
    /// <param name="position">Initial position</param>
    /// <param name="rotation">Initial rotation</param>
    /// <param name="parent">Parent to NetworkComponent on this prefab</param>
    /// <param name="onBeforeSerialize">Delegate can be used to manipulate the newly created object before serializing it, useful when you want to sync an initial value - command pattern, etc...</param>
    /// <param name="serializeParameters">Delegate can be used to serialize parameters before component OnSerializeCreate methods are called</param>
    public GameObject Instantiate(byte owner, GameObject prefab, Vector3 position, Quaternion rotation, NetworkComponent parent = null,
        byte flags = 0,
        OnBeforeSerializeDelegate onBeforeSerialize = null, NetworkPrefabs.SerializeGenerated serializeParameters = null) {
        // Resolves the prefab to its registered id and defers to the id overload.
        return Instantiate(owner, Network.Prefabs.GetPrefabId(prefab), position, rotation, parent, flags, onBeforeSerialize, serializeParameters);
    }

    /// <summary>
    /// Instantiate a registered network prefab by its prefab id
    /// </summary>
    /// <param name="prefabId">Id of the registered prefab used for instantiating</param>
    /// <param name="position">Initial position</param>
    /// <param name="rotation">Initial rotation</param>
    /// <param name="parent">Parent to NetworkComponent on this prefab</param>
    /// <param name="onBeforeSerialize">Delegate can be used to manipulate the newly created object before serializing it, useful when you want to sync an initial value - command pattern, etc...</param>
    /// <param name="serializeParameters">Delegate can be used to serialize parameters before component OnSerializeCreate methods are called</param>
    public GameObject Instantiate(byte owner, int prefabId, Vector3 position, Quaternion rotation, NetworkComponent parent = null, byte flags = 0,
        OnBeforeSerializeDelegate onBeforeSerialize = null, NetworkPrefabs.SerializeGenerated serializeParameters = null) {
        // When serializeParameters is given, the parameters are written first and read back by
        // InstantiatePrefab. The same bytes go into the packet, so receivers build the object with
        // identical parameters; without it, the parameter blob is empty.
        componentDataWriter.Reset();
        GameObject newGameObject;
        if (serializeParameters != null) {
            serializeParameters(componentDataWriter);

            componentDataReader.SetSource(componentDataWriter.Data);
            newGameObject = Network.Prefabs.InstantiatePrefab(prefabId, position, rotation, componentDataReader, parent != null ? parent.transform : null);
        } else {
            newGameObject = Network.Prefabs.InstantiatePrefab(prefabId, position, rotation, parent != null ? parent.transform : null);
        }

        if (newGameObject == null) {
            Debug.LogError("Failed to instantiate prefab: " + prefabId);
            return null;
        }

        // Runs after instantiation but before SerializeCreate, so changes made here are captured
        // in the create data.
        if (onBeforeSerialize != null) {
            onBeforeSerialize(newGameObject);
        }

        //Copy data to send with create packet
        byte[] parameterData = componentDataWriter.CopyData();
        componentDataWriter.Reset(); //Reuse data writer

        // This order defines the componentIds order that receivers map back onto their own
        // instances.
        NetworkComponent[] components = newGameObject.GetComponentsInChildren<NetworkComponent>();

        foreach (NetworkComponent component in components) {

            // Component ids take the creating player in the top byte, while the packet id below
            // takes the owner.
            component.id = NewId(Network.playerId);

            component.owner = owner;
            component.SerializeCreate(componentDataWriter);

            networkComponents.Add(component);
            componentsById[component.id] = component;
        }

        CreateObjectPacket packet = new CreateObjectPacket() {
            id = NewId(owner),
            owner = owner,
            parentId = parent != null ? parent.id : -1,
            prefab = prefabId,
            componentIds = components.Select(c => c.id).ToArray(),
            position = position,
            rotation = rotation,
            data = componentDataWriter.CopyData(),
            parameters = parameterData,
            flags = flags,
        };

        // CreateAndForget objects are never stored; others are stored for SendOwnedToPeer when the
        // owner is local or 0.
        if (!packet.HasFlag(GameObjectFlag.CreateAndForget)) {
            if (Network.IsLocalPlayer(owner) || owner == 0) {
                createdObjects.Add(packet);
            }
        }

        Network.Send(packet, DeliveryMethod.ReliableOrdered);

        if (prefabId == Network.PlayerPrefabId && owner != 0) {
            SetPlayerObject(owner, newGameObject);
        }

        return newGameObject;
    }

    /// <summary>
    /// Unregisters every component under the object, destroys it, and forgets any create packet
    /// that shares one of its component ids before telling peers. The packet id sent is that of the
    /// first matching create packet, or 0 when none matched, as for components placed in the scene.
    /// </summary>
    public void DestroyNetworkObject(GameObject networkObject) {
        NetworkComponent[] components = networkObject.GetComponentsInChildren<NetworkComponent>();
        if(components.Length == 0) {
            Debug.LogWarning("Unable to destroy object with no components");
            return;
        }

        int[] componentIds = new int[components.Length];

        int i = 0;
        foreach(var component in components) {
            networkComponents.Remove(component);
            componentsById.Remove(component.id);
            componentIds[i++] = component.id;
        }

        //Remove createdObjects
        Destroy(networkObject); //Call before removing created objects...

        List<CreateObjectPacket> packetsToRemove = new List<CreateObjectPacket>();
        int id = 0;
        foreach(var createObject in createdObjects) {
            bool found = false;
            for(int j = 0; j < componentIds.Length; j++) {
                if(Array.IndexOf(createObject.componentIds, componentIds[j]) != -1) {
                    found = true;
                    break;
                }
            }
            if(found) {
                if(id == 0) {
                    id = createObject.id;
                }
                packetsToRemove.Add(createObject);
            }
        }

        foreach(var packetToRemove in packetsToRemove) {
            createdObjects.Remove(packetToRemove);
        }

        DestroyObjectPacket packet = new DestroyObjectPacket() {
            id = id,
            componentIds = componentIds
        };
        Network.Send(packet, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Components already listed are ignored; the others get a fresh id built from their current
    /// owner, so owner must be set before registering.
    /// </summary>
    public void RegisterComponent(NetworkComponent networkComponent) {
        if (networkComponents.Contains(networkComponent)) {
            return;
        }

        networkComponent.id = NewId(networkComponent.owner);
        networkComponents.Add(networkComponent);
        componentsById[networkComponent.id] = networkComponent;
    }

    /// <summary>
    /// Only components with allowOwnershipTransfer change; all others keep their owner.
    /// </summary>
    public void SetOwner(byte owner) {
        foreach(var networkComponent in networkComponents) {
            //Only set owner on components that are marked to automatically transfer ownership (i.e. the level)
            if(networkComponent.allowOwnershipTransfer) {
                networkComponent.owner = owner;
            }
        }
    }

    /// <summary>
    /// Re-enables every registered object, including the ones RegisterNetwork deactivated.
    /// </summary>
    public void Activate() {
        Debug.Log("Activate");
        foreach(var networkComponent in networkComponents) {
            networkComponent.gameObject.SetActive(true);
        }
    }

    public void SessionReady(long timestamp) {
        if(sessionReady != null) {
            sessionReady.Invoke(timestamp);
        }
    }

    public void SessionUpdated(string[] ids) {
        if(sessionUpdated != null) {
            sessionUpdated.Invoke(ids);
        }
    }

    /// <summary>
    /// Rebuilds each stored packet's create data from the components' current state before sending,
    /// so the peer spawns objects as they are now. A packet with any missing component is skipped
    /// entirely. A full update of locally owned components then follows on the reliable ordered
    /// channel.
    /// </summary>
    public void SendOwnedToPeer(NetPeer peer) {

        //Send owned ids (transferrable)
        foreach(var createObject in createdObjects) {
            //Generate data component data
            netDataWriter.Reset();
            bool missing = false;
            foreach(var id in createObject.componentIds) {
                if(!componentsById.TryGetValue(id, out NetworkComponent networkComponent)) {
                    Debug.LogError("Owned network component " + id + " not found");
                    missing = true;
                    break;
                }
                
                networkComponent.SerializeCreate(netDataWriter);
            }
            if(missing) continue;

            createObject.data = netDataWriter.CopyData();

            Network.packets.Send(peer, createObject, DeliveryMethod.ReliableOrdered);
        }

        //Components owned by other players will be updated in next update
        SendUpdateForChannel(DeliveryMethod.ReliableOrdered, true);
    }

    /// <summary>
    /// Builds one packet of id and data pairs for active, locally owned components. With sendAll
    /// every such component is included; otherwise only dirty components whose preferred channel is
    /// this one are. Dirty bits are cleared for each component written.
    /// </summary>
    private void SendUpdateForChannel(DeliveryMethod channel, bool sendAll) {
        netDataWriter.Reset();
        foreach(var component in networkComponents) {
            if(component == null) continue;
            if(!component.gameObject.activeSelf) continue;
            
            if(!component.IsLocalPlayer) {
                continue;
            }

            if(sendAll
                || (component.preferredNetworkChannel == channel && component.networkBitsDirty != 0)
                ) {

                // The length before the id is recorded so that a component which wrote nothing can
                // be detected.
                int dataLength = netDataWriter.Length;

                netDataWriter.Put(component.id);
                component.Serialize(netDataWriter);

                component.networkBitsDirty = 0;

                if (dataLength == netDataWriter.Length) {
                    //Remove last 4 bytes (id) because nothing was written for this component
                    netDataWriter.SetPosition(netDataWriter.Length - 4);
                } else if (channel == DeliveryMethod.Unreliable && netDataWriter.Length + 4 >= 506) {
                    // On the unreliable channel, adding stops once another id would reach 506
                    // bytes. Components not yet reached keep their dirty bits and go in a later
                    // update.
                    Debug.Log("Update packet too big, can't send everything...");
                    break;
                }
            }
        }

        if(netDataWriter.Length > 0) { //If no networked properties have changed, don't send this packet
            updatePacket.Init(Network.playerId, Frame, Network.Ping, netDataWriter.CopyData());
            Network.Send(updatePacket, channel);
        }
    }

    /// <summary>
    /// Advances frame estimates for the local player and every player heard from, at one frame per
    /// fixed timestep of real time. For example, 0.05 s elapsed with a 0.02 s step adds two frames
    /// and leaves 0.01 s carried over. Each delivery method then gets its own update packet.
    /// </summary>
    public void SendUpdate() {
        //Update our local estimate
        var localPlayerNetworkInfo = GetPlayerNetworkInfo(Network.playerId);
        localPlayerNetworkInfo.Ping = Network.Ping;
        foreach (var networkInfo in playerNetworkInfo.Values) {
            if (networkInfo.LastReceivedFrame > 0 || networkInfo == localPlayerNetworkInfo) {
                networkInfo.TimeAccum += Time.unscaledDeltaTime;

                while (networkInfo.TimeAccum >= Time.fixedUnscaledDeltaTime) {
                    networkInfo.TimeAccum -= Time.fixedUnscaledDeltaTime;
                    networkInfo.LocalEstimatedFrame++;
                }
            }
        }

        //Send state updates to all peers, once per delivery method
        SendUpdateForChannel(DeliveryMethod.Unreliable, false);
        SendUpdateForChannel(DeliveryMethod.ReliableUnordered, false);
        SendUpdateForChannel(DeliveryMethod.Sequenced, false);
        SendUpdateForChannel(DeliveryMethod.ReliableOrdered, false);
        SendUpdateForChannel(DeliveryMethod.ReliableSequenced, false);

    }

    /// <summary>
    /// Prunes components Unity has destroyed, although componentsById can still hold them.
    /// </summary>
    public void Update() {
        networkComponents.RemoveAll((networkComponent) => networkComponent == null);
    }


    /// <summary>
    /// One line per known player: the object name, DEAD when the key remains but the object is
    /// gone, or DISCONNECTED once removed, followed by the ping.
    /// </summary>
    public string DebugNetworkStats() {
        string output = "";
        foreach(var networkInfo in playerNetworkInfo) {
            if(Players.ContainsKey(networkInfo.Key)) {
                if(Players[networkInfo.Key] != null) {
                    output += networkInfo.Key + ": " + Players[networkInfo.Key].name;
                } else {
                    output += networkInfo.Key + ": " + "DEAD";
                }
            } else {
                output += networkInfo.Key + ": " + "DISCONNECTED";
            }
            output += (networkInfo.Key == Network.playerId ? " (me): " : ": ") + networkInfo.Value.Ping + "ms\n";
        }
        return output;
    }

    public string DebugText() {
        string netText = "";

        netText += "Player = " + Network.playerId + "\n";

        netText += "Next Free Id = " + nextFreeId + "\n";

        foreach(var component in networkComponents) {
            if(component == null) continue;
            netText += component.GetType() + " " + component.id + " (" + component.owner + ")" + "    " + component.gameObject.name + "\n";
        }

        return netText;
    }

    /// <summary>
    /// Runs Reset on every validation, so editor changes renumber the scene components from 1.
    /// </summary>
    public void OnValidate() {
        Reset();
    }
}
