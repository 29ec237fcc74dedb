using System.Net;
using System.Net.Sockets;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeTro.Tests;

public class SessionTests
{
    static async Task<(TcpConnection Connection, Peer Peer, Task<bool> Auth)> ConnectAsync(string? sessionToken = null)
    {
        var peer = new Peer();
        var connection = new TcpConnection();
        Assert.True(await connection.ConnectAsync("127.0.0.1", peer.Port));
        return (connection, peer, connection.AuthenticateAsync("R_2511", sessionToken));
    }

    [Fact]
    public async Task TcpConnection_Authenticates_RecordsAccept_AndGetsMultiChunkPacketWhole()
    {
        var (connection, peer, auth) = await ConnectAsync("token-1");
        using var _ = peer;
        Assert.Equal("{\"authToken\":\"R_2511\",\"sessionToken\":\"token-1\"}",
            System.Text.Encoding.UTF8.GetString(peer.WaitFor(PacketType.StartAuth)));
        peer.Send(PacketType.StartAuth, "1"u8.ToArray());
        peer.Send(PacketType.AuthResponse, Peer.AuthResponse(AuthResult.Accept, "welcome"));
        Assert.True(await auth);

        var received = new TaskCompletionSource<byte[]>();
        connection.OnPacketReceived += (type, data) => { if (type == PacketType.Screen) received.TrySetResult(data.ToArray()); };
        var frame = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        peer.Send(PacketType.Screen, frame);
        Assert.Equal(frame, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(AuthResult.Accept, connection.AuthResponseResult);
        connection.Dispose();
    }

    [Fact]
    public async Task TcpConnection_RecordsReject_AndDropsPacketsBeforeAuth()
    {
        var (connection, peer, auth) = await ConnectAsync();
        using var _ = peer;
        Assert.Equal("R_2511", System.Text.Encoding.UTF8.GetString(peer.WaitFor(PacketType.StartAuth)));
        var forwarded = 0;
        connection.OnPacketReceived += (_, _) => forwarded++;
        peer.Send(PacketType.ServerInfo, new byte[8]);
        peer.Send(PacketType.StartAuth, "0"u8.ToArray());
        peer.Send(PacketType.AuthResponse, Peer.AuthResponse(AuthResult.Reject, "busy"));
        Assert.False(await auth);
        Assert.Equal(AuthResult.Reject, connection.AuthResponseResult);
        Assert.Equal(0, forwarded);
        connection.Dispose();
    }

    [Fact]
    public void FrameAssembler_CountsDuplicateAndOutOfRangeChunks()
    {
        var assembler = new ZalmeTroFrameAssembler();
        var chunks = ZalmeTroPacketHeader.CreateChunks(PacketType.Screen, new byte[3000], 7);
        Assert.Equal(3, chunks.Count);
        Assert.True(chunks.All(c => c.Length <= ZalmeTroPacketHeader.Size + 1459));
        byte[]? Feed(byte[] chunk)
        {
            ZalmeTroPacketHeader.TryParse(chunk, out var h);
            return assembler.ProcessChunk(h, chunk.AsSpan(ZalmeTroPacketHeader.Size));
        }
        Assert.Null(Feed(chunks[2]));
        Assert.Null(Feed(chunks[2]));
        var outOfRange = (byte[])chunks[0].Clone();
        BitConverter.GetBytes((ushort)5).CopyTo(outOfRange, 4);
        Assert.Null(Feed(outOfRange));
        Assert.Null(Feed(chunks[0]));
        Assert.Equal(3000, Feed(chunks[1])!.Length);
        Assert.Equal(new ZalmeTroFrameAssembler.FrameAssemblerStats(1, 1, 1), assembler.GetStats());
    }

    static void SendFec(UdpClient server, IPEndPoint client, byte isFec, uint frame, ushort index, ushort total, bool key, byte[] payload)
    {
        var packet = new byte[10 + payload.Length];
        packet[0] = isFec;
        BitConverter.GetBytes(frame).CopyTo(packet, 1);
        BitConverter.GetBytes(index).CopyTo(packet, 5);
        BitConverter.GetBytes(total).CopyTo(packet, 7);
        packet[9] = (byte)(key ? 1 : 0);
        payload.CopyTo(packet, 10);
        server.Send(packet, client);
    }

    [Fact]
    public async Task KcpFecTransport_AssemblesOutOfOrderPackets_SurvivesFrameNumberReset_AndSendsFecStats()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11514));
        using var peer = new Peer();
        using var connection = new TcpConnection();
        Assert.True(await connection.ConnectAsync("127.0.0.1", peer.Port));
        using var transport = new KcpFecTransport(17558);
        transport.SetServerHost("127.0.0.1");
        transport.SetTcpConnection(connection);
        var frames = new System.Collections.Concurrent.BlockingCollection<(byte[] Data, uint Number, bool Key)>();
        transport.OnFrameReceived += (data, number, key) => frames.Add((data, number, key));
        Assert.True(await transport.StartAsync());

        var ping = await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new byte[] { 0xFF, 0xFF }, ping.Buffer);
        var client = ping.RemoteEndPoint;

        SendFec(server, client, 0, 1, 2, 3, true, "C"u8.ToArray());
        SendFec(server, client, 1, 1, 0, 3, true, "parity"u8.ToArray());
        SendFec(server, client, 0, 1, 0, 3, true, "A"u8.ToArray());
        SendFec(server, client, 0, 1, 1, 3, true, "B"u8.ToArray());
        Assert.True(frames.TryTake(out var first, 5000));
        Assert.Equal(("ABC", 1u, true), (System.Text.Encoding.ASCII.GetString(first.Data), first.Number, first.Key));

        for (uint n = 2; n <= 25; n++) SendFec(server, client, 0, n, 0, 1, false, new[] { (byte)n });
        for (int i = 0; i < 24; i++) Assert.True(frames.TryTake(out _, 5000));
        SendFec(server, client, 0, 1, 0, 1, true, "again"u8.ToArray());
        Assert.True(frames.TryTake(out var afterReset, 5000));
        Assert.Equal(1u, afterReset.Number);

        var stats = peer.WaitFor(PacketType.FecStats, 3000);
        Assert.Equal(8, stats.Length);
        Assert.Equal((0f, 0), (BitConverter.ToSingle(stats, 0), BitConverter.ToInt32(stats, 4)));

        // Frames given up with a data packet missing are reported as lost
        for (uint n = 2; n <= 12; n++) SendFec(server, client, 0, n, 0, 2, false, new[] { (byte)n });
        var lossy = Enumerable.Range(0, 3).Select(_ => peer.WaitFor(PacketType.FecStats, 3000)).First(s => BitConverter.ToInt32(s, 4) > 0);
        Assert.True(BitConverter.ToSingle(lossy, 0) > 0);

        // A lost data packet is rebuilt from the parity packets (two, the transport's default before the server reports its own)
        var data = new List<byte[]> { "D"u8.ToArray(), "E"u8.ToArray(), "F"u8.ToArray() };
        var parity = ZalmeTro.PcRoom.Network.ReedSolomonFEC.EncodeFEC(data, 2);
        SendFec(server, client, 0, 13, 1, 3, false, data[1]);
        SendFec(server, client, 0, 13, 2, 3, false, data[2]);
        for (ushort k = 0; k < 2; k++) SendFec(server, client, 1, 13, k, 3, false, parity[k]);
        Assert.True(frames.TryTake(out var recovered, 5000));
        Assert.Equal(("DEF", 13u), (System.Text.Encoding.ASCII.GetString(recovered.Data), recovered.Number));
    }
}
