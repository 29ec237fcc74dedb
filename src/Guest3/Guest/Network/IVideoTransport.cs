/*
 * Receives a video stream over UDP on the guest. UdpVideoClient binds a local port and runs a
 * background thread that deserializes each datagram into a UdpVideoPacket. It feeds the packets to
 * a FrameReassembler and raises OnFrameReceived with each completed frame. Frame losses reported
 * by the reassembler lead to keyframe (IDR) requests over the TCP connection set with
 * SetTcpConnection. UdpVideoTransport wraps the client behind IVideoTransport and forwards its
 * frames and errors. Counters and loss state are changed on the receive thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// Video transport (ServerPC sends, GuestPC receives)
/// </summary>
public interface IVideoTransport : IDisposable
{
    event Action<byte[], uint, bool>? OnFrameReceived; // (frameData, frameNumber, isKeyframe)
    event Action<string>? OnError;

    /// <summary>
    /// Start must succeed before frames arrive. Stop ends reception.
    /// </summary>
    Task<bool> StartAsync(CancellationToken ct = default);
    void Stop();
    /// <summary>
    /// Part of the contract for both directions. The receive-only implementation here throws.
    /// </summary>
    Task SendFrameAsync(byte[] frameData, uint frameNumber, bool isKeyframe);
    void Update();
    TransportStats GetStats();
}

/// <summary>
/// UDP-based video receiving client
/// Receives video packets from the server via UDP
/// </summary>
public sealed class UdpVideoClient : IDisposable
{
    private UdpClient? _udpClient;
    private bool _isRunning;
    private Thread? _receiveThread;
    
    /// <summary>
    /// Collects the packets of each frame and returns the frame when complete. Its OnFrameLost
    /// event drives HandleFrameLost.
    /// </summary>
    private readonly ZalmeTro.PcRoom.Network.FrameReassembler _frameReassembler = new();
    private readonly int _localPort;
    private string? _serverHost;
    private int _serverPort;
    
    private uint _framesReceived;
    private uint _packetsReceived;
    private uint _packetsLost;
    /// <summary>
    /// Frame number of the last datagram. Packets of one frame share the number, so only jumps
    /// greater than one count as loss.
    /// </summary>
    private uint _lastFrameNumber;

    /// <summary>
    /// Both counters advance once per datagram. Loss is reported as their difference, clamped at
    /// zero.
    /// </summary>
    private int _totalPacketsExpected;
    private int _totalPacketsReceived;

    // Referencia al cliente TCP para solicitar keyframes
    private TcpConnection? _tcpConnection;
    
    /// <summary>
    /// Frame received callback (includes captureUtcTicks for end-to-end latency)
    /// </summary>
    public event Action<byte[], bool, long>? OnFrameReceived;

    /// <summary>
    /// Error occurred callback
    /// </summary>
    public event Action<string>? OnError;
    
    /// <summary>
    /// Create UDP video client
    /// </summary>
    /// <param name="localPort">Local UDP port to listen on (default 7557)</param>
    public UdpVideoClient(int localPort = 7557)
    {
        _localPort = localPort;
        // Subscribed for the object's whole lifetime, so loss reports arrive as soon as packets
        // flow.
        _frameReassembler.OnFrameLost += this.HandleFrameLost;
    }

    private DateTime _lastStatsTime = DateTime.Now;

    /// <summary>
    /// Referencia al cliente TCP para solicitar keyframes
    /// </summary>
    public void SetTcpConnection(TcpConnection tcpConnection)
    {
        _tcpConnection = tcpConnection;
    }

    // Detección de pérdidas consecutivas de P-frames
    private int _consecutivePFrameLoss = 0;

    /// <summary>
    /// A lost keyframe triggers an IDR request at once. Lost P-frames are counted, and the second
    /// consecutive one triggers a request. For example, two P-frames lost with no completed frame
    /// in between request on the second loss and reset the count. A completed frame in ReceiveLoop
    /// also resets the count. If no TCP connection is set, the request is skipped but the count
    /// still resets.
    /// </summary>
    private void HandleFrameLost(uint frameNumber, bool isKeyframe)
    {
        // I-frame lost: critical, immediate IDR request
        if (isKeyframe)
        {
            Console.WriteLine($"[IDR] 🔴 I-frame {frameNumber} lost - URGENT keyframe request");
            // The returned task is discarded, so the loss handler never waits on the network.
            _ = _tcpConnection?.RequestIDRAsync();
            _consecutivePFrameLoss = 0;
            return;
        }

        // P-frame lost: accumulate
        _consecutivePFrameLoss++;
        
        // After 2 consecutive P-frames lost
        if (_consecutivePFrameLoss >= 2)
        {
            Console.WriteLine($"[IDR] 🔴 {_consecutivePFrameLoss} consecutive P-frame lost - requesting keyframe");
            _ = _tcpConnection?.RequestIDRAsync();
            _consecutivePFrameLoss = 0;
            return;
        }

        Console.WriteLine($"[UDP] ⚠️ P-frame {frameNumber} lost (#{_consecutivePFrameLoss})");
    }
    /// <summary>
    /// Start UDP receive thread
    /// </summary>
    public bool Start()
    {
        // A second call while running is a no-op that reports success.
        if (_isRunning) return true;
        
        try
        {
            _udpClient = new UdpClient(_localPort);
             _udpClient.Client.ReceiveBufferSize = 256 * 1024;
             // The 100ms timeout makes Receive return periodically, so the loop can notice that
             // _isRunning was cleared.
             _udpClient.Client.ReceiveTimeout = 100; // 100ms timeout
             Console.WriteLine($"[UDP Client] Buffer size: {_udpClient.Client.ReceiveBufferSize / 1024}KB");

            _isRunning = true;
            // A background thread does not keep the process alive. AboveNormal priority favors
            // draining the socket over other work.
            _receiveThread = new Thread(ReceiveLoop)
            {
                IsBackground = true,
                Name = "UdpVideoReceive",
                Priority = ThreadPriority.AboveNormal
            };
            _receiveThread.Start();
            
            Console.WriteLine($"[UDP Client] Started on port {_localPort}");
            return true;
        }
        catch (Exception ex)
        {
            // On failure _isRunning stays false, so Start can be retried.
            Console.WriteLine($"❌ [UDP Client] Failed to start: {ex.Message}");
            OnError?.Invoke($"UDP start failed: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Set server endpoint for bi-directional communication (keyframe requests)
    /// </summary>
    public void SetServerEndpoint(string host, int port)
    {
        _serverHost = host;
        _serverPort = port;
        Console.WriteLine($"[UDP Video] Server endpoint: {host}:{port}");
    }
    
    /// <summary>
    /// Send ping to server to establish bi-directional connection
    /// </summary>
    public void SendPing()
    {
        // Needs both Start and SetServerEndpoint first. Otherwise it logs and returns.
        if (_udpClient == null)
        {
            Console.WriteLine("⚠️ [UDP Video] Cannot send ping - UDP client not started");
            return;
        }
        
        if (string.IsNullOrEmpty(_serverHost) || _serverPort == 0)
        {
            Console.WriteLine("⚠️ [UDP Video] Cannot send ping - server endpoint not set");
            return;
        }
        
        try
        {
            // An empty VideoData packet sent from the listening socket. The server sees the source
            // address and port that this client receives on.
            var pingPacket = new ZalmeTro.PcRoom.Network.UdpVideoPacket
            {
                FrameNumber = 0,
                Sequence = 0,
                TotalPackets = 1,
                Type = ZalmeTro.PcRoom.Network.UdpVideoPacket.PacketType.VideoData,
                Flags = 0,
                DataLength = 0,
                Data = Array.Empty<byte>()
            };
            
            byte[] data = pingPacket.Serialize();
            _udpClient.Send(data, data.Length, _serverHost, _serverPort);
            Console.WriteLine($"[UDP Video] 📡 Ping sent to {_serverHost}:{_serverPort}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ [UDP Video] Failed to send ping: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Receive loop thread
    /// </summary>
    private void ReceiveLoop()
    {
        Console.WriteLine("[UDP Client] Receive loop started");
        Console.WriteLine($"[UDP Client] Waiting for packets on port {_localPort}...");
        
        try
        {
            IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
            int timeoutCount = 0;
            
            while (_isRunning && _udpClient != null)
            {
                try
                {
                    // Blocks up to the receive timeout. A timeout surfaces as a SocketException
                    // with TimedOut.
                    var data = _udpClient.Receive(ref remoteEp);
                    
                    if (_packetsReceived == 0)
                    {
                        Console.WriteLine($"[UDP Client] 🎉 FIRST packet received! From: {remoteEp}, Size: {data.Length} bytes");
                    }
                    
                    _packetsReceived++;
                    _totalPacketsReceived++;
                    
                    var packet = ZalmeTro.PcRoom.Network.UdpVideoPacket.Deserialize(data);
                    
                    // Detect frame loss
                    if (packet.FrameNumber > _lastFrameNumber + 1)
                    {
                        uint lostFrames = packet.FrameNumber - _lastFrameNumber - 1;
                        Console.WriteLine($"[UDP Client] Frame loss detected: {lostFrames} frames");
                    }
                    _lastFrameNumber = packet.FrameNumber;

                    _totalPacketsExpected++;

                    // Keyframe requests are counted but never reach the reassembler.
                    if (packet.Type == ZalmeTro.PcRoom.Network.UdpVideoPacket.PacketType.KeyframeRequest)
                    {
                        Console.WriteLine($"[UDP Client] Keyframe request received");
                        continue;
                    }

                    var (success, frameData, isKeyframe) = _frameReassembler.AddPacket(packet);
                    if (success && frameData != null)
                    {
                        _framesReceived++;
                        _consecutivePFrameLoss = 0;
                        // Subscribers run on this receive thread, so slow handlers delay the next
                        // Receive. Timestamp is passed through as capture UTC ticks.
                        OnFrameReceived?.Invoke(frameData, isKeyframe, (long)packet.Timestamp);
                    }         
                }
                catch (SocketException sockEx)
                {
                    if (sockEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        timeoutCount++;
                        // timeoutCount is never reset, so the logged time counts all timeouts. For
                        // example, 50 timeouts report 5000ms.
                        if (timeoutCount % 50 == 0)
                        {
                            Console.WriteLine($"[UDP Client] Still waiting... ({timeoutCount * 100}ms elapsed, no packets)");
                        }
                        continue;
                    }
                    else if (_isRunning)
                    {
                        Console.WriteLine($"⚠️ [UDP Client] Socket error: {sockEx.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // After Stop closes the socket, Receive throws. Because _isRunning is already false,
            // the exit is silent.
            if (_isRunning)
            {
                Console.WriteLine($"❌ [UDP Client] Receive error: {ex.Message}");
                OnError?.Invoke($"UDP receive error: {ex.Message}");
            }
        }
        finally
        {
            Console.WriteLine("[UDP Client] Receive loop terminated");
        }
    }
    
    /// <summary>
    /// Get packet loss statistics
    /// </summary>
    public (int expected, int lost) GetPacketLossStats()
    {
        // For example, 100 expected and 100 received yields (100, 0). A negative difference is
        // reported as 0.
        int lost = _totalPacketsExpected - _totalPacketsReceived;
        if (lost < 0) lost = 0;
        return (_totalPacketsExpected, lost);
    }

    /// <summary>
    /// Request keyframe via UDP (CLIENT → SERVER)
    /// </summary>
    public void RequestKeyframe()
    {
        // Returns silently when not running or when no server host is set.
        if (!_isRunning || _udpClient == null || string.IsNullOrEmpty(_serverHost))
            return;
        
        try
        {
            // A UDP-side alternative to the TCP IDR request, stamped with the current UTC ticks.
            var packet = new ZalmeTro.PcRoom.Network.UdpVideoPacket
            {
                FrameNumber = 0,
                Sequence = 0,
                TotalPackets = 1,
                Timestamp = (ulong)DateTime.UtcNow.Ticks,
                Type = ZalmeTro.PcRoom.Network.UdpVideoPacket.PacketType.KeyframeRequest,
                Flags = 0,
                DataLength = 0,
                Data = Array.Empty<byte>()
            };
            
            byte[] data = packet.Serialize();
            _udpClient.Send(data, data.Length, _serverHost, _serverPort);
            Console.WriteLine($"[UDP Client] Keyframe requested");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ [UDP Client] Failed to request keyframe: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Stop UDP client
    /// </summary>
    public void Stop()
    {
        if (!_isRunning) return;
        // Clearing the flag before closing the socket makes the exception that wakes Receive count
        // as a normal shutdown.
        _isRunning = false;
        
        try { _udpClient?.Close(); } catch { }
        
        Console.WriteLine("[UDP Client] Stopped");
    }
    
    public void Dispose()
    {
        Stop();
        if (_receiveThread != null && _receiveThread.IsAlive)
        {
            // Waits up to one second for the receive loop to exit after Stop, then disposes the
            // socket.
            _receiveThread.Join(1000);
        }
        _udpClient?.Dispose();
    }
}
/// <summary>
/// UDP-based video transport
/// ServerPC sends, GuestPC receives
/// </summary>
public class UdpVideoTransport : IVideoTransport
{
    private readonly UdpVideoClient _udpClient;
    private TcpConnection? _tcpConnection;

    public event Action<byte[], uint, bool>? OnFrameReceived;
    public event Action<string>? OnError;

    public UdpVideoTransport(int localPort = 7557)
    {
        _udpClient = new UdpVideoClient(localPort);
        // The inner client supplies no frame number, so 0 is forwarded, and capture ticks are
        // dropped.
        _udpClient.OnFrameReceived += (data, isKeyframe, captureUtcTicks) =>
        {
            OnFrameReceived?.Invoke(data, 0, isKeyframe); // frameNumber no disponible
        };
        _udpClient.OnError += (error) =>
        {
            OnError?.Invoke(error);
        };
    }
    
    /// <summary>
    /// Set TCP connection used for keyframe requests
    /// </summary>
    public void SetTcpConnection(TcpConnection tcpConnection)
    {
        _tcpConnection = tcpConnection;
        // The same connection goes to the client, whose loss handler uses it for IDR requests.
        _udpClient.SetTcpConnection(tcpConnection);
    }
    
    public Task<bool> StartAsync(CancellationToken ct = default)
    {
        // Start is synchronous, so its result is wrapped in a completed task.
        return Task.FromResult(_udpClient.Start());
    }
    
    public void Stop()
    {
        // Stop disposes the client, which closes the socket and joins the receive thread.
        _udpClient.Dispose();
    }
    
    public Task SendFrameAsync(byte[] frameData, uint frameNumber, bool isKeyframe)
    {
        // This transport only receives, so sending always throws.
        throw new NotSupportedException("UDP client does not send frames");
    }
    
    public void Update()
    {
        // UDP receives in background, no manual update needed
    }
    
    public TransportStats GetStats()
    {
        // Returns zeroed counters labeled UDP. The inner client's counters are not read here.
        return new TransportStats
        {
            TransportType = "UDP",
            Rtt = 0,  // Not measured in current implementation
            PacketsSent = 0,  // Client doesn't send in this direction
            PacketsReceived = 0,
            PacketsLost = 0,
            FecRecovered = 0,
            BitrateKbps = 0,
            FecParityPackets = 0  // No FEC in current implementation
        };
    }
    
    public void Dispose()
    {
        _udpClient?.Dispose();
    }
}
