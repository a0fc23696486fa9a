using UnityEngine;

public partial class NetworkScene {

    /// <summary>
    /// Wire form of a spawn. componentIds follow the prefab's GetComponentsInChildren order; the
    /// receiver rejects the packet if the counts differ.
    /// </summary>
    private class CreateObjectPacket {
        public int id { get; set; }
        public byte owner { get; set; }
        public int parentId { get; set; }
        public int prefab { get; set; }
        public int[] componentIds { get; set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public byte[] data { get; set; }
        public byte[] parameters { get; set; }

        //flags needs to be last byte in packet, so that it can be modified safetly via PacketManager.HandleReceivePacket
        public byte flags { get; set; }

        /// <summary>
        /// True when any bit of the given flag is set, so a combined mask passes if only one of its
        /// bits is present.
        /// </summary>
        public bool HasFlag(GameObjectFlag flag) {
            return (flags & (byte)flag) > 0;
        }
    }

}
