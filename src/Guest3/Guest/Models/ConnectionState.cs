namespace ZalmeTro.Guest.Models;

/// <summary>
/// Estado de la conexión
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected
}
