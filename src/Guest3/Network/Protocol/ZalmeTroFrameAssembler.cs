using System;
using System.Collections.Generic;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Joins the chunks of one packet (per Type and ComNumber) back into its whole payload
/// </summary>
public sealed class ZalmeTroFrameAssembler
{
    public readonly record struct FrameAssemblerStats(long CompletedFrames, long DuplicateChunks, long OutOfRangeChunks);

    private sealed class PendingFrame
    {
        public byte[]?[] Chunks = Array.Empty<byte[]?>();
        public int Received;
        public int Length;
    }

    private readonly Dictionary<(PacketType, ushort), PendingFrame> _pending = new();
    private long _completedFrames;
    private long _duplicateChunks;
    private long _outOfRangeChunks;

    public Action<string>? OnDiagnostic;

    /// <summary>
    /// Add one chunk; returns the whole payload when its last chunk is in, otherwise null
    /// </summary>
    public byte[]? ProcessChunk(ZalmeTroPacketHeader header, ReadOnlySpan<byte> payload)
    {
        if (header.ChunkIndex >= header.ChunkCount)
        {
            _outOfRangeChunks++;
            OnDiagnostic?.Invoke($"Out-of-range chunk {header.ChunkIndex}/{header.ChunkCount} ({header.Type})");
            return null;
        }

        if (header.ChunkCount == 1)
        {
            _completedFrames++;
            return payload.ToArray();
        }

        var key = (header.Type, header.ComNumber);
        if (!_pending.TryGetValue(key, out var frame) || frame.Chunks.Length != header.ChunkCount)
        {
            frame = new PendingFrame { Chunks = new byte[]?[header.ChunkCount] };
            _pending[key] = frame;
        }

        if (frame.Chunks[header.ChunkIndex] != null)
        {
            _duplicateChunks++;
            OnDiagnostic?.Invoke($"Duplicate chunk {header.ChunkIndex}/{header.ChunkCount} ({header.Type})");
            return null;
        }

        frame.Chunks[header.ChunkIndex] = payload.ToArray();
        frame.Received++;
        frame.Length += payload.Length;
        if (frame.Received < frame.Chunks.Length)
            return null;

        _pending.Remove(key);
        var result = new byte[frame.Length];
        int offset = 0;
        foreach (var chunk in frame.Chunks)
        {
            chunk!.CopyTo(result, offset);
            offset += chunk.Length;
        }

        _completedFrames++;
        return result;
    }

    public FrameAssemblerStats GetStats() => new(_completedFrames, _duplicateChunks, _outOfRangeChunks);
}
