using System.Diagnostics;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Video;

namespace ZalmeTro.Tests;

// SoftwareDecoder (FFmpeg 7.1 from setup.sh) on access units that Debian's ffmpeg makes.
public class DecodingTests
{
    // The decoder runs a thread a core and holds back a frame for each thread but one
    static readonly int Frames = Environment.ProcessorCount + 3;

    // A clip as Annex-B access units, encoded as a streaming host does (zerolatency), an access unit delimiter before each
    static List<byte[]> AccessUnits(string codec, string source, int frames)
    {
        var file = Path.GetTempFileName();
        var lib = codec == "hevc" ? "libx265 -x265-params aud=1:log-level=error" : "libx264 -x264-params aud=1";
        using (var ff = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i {source} -frames:v {frames} -c:v {lib} -tune zerolatency -f {codec} {file}") { RedirectStandardError = true })!)
            Assert.True(ff.WaitForExit(60000));
        var nals = H264NalParser.ParseNalUnits(File.ReadAllBytes(file));
        File.Delete(file);
        var units = new List<List<NalUnit>>();
        foreach (var nal in nals)
        {
            int type = codec == "hevc" ? (nal.Payload[0] >> 1) & 0x3F : nal.Payload[0] & 0x1F;
            if (type == (codec == "hevc" ? 35 : 9) || units.Count == 0) units.Add(new());
            units[^1].Add(nal);
        }
        return units.Select(H264NalParser.CombineNalUnits).ToList();
    }

    static (IVideoDecoder, List<DecodedVideoFrame>) Decoder(string codec)
    {
        var decoder = HardwareDecoderFactory.CreateDecoder(codec, false, null);
        var frames = new List<DecodedVideoFrame>();
        decoder.OnFrameDecoded += frames.Add;
        Assert.True(decoder.Initialize());
        return (decoder, frames);
    }

    static void AssertPixels(DecodedVideoFrame frame, int b, int g, int r)
    {
        Assert.Equal(frame.Width * frame.Height * 4, frame.Data!.Length);
        for (int i = 0; i < frame.Data.Length; i += 4)
        {
            Assert.InRange(frame.Data[i], b - 8, b + 8);
            Assert.InRange(frame.Data[i + 1], g - 8, g + 8);
            Assert.InRange(frame.Data[i + 2], r - 8, r + 8);
        }
    }

    [Fact]
    public void Hevc_AccessUnits_DecodeToBgraFrames()
    {
        var (decoder, frames) = Decoder("hevc");
        using var _ = decoder;
        foreach (var au in AccessUnits("hevc", "color=c=red:s=64x48", Frames))
            Assert.True(decoder.DecodePacket(au, au.Length, 1234));

        Assert.NotEmpty(frames);
        Assert.All(frames, f => Assert.Equal((64, 48, 1234L), (f.Width, f.Height, f.CaptureUtcTicks)));
        AssertPixels(frames[0], 0, 0, 255);
        Assert.Equal((64, 48), (decoder.Width, decoder.Height));
    }

    [Fact]
    public void H264_InThePipelinesReusedFrameBuffer_DecodesOnlyEachFramesLength()
    {
        var (decoder, frames) = Decoder("h264");
        var (reference, expected) = Decoder("h264");
        using var _ = decoder;
        using var __ = reference;
        var buffer = new byte[1 << 16];  // stale bytes of the larger first frame stay behind each later one
        foreach (var au in AccessUnits("h264", "color=c=blue:s=64x48,hue=H=t*3", Frames + 25))
        {
            au.CopyTo(buffer, 0);
            Assert.True(decoder.DecodePacket(buffer, au.Length, 0));
            reference.DecodePacket(au, au.Length, 0);
        }

        AssertPixels(frames[0], 255, 0, 0);
        Assert.Equal(expected.Select(f => f.Data), frames.Select(f => f.Data));
    }

    [Fact]
    public void SizeChange_GivesFramesOfTheNewSize()
    {
        var (decoder, frames) = Decoder("hevc");
        using var _ = decoder;
        foreach (var au in AccessUnits("hevc", "color=c=green:s=64x48", 3).Concat(AccessUnits("hevc", "color=c=white:s=96x64", Frames)))
            decoder.DecodePacket(au, au.Length, 0);

        Assert.Equal((64, 48), (frames[0].Width, frames[0].Height));
        Assert.Equal((96, 64), (frames[^1].Width, frames[^1].Height));
        AssertPixels(frames[^1], 255, 255, 255);
        Assert.Equal((96, 64), (decoder.Width, decoder.Height));
    }

    [Fact]
    public void BytesThatAreNotVideo_CountAsErrors_AndRaiseNoFrame()
    {
        var (decoder, frames) = Decoder("hevc");
        using var _ = decoder;
        var junk = new byte[500];
        new Random(1).NextBytes(junk);

        for (int i = 0; i < Environment.ProcessorCount; i++)  // errors come back a call later for each thread but one
            decoder.DecodePacket(junk, junk.Length, 0);

        Assert.Empty(frames);
        Assert.NotEqual(0, decoder.DecodeErrors);
        Assert.Equal(decoder.DecodeAttempts, decoder.DecodeSuccess + decoder.DecodeErrors);
    }
}
