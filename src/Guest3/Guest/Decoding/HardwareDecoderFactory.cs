using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// Picks the video decoder: the software (CPU) decoder is the one there is, with or without a D3D11 device
/// </summary>
public static class HardwareDecoderFactory
{
    public static IVideoDecoder CreateDecoder(string codecName, bool useGpuPipe, ID3D11Device? device)
    {
        return new SoftwareDecoder(codecName);
    }
}
