using System.Net;
using System.Net.Sockets;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.PcRoom.Network;
using ZalmeTro.Video;
using ServerInfo = ZalmeTro.Guest.Network.Protocol.ServerInfo;
using ServerInfoSerializer = ZalmeTro.Guest.Network.Protocol.ServerInfoSerializer;

namespace ZalmeTro.Tests;

public class ChannelTests
{
    [Fact]
    public async Task UdpInputClient_SendsInputTheServerReadsBack_AndRaisesAudio()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var client = new UdpInputClient();
        var audio = new TaskCompletionSource<byte[]>();
        client.OnAudioReceived += data => audio.TrySetResult(data);
        Assert.True(client.Connect("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint!).Port));

        client.SendPing();
        var ping = await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new byte[] { 255 }, ping.Buffer);

        client.SendMouseInput(new MouseInputPacket { X = 640, Y = -3, MouseData = 120, Flags = 0x0801 });
        var mouse = (await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        Assert.Equal((1, 17), (mouse[0], mouse.Length));
        var m = InputPacketSerializer.DeserializeMouse(mouse.AsSpan(1));
        Assert.Equal((640, -3, 120, 0x0801u), (m.X, m.Y, m.MouseData, m.Flags));

        client.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = 0x41, ScanCode = 0x1E, Flags = 2 });
        var key = (await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        Assert.Equal((2, 9), (key[0], key.Length));
        var k = InputPacketSerializer.DeserializeKeyboard(key.AsSpan(1));
        Assert.Equal((0x41, 0x1E, 2u), (k.VirtualKey, k.ScanCode, k.Flags));

        server.Send(new byte[] { 3, 0xAA, 0xBB }, ping.RemoteEndPoint);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, await audio.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    static byte[] Legacy(uint frame, ushort seq, ushort total, UdpVideoPacket.PacketType type, bool key, byte[] data) => new UdpVideoPacket
    {
        FrameNumber = frame, Sequence = seq, TotalPackets = total, Type = type,
        Flags = (byte)(key ? 1 : 0), DataLength = (ushort)data.Length, Data = data
    }.Serialize();

    [Fact]
    public async Task UdpVideoTransport_ReassemblesFrame_AndRecoversLostPacketWithXorFec()
    {
        using var transport = new UdpVideoTransport(17557);
        var frames = new System.Collections.Concurrent.BlockingCollection<(byte[] Data, bool Key)>();
        transport.OnFrameReceived += (data, _, key) => frames.Add((data, key));
        Assert.True(await transport.StartAsync());
        using var server = new UdpClient();
        var client = new IPEndPoint(IPAddress.Loopback, 17557);
        var V = UdpVideoPacket.PacketType.VideoData;

        server.Send(Legacy(1, 1, 2, V, true, "BB"u8.ToArray()), client);
        server.Send(Legacy(1, 0, 2, V, true, "AA"u8.ToArray()), client);
        Assert.True(frames.TryTake(out var whole, 5000));
        Assert.Equal(("AABB", true), (System.Text.Encoding.ASCII.GetString(whole.Data), whole.Key));

        var parts = new List<byte[]> { "xx"u8.ToArray(), "yy"u8.ToArray(), "zz"u8.ToArray() };
        var parity = ReedSolomonFEC.EncodeFEC(parts, 1)[0];
        server.Send(Legacy(2, 0, 3, V, false, parts[0]), client);
        server.Send(Legacy(2, 2, 3, V, false, parts[2]), client);
        server.Send(Legacy(2, 0, 3, UdpVideoPacket.PacketType.FEC, false, parity), client);
        await Task.Delay(FrameReassembler.FRAME_TIMEOUT_MS + 100);
        server.Send(Legacy(3, 0, 1, V, false, "next"u8.ToArray()), client);
        Assert.True(frames.TryTake(out var recovered, 5000));
        Assert.Equal("xxyyzz", System.Text.Encoding.ASCII.GetString(recovered.Data));
        server.Send(Legacy(4, 0, 1, V, false, "last"u8.ToArray()), client);
        Assert.True(frames.TryTake(out var next, 5000));
        Assert.Equal("next", System.Text.Encoding.ASCII.GetString(next.Data));
    }

    [Fact]
    public async Task UdpVideoClient_RequestsIdrOverTcp_WhenKeyframeIsLost()
    {
        using var peer = new Peer();
        using var connection = new TcpConnection();
        Assert.True(await connection.ConnectAsync("127.0.0.1", peer.Port));
        using var video = new UdpVideoClient(17559);
        video.SetTcpConnection(connection);
        Assert.True(video.Start());
        using var server = new UdpClient();
        var client = new IPEndPoint(IPAddress.Loopback, 17559);

        server.Send(Legacy(1, 0, 2, UdpVideoPacket.PacketType.VideoData, true, "AA"u8.ToArray()), client);
        await Task.Delay(FrameReassembler.FRAME_TIMEOUT_MS + 100);
        server.Send(Legacy(2, 0, 2, UdpVideoPacket.PacketType.VideoData, false, "BB"u8.ToArray()), client);
        Assert.Empty(peer.WaitFor(PacketType.RequestIDR));
    }

    [Fact]
    public void H264NalParser_SplitsByStartCodes_SkipsForbiddenBit_AndCombinesBack()
    {
        byte[] sps = { 0, 0, 0, 1, 0x67, 1, 2 }, pps = { 0, 0, 1, 0x68, 3 }, idr = { 0, 0, 0, 1, 0x65, 4, 5, 6 }, bad = { 0, 0, 1, 0xE5, 9 };
        var stream = sps.Concat(pps).Concat(bad).Concat(idr).ToArray();

        var units = H264NalParser.ParseNalUnits(stream);

        Assert.Equal(new[] { NalUnitType.SPS, NalUnitType.PPS, NalUnitType.CodedSliceIDR }, units.Select(u => u.Type));
        Assert.Equal((4, 3, 4), (units[0].StartCodeLength, units[1].StartCodeLength, units[2].StartCodeLength));
        Assert.True(units[2].IsKeyFrame);
        Assert.Equal(sps.Concat(pps).Concat(idr), H264NalParser.CombineNalUnits(units));
    }

    [Fact]
    public void ServerInfoSerializer_RoundTrips_AndFillsDefaultsForTheShortOldForm()
    {
        var info = new ServerInfo { EncoderType = "NVENC", Codec = "HEVC", Width = 1920, Height = 1080, TargetFps = 60, Bitrate = 20_000_000, ActualScreenWidth = 3840, ActualScreenHeight = 2160, MaxFrameSize = 500_000 };
        var data = ServerInfoSerializer.Serialize(info);
        Assert.True(ServerInfoSerializer.TryDeserialize(data, out var back));
        Assert.Equal(info, back);

        Assert.True(ServerInfoSerializer.TryDeserialize(data.AsSpan(0, data.Length - 12), out var old));
        Assert.Equal((1920, 1080, 1920 * 1080 * 3 / 2), (old.ActualScreenWidth, old.ActualScreenHeight, old.MaxFrameSize));
        Assert.False(ServerInfoSerializer.TryDeserialize(data.AsSpan(0, 10), out _));
    }

    [Fact]
    public void ConfigManager_CreatesDefaultFile_SavesAndReloads()
    {
        var path = Path.Combine(Path.GetTempPath(), $"Guest3-{Guid.NewGuid():N}.ini");
        var config = new ConfigManager(path);
        config.Load();
        Assert.Contains("Protocol=0", File.ReadAllText(path));

        config.SetInt("Settings", "Protocol", 1);
        config.SetBool("UI", "ShowStats", false);
        config.Save();
        File.AppendAllText(path, "; comment\n[Extra]\nName = spaced value \n");

        var reloaded = new ConfigManager(path);
        reloaded.Load();
        Assert.Equal(1, reloaded.GetInt("settings", "protocol"));
        Assert.False(reloaded.GetBool("UI", "ShowStats", true));
        Assert.True(reloaded.GetBool("Settings", "Sound"));
        Assert.Equal("spaced value", reloaded.GetString("Extra", "Name"));
        File.Delete(path);
    }
}
