using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// TCP chunk header, 12 bytes little-endian:
/// [Type u16][ComNumber u16][ChunkIndex u16][ChunkCount u16][PayloadLength u32]
/// A packet is sent as ChunkCount chunks of at most 1459 payload bytes each.
/// </summary>
public readonly struct ZalmeTroPacketHeader
{
    public const int Size = 12;
    public const int MaxChunkPayload = 1459;

    public PacketType Type { get; init; }
    public ushort ComNumber { get; init; }
    public ushort ChunkIndex { get; init; }
    public ushort ChunkCount { get; init; }
    public uint PayloadLength { get; init; }

    public static bool TryParse(ReadOnlySpan<byte> data, out ZalmeTroPacketHeader header)
    {
        header = default;
        if (data.Length < Size)
            return false;

        header = new ZalmeTroPacketHeader
        {
            Type = (PacketType)BinaryPrimitives.ReadUInt16LittleEndian(data),
            ComNumber = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2)),
            ChunkIndex = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4)),
            ChunkCount = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6)),
            PayloadLength = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8))
        };
        return header.ChunkCount > 0;
    }

    /// <summary>
    /// Split a payload into header+chunk buffers (an empty payload gives one empty chunk)
    /// </summary>
    public static List<byte[]> CreateChunks(PacketType type, ReadOnlyMemory<byte> payload, ushort comNumber)
    {
        int count = Math.Max(1, (payload.Length + MaxChunkPayload - 1) / MaxChunkPayload);
        var chunks = new List<byte[]>(count);

        for (int i = 0; i < count; i++)
        {
            var part = payload.Span.Slice(i * MaxChunkPayload, Math.Min(MaxChunkPayload, payload.Length - i * MaxChunkPayload));
            var chunk = new byte[Size + part.Length];

            BinaryPrimitives.WriteUInt16LittleEndian(chunk, (ushort)type);
            BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(2), comNumber);
            BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(4), (ushort)i);
            BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(6), (ushort)count);
            BinaryPrimitives.WriteUInt32LittleEndian(chunk.AsSpan(8), (uint)part.Length);
            part.CopyTo(chunk.AsSpan(Size));

            chunks.Add(chunk);
        }

        return chunks;
    }
}
