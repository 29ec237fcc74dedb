namespace ZalmeTro.Guest.Rendering;

/// <summary>
/// Detailed streaming statistics (decoder, network, latency, FEC) reported once a second
/// </summary>
public class DetailedStats
{
    public string Resolution { get; set; } = "";
    public double CurrentFps { get; set; }
    public string Codec { get; set; } = "";
    public string HardwareAccel { get; set; } = "";
    public string PixelFormat { get; set; } = "";
    public int DecodeAttempts { get; set; }
    public int DecodeSuccess { get; set; }
    public int DecodeErrors { get; set; }
    public double DecodeSuccessRate { get; set; }
    public long ConnectionSpeed { get; set; }
    public long TotalBytesReceived { get; set; }
    public int PacketsReceived { get; set; }
    public int TotalFrames { get; set; }
    public int DecodedFrames { get; set; }
    public int DroppedFrames { get; set; }
    public long AssemblerCompletedFrames { get; set; }
    public long AssemblerDuplicateChunks { get; set; }
    public long AssemblerOutOfRangeChunks { get; set; }
    public double AverageFps { get; set; }
    public long AverageBitrate { get; set; }
    public double ConnectionDuration { get; set; }
    public double E2ELatencyMs { get; set; }
    public double ServerLatencyMs { get; set; }
    public double NetworkLatencyMs { get; set; }
    public double DecodeLatencyMs { get; set; }
    public double RenderLatencyMs { get; set; }
    public int FecParityPackets { get; set; }
    public int FecTotalPackets { get; set; }
    public int FecLostPackets { get; set; }
    public double FecPacketLossRate { get; set; }
    public int FecRecoveredFrames { get; set; }
    public double FecRecoveryRate { get; set; }
}
