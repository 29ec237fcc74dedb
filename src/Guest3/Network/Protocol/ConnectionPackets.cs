using System;
using System.Text;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Server refuses the session: [Reason u8][Message UTF-8]
/// </summary>
public static class ConnectionRejectedPacket
{
    public static (byte reason, string message) Deserialize(ReadOnlySpan<byte> data)
    {
        return (data[0], Encoding.UTF8.GetString(data.Slice(1)));
    }
}

/// <summary>
/// Client is ready to receive the stream: [Client Unix ms i64]
/// </summary>
public sealed class HandshakeReadyPacket
{
    public long ClientUnixMs { get; init; }

    public static HandshakeReadyPacket Create() => new() { ClientUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };

    public byte[] ToBytes() => BitConverter.GetBytes(ClientUnixMs);
}
