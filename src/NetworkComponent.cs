/*
 * Base for components whose state is networked: the virtual hooks, all empty here, write and read
 * creation data and later updates. The id, owner and networkBitsDirty fields hold each object's
 * sync state, and IsLocalPlayer asks Network whether owner is local.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

public class NetworkComponent : MonoBehaviour
{
    public int id;
    public byte owner;
    public bool allowOwnershipTransfer;
    public DeliveryMethod preferredNetworkChannel = DeliveryMethod.Unreliable;
    public int networkBitsDirty;

    public bool IsLocalPlayer => Network.IsLocalPlayer(owner);

    // Reads the parameters that NetworkPrefabs.SerializeGenerated wrote when the object was instantiated
    public virtual void DeserializeGenerated(NetDataReader reader)
    {
    }

    public virtual void SerializeCreate(NetDataWriter writer)
    {
    }

    public virtual void DeserializeCreate(NetDataReader reader)
    {
    }

    public virtual void Serialize(NetDataWriter writer)
    {
    }

    public virtual void Deserialize(NetDataReader reader, byte sender)
    {
    }
}
