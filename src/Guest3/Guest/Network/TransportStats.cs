/*
 * Immutable snapshot of transport counters: init-only properties are set once in an object
 * initializer, with TransportType defaulting to "Unknown" and FecParityPackets to 2.
 */
namespace ZalmeTro.Guest.Network;

/// <summary>
/// Transport statistics
/// </summary>
public record TransportStats
{
    public int Rtt { get; init; }
    public int PacketsSent { get; init; }
    public int PacketsReceived { get; init; }
    public int PacketsLost { get; init; }
    public int FecRecovered { get; init; }
    public float BitrateKbps { get; init; }
    public string TransportType { get; init; } = "Unknown";
    public int FecParityPackets { get; init; } = 2;
}
