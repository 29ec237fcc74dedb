using System;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// Video decoder the rendering pipeline feeds with access units
/// </summary>
public interface IVideoDecoder : IDisposable
{
    event Action<DecodedVideoFrame> OnFrameDecoded;
    event Action<string> OnError;
    event Action<string> OnLog;

    int Width { get; }
    int Height { get; }
    string CodecName { get; }
    string HardwareAccel { get; }
    string PixelFormat { get; }

    int DecodeAttempts { get; }
    int DecodeSuccess { get; }
    int DecodeErrors { get; }
    double DecodeSuccessRate { get; }

    bool Initialize();
    void SetD3D11Device(ID3D11Device device, int width = 0, int height = 0);
    bool DecodePacket(byte[] data, int length, long captureUtcTicks);
}
