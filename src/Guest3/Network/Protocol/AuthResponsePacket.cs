using System;
using System.Buffers.Binary;
using System.Text;

namespace ZalmeTro.Network.Protocol;

public enum AuthResult : byte
{
    None = 0,
    Accept = 1,
    Reject = 2
}

/// <summary>
/// AuthResponse (0x1E) payload: [Result u8][RetryAfter ms i32][Reason UTF-8]
/// </summary>
public sealed class AuthResponsePacket
{
    public AuthResult Result { get; init; }
    public int RetryAfter { get; init; }
    public string Reason { get; init; } = "";

    public static AuthResponsePacket Deserialize(ReadOnlySpan<byte> data)
    {
        return new AuthResponsePacket
        {
            Result = (AuthResult)data[0],
            RetryAfter = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4)),
            Reason = Encoding.UTF8.GetString(data.Slice(5))
        };
    }
}
