using System;

namespace ZalmeTro.Network.Protocol;

public enum ClipboardDataType : byte
{
    Text = 1,
    Image = 2
}

public sealed class ClipboardPacket
{
    public ClipboardDataType DataType { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Clipboard payload: [DataType u8][Data]
/// </summary>
public static class ClipboardPacketSerializer
{
    public static byte[] Serialize(ClipboardPacket packet)
    {
        var data = new byte[1 + packet.Data.Length];
        data[0] = (byte)packet.DataType;
        packet.Data.CopyTo(data, 1);
        return data;
    }

    public static ClipboardPacket Deserialize(ReadOnlySpan<byte> data)
    {
        return new ClipboardPacket
        {
            DataType = (ClipboardDataType)data[0],
            Data = data.Slice(1).ToArray()
        };
    }
}
