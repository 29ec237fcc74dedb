using System.Collections.Concurrent;
using StandIns;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Tests;

// Runs the host stand-in in this process and collects what it prints.
public sealed class HostRun : IDisposable
{
    readonly CancellationTokenSource _stop = new();
    readonly BlockingCollection<string> _printed = new();
    public HostStandIn Host { get; }
    public Task Running { get; }

    public HostRun(params string[] args)
    {
        Host = new HostStandIn(args);
        Host.Printed += _printed.Add;
        Running = Host.RunAsync(_stop.Token);
    }

    public string WaitFor(string start, int timeoutMs = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (_printed.TryTake(out var line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            if (line.StartsWith(start)) return line;
        throw new TimeoutException($"the host printed no \"{start}\"");
    }

    public void Dispose()
    {
        _stop.Cancel();
        Running.Wait(5000);
    }
}

public class PipelineTests
{
    static async Task<RenderingPipeline> ConnectAsync(int protocol = 0)
    {
        var pipeline = new RenderingPipeline();
        pipeline.SetVideoProtocol(protocol);
        Assert.True(pipeline.Initialize());
        Assert.True(await pipeline.ConnectAsync("127.0.0.1", 7555));
        return pipeline;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task Streams_DecodedFramesAndStats_OverTcpAndUdpFec_UntilDisconnect(int protocol)
    {
        using var host = new HostRun();
        var pipeline = new RenderingPipeline();
        pipeline.SetVideoProtocol(protocol);
        var serverInfo = new TaskCompletionSource<int>();
        var frames = new BlockingCollection<DecodedVideoFrame>();
        var stats = new BlockingCollection<DetailedStats>();
        var connected = false;
        pipeline.OnServerInfoReceived += info => serverInfo.TrySetResult(info.Width);
        pipeline.OnFrameReady += frames.Add;
        pipeline.OnDetailedStats += stats.Add;
        pipeline.OnConnected += () => connected = true;
        Assert.True(pipeline.Initialize());
        Assert.True(await pipeline.ConnectAsync("127.0.0.1", 7555));
        Assert.True(connected);

        Assert.Equal(640, await serverInfo.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(frames.TryTake(out var frame, 15000));
        Assert.Equal((640, 360, 640 * 360 * 4), (frame.Width, frame.Height, frame.Data.Length));
        Assert.Contains(frame.Data, b => b != 0);
        DetailedStats? last = null;
        while (last?.DecodedFrames is null or 0) Assert.True(stats.TryTake(out last, 5000));
        Assert.Equal("640x360", last.Resolution);
        if (protocol == 1) host.WaitFor("UDP 11514 ping");
        TimeSync.SetServerTimeOffset(1000, 0);  // every frame now reads a second late: still shown while no newer one waits
        while (frames.TryTake(out _)) { }
        Assert.True(frames.TryTake(out _, 5000));

        pipeline.Disconnect();
        host.WaitFor("ScreenEnd");
        pipeline.Dispose();
    }

    [Fact]
    public async Task Rejections_ReachOnError()
    {
        using (var host = new HostRun("--reject"))
        {
            var pipeline = new RenderingPipeline();
            var errors = new List<string>();
            pipeline.OnError += errors.Add;
            pipeline.SetVideoProtocol(0);
            Assert.True(pipeline.Initialize());
            Assert.False(await pipeline.ConnectAsync("127.0.0.1", 7555));
            Assert.Contains(errors, e => e.Contains("Reject"));
            pipeline.Dispose();
        }
        using (var host = new HostRun())
        {
            var pipeline = await ConnectAsync();
            var error = new TaskCompletionSource<string>();
            pipeline.OnError += e => error.TrySetResult(e);
            await host.Host.CommandAsync("reject PC is being serviced");
            Assert.Contains("PC is being serviced", await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            pipeline.Dispose();
        }
    }

    [Fact]
    public async Task TimeSync_OffsetComesFromTheHostsAnswer()
    {
        using var peer = new Peer();
        var pipeline = new RenderingPipeline();
        pipeline.SetVideoProtocol(0);
        Assert.True(pipeline.Initialize());
        var connecting = pipeline.ConnectAsync("127.0.0.1", peer.Port);
        peer.WaitFor(PacketType.StartAuth);
        peer.Send(PacketType.StartAuth, "1"u8.ToArray());
        peer.Send(PacketType.AuthResponse, Peer.AuthResponse(AuthResult.Accept, "ok"));
        Assert.True(await connecting);
        var clientMs = BitConverter.ToInt64(peer.WaitFor(PacketType.TimeSync));
        peer.Send(PacketType.TimeSync, BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000));
        var end = DateTime.UtcNow.AddSeconds(5);
        while (TimeSync.GetServerTimeOffsetMs() == 0 && DateTime.UtcNow < end) await Task.Delay(20);
        Assert.InRange(TimeSync.GetServerTimeOffsetMs(), 59_000, 60_000);
        Assert.InRange(clientMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 10_000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        pipeline.Dispose();
    }

    [Fact]
    public async Task InputAndIdrRequests_ReachTheHost()
    {
        using var host = new HostRun();
        var pipeline = await ConnectAsync();
        host.WaitFor("UDP 7553 ping");
        pipeline.SendMouseInput(new MouseInputPacket { X = 100, Y = 200, Flags = 0x0002 });
        Assert.Equal("Mouse X=100 Y=200 Data=0 Flags=0x2", host.WaitFor("Mouse"));
        pipeline.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = 0x41, ScanCode = 0x1E });
        Assert.Equal("Keyboard VK=0x41 Scan=0x1E Flags=0x0", host.WaitFor("Keyboard"));
        await pipeline.RequestIdrFrameAsync();
        host.WaitFor("RequestIDR");
        pipeline.Dispose();
    }

    [Fact]
    public async Task Clipboard_TextBothWays_FileNotification_AndPastedFilesSaved()
    {
        using var host = new HostRun();
        var pipeline = await ConnectAsync();
        pipeline.SetupInputCapture(IntPtr.Zero);
        await host.Host.CommandAsync("clip from the host");
        var end = DateTime.UtcNow.AddSeconds(10);
        while (System.Windows.Forms.Clipboard.GetText() != "from the host" && DateTime.UtcNow < end) await Task.Delay(50);
        Assert.Equal("from the host", System.Windows.Forms.Clipboard.GetText());

        System.Windows.Forms.Clipboard.SetText("from the guest");
        Assert.Contains("\"from the guest\"", host.WaitFor("Clipboard Text from the client"));
        pipeline.ClipboardMonitor.SetEnabled(false);
        await Task.Delay(1000);
        pipeline.ClipboardMonitor.SetEnabled(true);
        System.Windows.Forms.Clipboard.SetText("after re-enabling");
        Assert.Contains("\"after re-enabling\"", host.WaitFor("Clipboard Text from the client"));

        var names = new TaskCompletionSource<List<string>>();
        pipeline.OnClipboardFileNotification += n => names.TrySetResult(n);
        await host.Host.CommandAsync("file a.txt b.png");
        Assert.Equal(new[] { "a.txt", "b.png" }, await names.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        var source = Directory.CreateTempSubdirectory().FullName;
        var destination = Path.Combine(Path.GetTempPath(), "paste-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "note.txt"), "pasted");
        var pasted = new TaskCompletionSource<int>();
        pipeline.OnClipboardPasteComplete += (count, _) => pasted.TrySetResult(count);
        await host.Host.CommandAsync($"paste {source} {destination}");
        Assert.Equal(1, await pasted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("pasted", File.ReadAllText(Path.Combine(destination, "sub", "note.txt")));
        pipeline.Dispose();
    }
}
