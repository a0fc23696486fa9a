/*
 * Owns one LiteNetLib client connection to a backend and keeps it up. Connect parses host:port and
 * starts a NetManager, and each Poll handles its events and dials again while nothing is connected
 * or connecting. Listener callbacks set Status and tell Network, and the first latency report
 * fixes TimeOffset.
 */
using System;
using LiteNetLib;
using UnityEngine;

// The game's persistent link to its backend server
public class ServerLink
{
    public static ServerLink Instance { get; } = new ServerLink();

    private NetManager netManager;
    private string host;
    private int port;
    private float nextConnectTime;

    public Network.NetworkConnectionStatus Status { get; private set; } = Network.NetworkConnectionStatus.NotConnected;
    public long TimeOffset { get; private set; }
    public bool IsTimeSyncDone { get; private set; }

    public void Connect(string address)
    {
        string[] split = address.Split(':');
        // Exactly one colon and a numeric port are needed; anything else is logged and leaves no
        // manager, so Poll returns at once.
        if (split.Length != 2 || !int.TryParse(split[1], out port))
        {
            Debug.LogError("Could not parse server address: " + address);
            return;
        }

        host = split[0];
        var listener = new EventBasedNetListener();
        listener.PeerConnectedEvent += peer => SetStatus(Network.NetworkConnectionStatus.Connected);
        listener.PeerDisconnectedEvent += (peer, info) => SetStatus(Network.NetworkConnectionStatus.NotConnected);
        listener.NetworkLatencyUpdateEvent += (peer, latency) =>
        {
            if (!IsTimeSyncDone)
            {
                // Set only once, from the first latency report: ticks divided by 10 000 give
                // milliseconds, so 25 000 000 ticks make 2500 ms.
                TimeOffset = peer.RemoteTimeDelta / TimeSpan.TicksPerMillisecond;
                IsTimeSyncDone = true;
            }
        };
        netManager = new NetManager(listener);
        netManager.Start();
    }

    public void Poll()
    {
        if (netManager == null)
        {
            return;
        }

        netManager.PollEvents();
        if (netManager.ConnectedPeersCount == 0 && netManager.GetPeersCount(ConnectionState.Outgoing) == 0 &&
            Time.realtimeSinceStartup >= nextConnectTime)
        {
            // The next try is booked before dialling, so attempts come at most every 2 seconds;
            // the first Poll dials at once because nextConnectTime starts at 0.
            nextConnectTime = Time.realtimeSinceStartup + 2;
            netManager.Connect(host, port, Network.SharedKey);
        }
    }

    public void Shutdown()
    {
        netManager?.Stop();
        netManager = null;
        Status = Network.NetworkConnectionStatus.NotConnected;
    }

    private void SetStatus(Network.NetworkConnectionStatus status)
    {
        Status = status;
        Network.UpdateConnectionStatus();
    }
}
