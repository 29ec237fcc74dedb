using System;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// One decoded picture: BGRA, 4 bytes a pixel, rows packed (Width * 4 bytes)
/// </summary>
public sealed class DecodedVideoFrame : IDisposable
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[]? Data { get; set; }
    public long CaptureUtcTicks { get; init; }

    public void Dispose() => Data = null;
}
