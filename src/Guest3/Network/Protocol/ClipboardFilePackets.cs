using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Files on the server clipboard: [FileCount i32] then per file [NameLength i32][Name UTF-8]
/// </summary>
public sealed class ClipboardFileNotificationPacket
{
    public int FileCount => FileNames.Count;
    public List<string> FileNames { get; } = new();

    public static ClipboardFileNotificationPacket Deserialize(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        var packet = new ClipboardFileNotificationPacket();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
            packet.FileNames.Add(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
        return packet;
    }
}

/// <summary>
/// Files pasted from the server clipboard:
/// [DestLength i32][DestinationPath UTF-8][FileCount i32] then per file
/// [PathLength i32][RelativePath UTF-8][IsDirectory u8][ContentLength i32][Content]
/// </summary>
public sealed class ClipboardPastePacket
{
    public sealed class FileEntry
    {
        public string RelativePath { get; init; } = "";
        public bool IsDirectory { get; init; }
        public byte[] Content { get; init; } = Array.Empty<byte>();
    }

    public string DestinationPath { get; init; } = "";
    public List<FileEntry> Files { get; } = new();

    public static ClipboardPastePacket Deserialize(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        var packet = new ClipboardPastePacket { DestinationPath = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())) };
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            packet.Files.Add(new FileEntry
            {
                RelativePath = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())),
                IsDirectory = reader.ReadByte() != 0,
                Content = reader.ReadBytes(reader.ReadInt32())
            });
        }
        return packet;
    }
}
