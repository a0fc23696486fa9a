/// <summary>
/// Plain per-player record of frame counters, ping and latency values, with no behaviour.
/// </summary>
public class PlayerNetworkInfo
{
    public uint LocalEstimatedFrame;
    public uint LastReceivedFrame;
    public int Ping;
    public float TimeAccum;
    public float AvgLatency;
    public float Latency;
}
