using System;
using System.Diagnostics;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// Client/server clock offset (server_time = client_time + offset) and latency helpers
/// </summary>
public static class TimeSync
{
    private static readonly long _startUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static long _serverTimeOffsetMs;

    public static void Reset()
    {
        _serverTimeOffsetMs = 0;
    }

    public static long GetCurrentUnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static double GetHighPrecisionUnixMs() => _startUnixMs + _clock.Elapsed.TotalMilliseconds;

    public static void SetServerTimeOffset(long serverUnixMs, long clientUnixMs)
    {
        _serverTimeOffsetMs = serverUnixMs - clientUnixMs;
    }

    public static long GetServerTimeOffsetMs() => _serverTimeOffsetMs;

    public static long ClientToServerTime(long clientUnixMs) => clientUnixMs + _serverTimeOffsetMs;

    public static double CalculateLatencyMsFromUs(long startUs, long endUs) => (endUs - startUs) / 1000.0;
}
