/*
 * Scene component that drives the ServerLink singleton: Awake records it as Instance and connects
 * to serverAddress, which must be set before the object wakes. Each Update then polls the link.
 */
using UnityEngine;

public class ServerAPI : MonoBehaviour
{
    public static ServerAPI Instance { get; private set; }

    public string serverAddress = "localhost:8900";

    public Network.NetworkConnectionStatus ServerLinkConnectionStatus => ServerLink.Instance.Status;
    public static long TimeOffset => ServerLink.Instance.TimeOffset;
    /// <summary>
    /// Integer division truncates, so 2500 ms gives 2.
    /// </summary>
    public static int TimeOffsetSeconds => (int) (TimeOffset / 1000);
    public static bool IsTimeSyncDone => ServerLink.Instance.IsTimeSyncDone;

    public void Awake()
    {
        Instance = this;
        ServerLink.Instance.Connect(serverAddress);
    }

    public void Update()
    {
        ServerLink.Instance.Poll();
    }

    public void OnDestroy()
    {
        Instance = null;
    }
}
