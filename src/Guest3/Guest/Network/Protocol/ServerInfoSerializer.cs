/*
 * Defines ServerInfo, the stream settings the guest receives when connecting, and its binary form.
 * Serialize writes an int32 length followed by UTF-8 bytes for EncoderType, then the same for
 * Codec, then seven int32 values in field order from Width to MaxFrameSize. TryDeserialize reads
 * the same layout. It accepts data without the last three integers and derives defaults for them.
 */
using System;
using System.Text;

namespace ZalmeTro.Guest.Network.Protocol;

/// <summary>
/// Información del servidor recibida al conectar
/// </summary>
public struct ServerInfo
{
    public string EncoderType;
    public string Codec;
    public int Width;               // Stream width (matches actual screen - no downscale)
    public int Height;              // Stream height (matches actual screen - no downscale)
    public int TargetFps;
    public int Bitrate;             // En bps

    // Campos nuevos (opcionales, para compatibilidad con Server que no los envía)
    public int ActualScreenWidth;   // Real screen width (same as Width now)
    public int ActualScreenHeight;  // Real screen height (same as Height now)
    /// <summary>
    /// Upper bound in bytes for one encoded frame.
    /// </summary>
    public int MaxFrameSize;        // NVENC max frame size

    /// <summary>
    /// Bitrate is shown in whole kbps, for example 8000000 becomes 8000. MaxFrameSize is shown in
    /// whole KB.
    /// </summary>
    public override string ToString()
    {
        return $"ServerInfo[Encoder:{EncoderType}, Codec:{Codec}, " +
               $"Stream:{Width}x{Height}, Screen:{ActualScreenWidth}x{ActualScreenHeight}, {TargetFps}fps, " +
               $"{Bitrate / 1000}kbps, MaxFrame:{MaxFrameSize / 1024}KB]";
    }
}

public static class ServerInfoSerializer
{
    public static byte[] Serialize(ServerInfo info)
    {
        byte[] encoderBytes = System.Text.Encoding.UTF8.GetBytes(info.EncoderType);
        byte[] codecBytes = System.Text.Encoding.UTF8.GetBytes(info.Codec);

        // Two length prefixes, both strings and seven integers. For example, a 5-byte encoder name
        // and a 4-byte codec name give 4 + 5 + 4 + 4 + 28 = 45 bytes.
        byte[] data = new byte[4 + encoderBytes.Length + 4 + codecBytes.Length + 7 * 4];

        int offset = 0;

        // BitConverter writes in machine byte order, so both ends must share endianness.
        BitConverter.GetBytes(encoderBytes.Length).CopyTo(data, offset); offset += 4;
        encoderBytes.CopyTo(data, offset); offset += encoderBytes.Length;

        BitConverter.GetBytes(codecBytes.Length).CopyTo(data, offset); offset += 4;
        codecBytes.CopyTo(data, offset); offset += codecBytes.Length;

        BitConverter.GetBytes(info.Width).CopyTo(data, offset); offset += 4;
        BitConverter.GetBytes(info.Height).CopyTo(data, offset); offset += 4;
        BitConverter.GetBytes(info.TargetFps).CopyTo(data, offset); offset += 4;
        BitConverter.GetBytes(info.Bitrate).CopyTo(data, offset); offset += 4;
        BitConverter.GetBytes(info.ActualScreenWidth).CopyTo(data, offset); offset += 4;
        BitConverter.GetBytes(info.ActualScreenHeight).CopyTo(data, offset); offset += 4;
        BitConverter.GetBytes(info.MaxFrameSize).CopyTo(data, offset);

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ServerInfo info)
    {
        info = default;
        
        try
        {
            int offset = 0;
            
            // A short buffer or a negative or too-large length makes Slice throw, and the catch
            // turns that into false.
            int encoderLen = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
            info.EncoderType = System.Text.Encoding.UTF8.GetString(data.Slice(offset, encoderLen)); offset += encoderLen;
            
            int codecLen = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
            info.Codec = System.Text.Encoding.UTF8.GetString(data.Slice(offset, codecLen)); offset += codecLen;
            
            info.Width = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
            info.Height = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
            info.TargetFps = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
            info.Bitrate = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
            
            // Campos opcionales (compatibilidad con Server que no los envía)
            if (offset + 12 <= data.Length)
            {
                info.ActualScreenWidth = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.ActualScreenHeight = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.MaxFrameSize = BitConverter.ToInt32(data.Slice(offset, 4));
            }
            else
            {
                // Valores por defecto si Server es antiguo
                info.ActualScreenWidth = info.Width;
                info.ActualScreenHeight = info.Height;
                // Defaults to one 12-bit-per-pixel frame, for example 1920 x 1080 x 3 / 2 =
                // 3110400 bytes.
                info.MaxFrameSize = info.Width * info.Height * 3 / 2;
            }
            
            return true;
        }
        catch
        {
            // On false, info may hold fields read before the failure, so callers should ignore it.
            return false;
        }
    }
}
