using System;

namespace ZalmeTro.Guest.Models;

/// <summary>
/// Información de conexión del Guest
/// </summary>
public sealed class ConnectionInfo
{
    /// <summary>
    /// Unique ID del computador Guest (16 chars hexadecimal)
    /// </summary>
    public required string GuestUniqueId { get; init; }

    /// <summary>
    /// Dirección del Server
    /// </summary>
    public required string ServerAddress { get; init; }

    /// <summary>
    /// Puerto del Server
    /// </summary>
    public required int ServerPort { get; init; }

    /// <summary>
    /// PC Room ID asignado al Guest
    /// </summary>
    public string? PcRoomUniqueId { get; init; }

    /// <summary>
    /// COM Number del Guest
    /// </summary>
    public int ComNum { get; init; }

    /// <summary>
    /// Timestamp de conexión
    /// </summary>
    public DateTime ConnectedAt { get; set; }

    /// <summary>
    /// Estado de la conexión
    /// </summary>
    public ConnectionState State { get; set; }
}
