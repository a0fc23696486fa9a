/*
 * Holds one player's serialized component updates, with a halved, clamped ping and a 24-bit frame
 * number packed into one header word.
 */
using UnityEngine;

public partial class NetworkScene : MonoBehaviour {

    private class SceneUpdatePacket {

        public uint header { get; set; }

        public byte sender { get; set; }

        public byte[] data { get; set; }

        public int GetPing() {
            return 2 * (int)((header >> 24) & 0xff);
        }

        public uint GetFrame() {
            return header & 0xffffff;
        }

        public void Init(byte packetSender, uint packetFrame, int packetPing, byte[] packetData) {
            sender = packetSender;

            // Ping is halved to fit a byte: 600 stores 255 and reads back as 510, while 37 stores
            // 18 and reads back as 36.
            byte packetPingNormalized = (byte)((packetPing / 2 < 255) ? (packetPing / 2) : 255);
            header = ((uint)packetPingNormalized) << 24 | (packetFrame & 0xffffff);

            data = packetData;
        }

    }
	
}
