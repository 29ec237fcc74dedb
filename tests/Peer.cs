using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Tests;

// The other end of a TcpConnection: reads whole packets, sends chunked ones.
public sealed class Peer : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    NetworkStream? _stream;
    public BlockingCollection<(PacketType Type, byte[] Payload)> Received { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Peer()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            var client = await _listener.AcceptTcpClientAsync();
            _stream = client.GetStream();
            var assembler = new ZalmeTroFrameAssembler();
            var header = new byte[ZalmeTroPacketHeader.Size];
            while (true)
            {
                await _stream.ReadExactlyAsync(header);
                ZalmeTroPacketHeader.TryParse(header, out var h);
                var payload = new byte[h.PayloadLength];
                await _stream.ReadExactlyAsync(payload);
                var whole = assembler.ProcessChunk(h, payload);
                if (whole != null) Received.Add((h.Type, whole));
            }
        });
    }

    public void Send(PacketType type, byte[] payload)
    {
        foreach (var chunk in ZalmeTroPacketHeader.CreateChunks(type, payload, 0))
            _stream!.Write(chunk);
    }

    public byte[] WaitFor(PacketType type, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (Received.TryTake(out var packet, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            if (packet.Type == type) return packet.Payload;
        throw new TimeoutException($"no {type} packet");
    }

    public static byte[] AuthResponse(AuthResult result, string reason)
    {
        var reasonBytes = System.Text.Encoding.UTF8.GetBytes(reason);
        var data = new byte[5 + reasonBytes.Length];
        data[0] = (byte)result;
        BitConverter.GetBytes(1500).CopyTo(data, 1);
        reasonBytes.CopyTo(data, 5);
        return data;
    }

    public void Dispose() => _listener.Stop();
}
