using Concentus;
using ZalmeTro.Guest.Audio;

namespace ZalmeTro.Tests;

public class AudioTests
{
    [Fact]
    public void OpusPacket_IsDecodedIntoThePlaybackBuffer()
    {
        // 20 ms of a 440 Hz stereo tone, as the host sends it
        var pcm = new short[960 * 2];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (i / 2) / 48000.0));
        var packet = new byte[1275];
        int size = OpusCodecFactory.CreateEncoder(48000, 2).Encode(pcm, 960, packet, packet.Length);

        using var player = new AudioPlayer();
        player.Initialize();  // off Windows it plays to the sound device's stand-in (stubs/WindowsDesktop)
        player.ProcessAudioPacket(packet[..size]);

        Assert.Equal(TimeSpan.FromMilliseconds(20), player.GetBufferedDuration());
    }
}
