/*
 * Writes Unity vectors and quaternions as consecutive floats and reads them back. It also adds
 * LiteNetLib helpers that serialize a packet through a NetPacketProcessor into a new writer and
 * send it to one peer or to every connected peer. A reader must call the Get method that matches
 * the Put used, at the same point in the stream.
 */
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

public static class NetworkUtils
{
    public static void Put(NetDataWriter writer, Vector2 vector)
    {
        writer.Put(vector.x);
        writer.Put(vector.y);
    }

    public static void Put(NetDataWriter writer, Vector3 vector)
    {
        writer.Put(vector.x);
        writer.Put(vector.y);
        writer.Put(vector.z);
    }

    public static void Put(NetDataWriter writer, Quaternion quaternion)
    {
        writer.Put(quaternion.x);
        writer.Put(quaternion.y);
        writer.Put(quaternion.z);
        writer.Put(quaternion.w);
    }

    public static Vector2 GetVector2(NetDataReader reader)
    {
        // C# evaluates arguments left to right, so the floats come back as x then y, the order Put
        // wrote them.
        return new Vector2(reader.GetFloat(), reader.GetFloat());
    }

    public static Vector3 GetVector3(NetDataReader reader)
    {
        return new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }

    public static Quaternion GetQuaternion(NetDataReader reader)
    {
        // Four 4-byte floats, 16 bytes in all, are read as x, y, z, w, the order Put wrote them.
        return new Quaternion(reader.GetFloat(), reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }

    // Call forms of the older LiteNetLib that Network and NetworkScene use in several places.
    public static void Send<T>(this NetPacketProcessor packets, NetPeer peer, T packet, DeliveryMethod method) where T : class, new()
    {
        peer.Send(Write(packets, packet), method);
    }

    public static void Send<T>(this NetPacketProcessor packets, NetManager manager, T packet, DeliveryMethod method) where T : class, new()
    {
        manager.SendToAll(Write(packets, packet), method);
    }

    private static NetDataWriter Write<T>(NetPacketProcessor packets, T packet) where T : class, new()
    {
        var writer = new NetDataWriter();
        packets.Write(writer, packet);
        return writer;
    }

    extension(NetManager manager)
    {
        // Each read fills a new list, a snapshot that later connects or disconnects leave
        // unchanged.
        public List<NetPeer> ConnectedPeerList
        {
            get
            {
                var peers = new List<NetPeer>();
                manager.GetConnectedPeers(peers);
                return peers;
            }
        }
    }
}
