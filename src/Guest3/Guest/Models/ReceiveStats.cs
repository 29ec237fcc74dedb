using System;

namespace ZalmeTro.Guest.Models;

/// <summary>
/// Estadísticas de recepción en el Guest
/// </summary>
public sealed class ReceiveStats
{
    /// <summary>
    /// Frames recibidos totales
    /// </summary>
    public long FramesReceived { get; set; }

    /// <summary>
    /// Bytes recibidos totales
    /// </summary>
    public long BytesReceived { get; set; }

    /// <summary>
    /// Paquetes recibidos totales
    /// </summary>
    public long PacketsReceived { get; set; }

    /// <summary>
    /// Paquetes perdidos
    /// </summary>
    public long PacketsLost { get; set; }

    /// <summary>
    /// FPS actual
    /// </summary>
    public int CurrentFps { get; set; }

    /// <summary>
    /// Latencia promedio en ms
    /// </summary>
    public long AverageLatency { get; set; }

    /// <summary>
    /// Bitrate actual en bps
    /// </summary>
    public long CurrentBitrate { get; set; }

    /// <summary>
    /// Timestamp de última actualización
    /// </summary>
    public DateTime LastUpdateTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Returns every counter to zero, as after construction. LastUpdateTime is restamped with
    /// UtcNow, matching the initializer, rather than cleared to default.
    /// </summary>
    public void Reset()
    {
        FramesReceived = 0;
        BytesReceived = 0;
        PacketsReceived = 0;
        PacketsLost = 0;
        CurrentFps = 0;
        AverageLatency = 0;
        CurrentBitrate = 0;
        LastUpdateTime = DateTime.UtcNow;
    }
}
