namespace ZalmeTro.Shared.Gateway;

/// <summary>
/// Device information sent to the Gateway Server on login/heartbeat.
/// Uses device_id (globally unique) as the primary signaling identifier.
/// Port indicates signaling status: 0=not registered, 1=registered.
/// </summary>
public class DeviceInfo
{
    /// <summary>Device identifier (displayed as device_code in the UI).</summary>
    public required string DeviceId { get; set; }

    /// <summary>External account login ID. Used with LoginNum to prevent duplicate sessions.</summary>
    public required string LoginId { get; set; }

    /// <summary>Login session instance number. Higher number takes priority.</summary>
    public int? LoginNum { get; set; }

    /// <summary>Internal/local IP address of the device.</summary>
    public required string InsideIp { get; set; }

    /// <summary>MAC address of the device.</summary>
    public required string Mac { get; set; }

    /// <summary>Application version string.</summary>
    public required string Version { get; set; }

    /// <summary>Signaling status: 0=not registered with signaling server, 1=registered.</summary>
    public int Port { get; set; }

    /// <summary>GPU model name for gateway device classification and filtering.</summary>
    public string? GpuName { get; set; }

    /// <summary>Store name for gateway device organization.</summary>
    public string? StoreName { get; set; }

    /// <summary>Region for geographic classification.</summary>
    public string? Region { get; set; }

    /// <summary>Latitude for geographic visualization.</summary>
    public double? Latitude { get; set; }

    /// <summary>Longitude for geographic visualization.</summary>
    public double? Longitude { get; set; }
}

/// <summary>
/// Peer connection information for P2P detection.
/// </summary>
public class PeerInfo
{
    /// <summary>Unique identifier of the source device.</summary>
    public long SrcUniqueId { get; set; }

    /// <summary>Unique identifier of the destination device.</summary>
    public long DestUniqueId { get; set; }

    /// <summary>Public IP address of the peer.</summary>
    public string PublicIp { get; set; } = "";

    /// <summary>P2P port of the peer.</summary>
    public int Port { get; set; }
}
