// Stand-in for the host PC that Guest3 streams from: TCP 7555 session (auth, ServerInfo, TimeSync, Screen video,
// clipboard, cursor, FecStats), UDP 7553 (ping, input and clipboard in; Opus audio, cursor out), UDP 11514 (UDP+FEC video).
// Video: the HEVC clip that setup.sh makes (stubs/media/testsrc.hevc); audio: a 440 Hz tone encoded with Concentus.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Concentus;
using Concentus.Enums;
using ZalmeTro.Guest.Network.Protocol;
using ZalmeTro.Network.Protocol;
using ZalmeTro.PcRoom.Network;

namespace StandIns;

public sealed class HostStandIn
{
    private const int Width = 640, Height = 360, Fps = 30;   // the clip setup.sh makes
    private const int FecChunk = 1200 - 10;                   // UDP+FEC datagrams of at most 1200 bytes

    private readonly int _port = 7555;
    private readonly bool _reject;
    private readonly string? _gatewayDeviceId;
    private readonly List<(byte[] Data, bool Key)> _clip = new();
    private readonly CancellationTokenSource _quit = new();
    private UdpClient _input = null!, _video = null!;
    private IPEndPoint? _inputClient, _videoClient;
    private DateTime _videoPingTime;
    private Session? _session;

    public event Action<string>? Printed;

    public HostStandIn(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") _port = int.Parse(args[++i]);
            else if (args[i] == "--reject") _reject = true;
            else if (args[i] == "--gateway") _gatewayDeviceId = args[++i];
        }

        var path = Path.Combine(AppContext.BaseDirectory, "media", "testsrc.hevc");
        if (File.Exists(path)) _clip = SplitAccessUnits(File.ReadAllBytes(path));
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        if (_clip.Count == 0)
        {
            Print("No video clip beside the program: run `bash setup.sh` (it makes stubs/media/testsrc.hevc with ffmpeg), then build");
            return;
        }
        using var stop = ct.Register(_quit.Cancel);
        var listener = new TcpListener(IPAddress.Any, _port);
        listener.Start();
        _input = new UdpClient(7553);
        _video = new UdpClient(11514);
        Print($"Listening on TCP {_port}, UDP 7553 and 11514{(_reject ? "; rejecting every auth" : "")}");
        Print($"Video: {_clip.Count} HEVC frames ({_clip.Count(f => f.Key)} keyframes), {Width}x{Height}, {Fps} fps, looped");
        _ = ReceiveAsync(_input, HandleInput);
        _ = ReceiveAsync(_video, HandleVideoPing);
        new Thread(ReadCommands) { IsBackground = true }.Start();
        using var gateway = _gatewayDeviceId == null ? null : await RegisterWithGatewayAsync(_gatewayDeviceId);

        try
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync(_quit.Token);
                _ = Task.Run(() => SessionAsync(tcp));
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            listener.Stop();
            _input.Dispose();
            _video.Dispose();
            _session?.Cts.Cancel();
        }
    }

    // Registers this host as a PC of stubs/Servers/pcs.json, so that the gateway lists it online and hands out its address
    private async Task<ZalmeTro.Shared.Gateway.GatewayClient> RegisterWithGatewayAsync(string deviceId)
    {
        var gateway = new ZalmeTro.Shared.Gateway.GatewayClient();
        gateway.OnUniqueIdReceived += id => Print($"Registered with the gateway as {deviceId}, UniqueId {id}");
        gateway.OnPingReceived += gateway.SendPong;
        if (await gateway.ConnectAsync("gateway.service.example", 17885))
            gateway.RegisterDevice(new ZalmeTro.Shared.Gateway.DeviceInfo { DeviceId = deviceId, LoginId = "host", LoginNum = 1, InsideIp = "127.0.0.1", Mac = "0A0000000001", Version = "stand-in" });
        else
            Print("Gateway not reachable: not registered");
        return gateway;
    }

    private void Print(string message)
    {
        Console.WriteLine($"[HOST] {message}");
        Printed?.Invoke(message);
    }

    private static bool Gone(Exception ex) => ex is IOException or OperationCanceledException or ObjectDisposedException;

    private async Task SessionAsync(TcpClient tcp)
    {
        var s = new Session(tcp);
        var started = DateTime.UtcNow;
        var assembler = new ZalmeTroFrameAssembler();
        var header = new byte[ZalmeTroPacketHeader.Size];
        Print($"TCP client {tcp.Client.RemoteEndPoint} connected");
        try
        {
            while (true)
            {
                await s.Stream.ReadExactlyAsync(header, _quit.Token);
                ZalmeTroPacketHeader.TryParse(header, out var h);
                var chunk = new byte[h.PayloadLength];
                await s.Stream.ReadExactlyAsync(chunk, _quit.Token);
                if (assembler.ProcessChunk(h, chunk) is { } payload)
                    await HandlePacketAsync(s, h.Type, payload, started);
            }
        }
        catch (Exception ex)
        {
            if (!Gone(ex)) Print($"TCP session error: {ex.Message}");
        }
        s.Cts.Cancel();
        tcp.Dispose();
        Print("TCP client disconnected");
    }

    private async Task HandlePacketAsync(Session s, PacketType type, byte[] payload, DateTime started)
    {
        switch (type)
        {
            case PacketType.StartAuth:
                // In: the auth token, or {"authToken":"...","sessionToken":"..."}; out: Ack "1" (or "0"), then AuthResponse
                var text = Encoding.UTF8.GetString(payload);
                string? token = text, sessionToken = null;
                if (text.StartsWith('{'))
                {
                    using var json = JsonDocument.Parse(text);
                    token = json.RootElement.GetProperty("authToken").GetString();
                    sessionToken = json.RootElement.GetProperty("sessionToken").GetString();
                }
                bool ok = token == "R_2511";
                Print($"StartAuth: auth token \"{token}\", {(sessionToken == null ? "no session token" : $"session token \"{sessionToken}\"")} -> Ack {(ok ? 1 : 0)}");
                await s.SendAsync(PacketType.StartAuth, Encoding.ASCII.GetBytes(ok ? "1" : "0"));
                if (ok)
                {
                    // AuthResponse: [Result u8][RetryAfter ms i32][Reason UTF-8]
                    var (result, retryAfter, reason) = _reject ? (AuthResult.Reject, 3000, "Host PC is in use") : (AuthResult.Accept, 0, "Welcome");
                    await s.SendAsync(PacketType.AuthResponse, [(byte)result, .. BitConverter.GetBytes(retryAfter), .. Encoding.UTF8.GetBytes(reason)]);
                    Print($"AuthResponse: {result} ({reason})");
                }
                if (!ok || _reject)
                {
                    s.Stream.Close();
                    return;
                }

                var info = new ServerInfo
                {
                    EncoderType = "x265", Codec = "hevc", Width = Width, Height = Height, TargetFps = Fps,
                    Bitrate = (int)(_clip.Sum(f => (long)f.Data.Length) * 8 * Fps / _clip.Count),
                    ActualScreenWidth = Width, ActualScreenHeight = Height,
                    MaxFrameSize = _clip.Max(f => f.Data.Length) + 16
                };
                await s.SendAsync(PacketType.ServerInfo, ServerInfoSerializer.Serialize(info));
                await s.SendAsync(PacketType.FecStats, BitConverter.GetBytes(s.Parity));
                Print($"Sent {info}, FEC parity {s.Parity}");
                _session = s;
                _ = StreamVideoAsync(s, started);
                _ = StreamAudioAsync(s);
                break;
            case PacketType.TimeSync:
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                await s.SendAsync(PacketType.TimeSync, BitConverter.GetBytes(now));
                Print($"TimeSync: client {BitConverter.ToInt64(payload)} ms, host {now} ms");
                break;
            case PacketType.RequestIDR:
                s.Next = Enumerable.Range(s.Next, _clip.Count).Select(i => i % _clip.Count).FirstOrDefault(i => _clip[i].Key);
                Print($"RequestIDR [{Convert.ToHexString(payload)}]: going on from the keyframe at clip frame {s.Next}");
                break;
            case PacketType.FecStats:
                // In: [LostRatioPercent f32][Lost i32]; out: [Parity i32], one parity packet and one more a 5 % loss, at most 4
                float loss = BitConverter.ToSingle(payload);
                int parity = Math.Clamp(1 + (int)Math.Ceiling(loss / 5), 1, 4);
                Print($"FecStats: loss {loss:F1} %, {BitConverter.ToInt32(payload, 4)} packets lost");
                if (parity == s.Parity) break;
                s.Parity = parity;
                await s.SendAsync(PacketType.FecStats, BitConverter.GetBytes(parity));
                Print($"FEC parity now {parity}");
                break;
            case PacketType.HandshakeReady:
                // HandshakeReady: [client Unix ms i64]
                Print($"HandshakeReady (client sent it at {BitConverter.ToInt64(payload)} Unix ms)");
                break;
            case PacketType.ScreenMessage:
                Print("ScreenEnd: the client ends the screen; video and audio stopped");
                s.Cts.Cancel();
                break;
            case PacketType.Clipboard:
                PrintClipboard("TCP", payload);
                break;
            default:
                Print($"{type}: {payload.Length} bytes");
                break;
        }
    }

    private async Task StreamVideoAsync(Session s, DateTime started)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / Fps));
        uint frameNumber = 0;
        IPEndPoint? shownTo = null;
        try
        {
            while (await timer.WaitForNextTickAsync(s.Cts.Token))
            {
                var (au, key) = _clip[s.Next];
                s.Next = (s.Next + 1) % _clip.Count;
                // Screen payload (TCP and UDP alike): [capture µs i64][send µs i64][access unit]
                var frame = new byte[16 + au.Length];
                BitConverter.TryWriteBytes(frame, UnixMicros());
                au.CopyTo(frame, 16);
                BitConverter.TryWriteBytes(frame.AsSpan(8), UnixMicros());

                var udp = _videoPingTime > started ? _videoClient : null;
                if (frameNumber++ == 0 || udp != shownTo)
                    Print(udp != null ? $"Video: UDP+FEC to {udp}" : "Video: Screen packets over TCP");
                shownTo = udp;
                if (udp != null) SendFec(udp, frame, frameNumber, key, s.Parity);
                else await s.SendAsync(PacketType.Screen, frame);
            }
        }
        catch (Exception ex) when (Gone(ex)) { }
    }

    // UDP+FEC datagram: [IsFec u8][FrameNumber u32][PacketIndex u16][TotalPackets u16 = data packets][IsKeyframe u8][payload];
    // parity packet k is the XOR of the data packets whose index is k modulo the parity count
    private void SendFec(IPEndPoint to, byte[] frame, uint frameNumber, bool key, int parity)
    {
        var data = frame.Chunk(FecChunk).ToList();
        var packets = data.Select((d, i) => (Fec: 0, Index: i, Payload: d))
            .Concat(ReedSolomonFEC.EncodeFEC(data, parity).Select((p, k) => (Fec: 1, Index: k, Payload: p)));
        foreach (var (fec, index, payload) in packets)
        {
            var packet = new byte[10 + payload.Length];
            packet[0] = (byte)fec;
            BitConverter.TryWriteBytes(packet.AsSpan(1), frameNumber);
            BitConverter.TryWriteBytes(packet.AsSpan(5), (ushort)index);
            BitConverter.TryWriteBytes(packet.AsSpan(7), (ushort)data.Count);
            packet[9] = (byte)(key ? 1 : 0);
            payload.CopyTo(packet, 10);
            _video.Send(packet, to);
        }
    }

    private async Task StreamAudioAsync(Session s)
    {
        // UDP type 3: [3][one Opus packet: 20 ms, 960 samples, 48 kHz stereo]
        var encoder = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
        var pcm = new short[960 * 2];
        var packet = new byte[1 + 1275];
        packet[0] = 3;
        long sample = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(s.Cts.Token))
            {
                if (_inputClient is not { } to) continue;
                for (int i = 0; i < 960; i++, sample++)
                    pcm[2 * i] = pcm[2 * i + 1] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * sample / 48000));
                int length = encoder.Encode(pcm, 960, packet.AsSpan(1), 1275);
                _input.Send(packet, 1 + length, to);
            }
        }
        catch (Exception ex) when (Gone(ex)) { }
    }

    private static long UnixMicros() => (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;

    // Annex-B HEVC → access units: VPS/SPS/PPS/AUD/prefix SEI or a slice with first_slice_segment_in_pic_flag
    // opens a new one after a picture; a unit with an IRAP slice (NAL types 16-23) is a keyframe
    private static List<(byte[], bool)> SplitAccessUnits(byte[] d)
    {
        var units = new List<(byte[], bool)>();
        int start = 0;
        bool vcl = false, key = false;
        for (int i = 0; i + 5 < d.Length; i++)
        {
            if (d[i] != 0 || d[i + 1] != 0 || d[i + 2] != 1) continue;
            int type = (d[i + 3] >> 1) & 0x3F;
            if (vcl && (type < 32 ? (d[i + 5] & 0x80) != 0 : type is >= 32 and <= 35 or 39))
            {
                int at = d[i - 1] == 0 ? i - 1 : i;
                units.Add((d[start..at], key));
                start = at;
                vcl = key = false;
            }
            vcl |= type < 32;
            key |= type is >= 16 and <= 23;
            i += 2;
        }
        if (vcl) units.Add((d[start..], key));
        return units;
    }

    private async Task ReceiveAsync(UdpClient udp, Action<UdpReceiveResult> handle)
    {
        while (!_quit.IsCancellationRequested)
        {
            try
            {
                handle(await udp.ReceiveAsync(_quit.Token));
            }
            catch (Exception ex)
            {
                if (!Gone(ex)) Print($"UDP: {ex.Message}");
            }
        }
    }

    private void HandleInput(UdpReceiveResult r)
    {
        var body = r.Buffer.AsSpan(1);
        switch (r.Buffer[0])
        {
            case 255:
                _inputClient = r.RemoteEndPoint;
                Print($"UDP 7553 ping from {r.RemoteEndPoint}: audio and cursors go there");
                break;
            case 1:
                var m = InputPacketSerializer.DeserializeMouse(body);
                Print($"Mouse X={m.X} Y={m.Y} Data={m.MouseData} Flags=0x{m.Flags:X}");
                break;
            case 2:
                var k = InputPacketSerializer.DeserializeKeyboard(body);
                Print($"Keyboard VK=0x{k.VirtualKey:X2} Scan=0x{k.ScanCode:X2} Flags=0x{k.Flags:X}");
                break;
            case 6:
                PrintClipboard("UDP", body.ToArray());
                break;
            default:
                Print($"UDP 7553: packet type {r.Buffer[0]}, {r.Buffer.Length} bytes");
                break;
        }
    }

    private void HandleVideoPing(UdpReceiveResult r)
    {
        if (r.Buffer is not [0xFF, 0xFF]) return;
        _videoClient = r.RemoteEndPoint;
        _videoPingTime = DateTime.UtcNow;
        Print($"UDP 11514 ping from {r.RemoteEndPoint}: video goes there");
    }

    private void PrintClipboard(string via, byte[] payload)
    {
        var packet = ClipboardPacketSerializer.Deserialize(payload);
        Print($"Clipboard {packet.DataType} from the client ({via}): " + (packet.DataType == ClipboardDataType.Text ? $"\"{Encoding.UTF8.GetString(packet.Data)}\"" : $"{packet.Data.Length} bytes"));
    }

    private void ReadCommands()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
            CommandAsync(line).GetAwaiter().GetResult();
    }

    public async Task CommandAsync(string line)
    {
        var words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1] : "";
        if (words[0] == "quit")
            _quit.Cancel();
        else if (_session is not { } s)
            Print("No client session yet");
        else
        {
            try
            {
                switch (words[0])
                {
                    case "clip":
                        await s.SendAsync(PacketType.Clipboard, ClipboardPacketSerializer.Serialize(new() { DataType = ClipboardDataType.Text, Data = Encoding.UTF8.GetBytes(arg) }));
                        break;
                    case "file":
                        await s.SendAsync(PacketType.ClipboardFileNotification, FileNotification(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                        break;
                    case "paste":
                        var folders = arg.Split(' ', 2);
                        await s.SendAsync(PacketType.ClipboardPasteFiles, Paste(folders[0], folders[1]));
                        break;
                    case "cursor":
                        // TCP StandardCursor: [cursor u16]; UDP type 4: [4][cursor u16]
                        var cursor = BitConverter.GetBytes(ushort.Parse(arg));
                        await s.SendAsync(PacketType.StandardCursor, cursor);
                        if (_inputClient != null) _input.Send([4, .. cursor], _inputClient);
                        break;
                    case "reject":
                        // ConnectionRejected: [Reason u8 (1 = rejected by the host)][Message UTF-8]
                        await s.SendAsync(PacketType.ConnectionRejected, [1, .. Encoding.UTF8.GetBytes(arg)]);
                        s.Cts.Cancel();
                        break;
                    default:
                        Print("Commands: clip <text> | file [<name>]... | paste <folder> <destination> | cursor <n> | reject <reason> | quit");
                        return;
                }
                Print($"Sent {line}");
            }
            catch (Exception ex) when (Gone(ex) || ex is FormatException or IndexOutOfRangeException)
            {
                Print($"{words[0]}: {ex.Message}");
            }
        }
    }

    // ClipboardFileNotification: [FileCount i32], then a file: [NameLength i32][Name UTF-8]; no files: clipboard cleared
    private static byte[] FileNotification(string[] names)
    {
        byte[] payload = BitConverter.GetBytes(names.Length);
        foreach (var name in names)
            payload = [.. payload, .. Utf8(name)];
        return payload;
    }

    // ClipboardPasteFiles: [DestinationLength i32][Destination UTF-8][EntryCount i32], then an entry:
    // [PathLength i32][RelativePath UTF-8][IsDirectory u8][ContentLength i32][Content] (directories: no content)
    private static byte[] Paste(string folder, string destination)
    {
        var entries = Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories);
        byte[] payload = [.. Utf8(destination), .. BitConverter.GetBytes(entries.Length)];
        foreach (var entry in entries)
        {
            bool isDirectory = Directory.Exists(entry);
            byte[] content = isDirectory ? [] : File.ReadAllBytes(entry);
            payload = [.. payload, .. Utf8(Path.GetRelativePath(folder, entry)), (byte)(isDirectory ? 1 : 0), .. BitConverter.GetBytes(content.Length), .. content];
        }
        return payload;
    }

    private static byte[] Utf8(string value) => [.. BitConverter.GetBytes(Encoding.UTF8.GetByteCount(value)), .. Encoding.UTF8.GetBytes(value)];

    private sealed class Session(TcpClient tcp)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public readonly NetworkStream Stream = tcp.GetStream();
        public readonly CancellationTokenSource Cts = new();
        public int Next, Parity = 1;

        public async Task SendAsync(PacketType type, byte[] payload)
        {
            await _sendLock.WaitAsync();
            try { await Stream.WriteAsync(ZalmeTroPacketHeader.CreateChunks(type, payload, 0).SelectMany(c => c).ToArray()); }
            finally { _sendLock.Release(); }
        }
    }
}
