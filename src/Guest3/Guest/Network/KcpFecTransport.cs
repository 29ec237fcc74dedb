using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers;
using ZalmeTro.Video;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// Standard UDP + FEC transport layer
/// Replaces KCP for improved performance in high-loss network environments
/// </summary>
public class KcpFecTransport : IVideoTransport, IDisposable
{
    private UdpClient? _udpClient;
    private IPEndPoint? _remoteEndPoint;
    private bool _isRunning;
    private Thread? _receiveThread;

    // FEC Configuration (defaults; actual parity comes from server)
    private const int FEC_DATA_PACKETS = 8;        // Number of data packets
    private const int FEC_PARITY_PACKETS = 1;      // Default parity packets (server overrides)
    private const int MAX_PACKET_SIZE = 1200;     // Safe UDP payload size

    // Packet header: [IsFec(1)][FrameNumber(4)][PacketIndex(2)][TotalPackets(2)][IsKeyframe(1)]
    private const int PACKET_HEADER_SIZE = 10;

    // Statistics
    private DateTime _statsStartTime = DateTime.UtcNow;
    private int _packetsSent = 0;
    private int _packetsReceived = 0;
    private int _packetsLost = 0;
    private int _fecRecovered = 0;

    // Frame assembly state
    private bool _waitingForKeyframeAfterReset = false;
    private DateTime _keyframeWaitStartTime = DateTime.MinValue;
    private DateTime _lastStatsResetTime = DateTime.UtcNow;
    private const int KEYFRAME_WAIT_TIMEOUT_MS = 3000; // Wait max 3 seconds for keyframe

    // Events
    public event Action<byte[], uint, bool>? OnFrameReceived; // (frameData, frameNumber, isKeyframe)
    public event Action<string>? OnError;
    public event Action? OnFrameSkipped; // Fired when a frame is intentionally skipped (non-keyframe or incomplete)

    private readonly int _localPort;
    private string? _serverHost;  // Set via SetServerHost
    private int _serverPort;      // Set on start

    // FEC parity reported by server
    private int _serverParityPackets = 2;

    // FecStats send timer
    private System.Threading.Timer? _fecStatsTimer;
    private TcpConnection? _tcpConnection;

    public KcpFecTransport(int localPort = 7558)
    {
        _localPort = localPort;
    }

    /// <summary>
    /// Set TCP connection for sending FecStats to server (called by FrameGrabberOrchestrator)
    /// </summary>
    public void SetTcpConnection(TcpConnection connection)
    {
        _tcpConnection = connection;
    }

    /// <summary>
    /// Set server host (IP address) for UDP+FEC connection
    /// </summary>
    public void SetServerHost(string serverHost)
    {
        _serverHost = serverHost;
    }

    /// <summary>
    /// Start the UDP+FEC client
    /// </summary>
    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        try
        {
            // Bind to the local port
            _udpClient = new UdpClient(_localPort);

            // Enlarge UDP receive buffer to prevent packet drops under high bitrate
            _udpClient.Client.ReceiveBufferSize = 4 * 1024 * 1024; // 4MB

            // Validate server host
            if (string.IsNullOrEmpty(_serverHost))
            {
                _serverHost = "127.0.0.1"; // Fallback to localhost
            }

            _serverPort = 11514;

            _remoteEndPoint = new IPEndPoint(IPAddress.Parse(_serverHost), _serverPort);

            Console.WriteLine($"[UDP+FEC] Connecting to server: {_serverHost}:{_serverPort}");

            _isRunning = true;

            // Start receive thread
            _receiveThread = new Thread(ReceiveLoop)
            {
                IsBackground = true,
                Name = "UdpFec-Receive",
                Priority = ThreadPriority.AboveNormal // Higher priority for network receive
            };
            _receiveThread.Start();

            // Send initial ping packet for NAT hole punching
            await SendPingAsync();

            // Start FecStats send timer (1/sec)
            _fecStatsTimer = new System.Threading.Timer(SendFecStatsCallback, null, 1000, 1000);

            Console.WriteLine($"[UDP+FEC] Started on port {_localPort}");

            return true;
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"UDP+FEC start failed: {ex.Message}");
            _udpClient?.Dispose();
            _udpClient = null;
            return false;
        }
    }

    /// <summary>
    /// Send ping packet for NAT traversal (ClientHello)
    /// </summary>
    public async Task SendPingAsync()
    {
        try
        {
            if (_udpClient == null || _remoteEndPoint == null)
            {
                Console.WriteLine("[UDP+FEC] Cannot send ping: UDP not initialized");
                return;
            }

            // Send ping packet (special marker: 0xFFFF)
            byte[] pingPacket = new byte[] { 0xFF, 0xFF }; // ClientHello marker
            await _udpClient.SendAsync(pingPacket, pingPacket.Length, _remoteEndPoint);

            Console.WriteLine($"[UDP+FEC] Sent ping packet to {_serverHost}:{_serverPort} for NAT traversal");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UDP+FEC] Failed to send ping packet: {ex.Message}");
        }
    }

    /// <summary>
    /// Stop the transport
    /// </summary>
    public void Stop()
    {
        if (!_isRunning) return;

        Console.WriteLine("[UDP+FEC] Stopping...");
        _isRunning = false;

        // Signal UDP client to close (this will unblock any waiting receives)
        _udpClient?.Close();

        // Wait for receive thread to finish gracefully
        if (_receiveThread != null && _receiveThread.IsAlive)
        {
            if (!_receiveThread.Join(TimeSpan.FromSeconds(2)))
            {
                Console.WriteLine("[UDP+FEC] ⚠️ Receive thread did not stop gracefully");
            }
        }

        _udpClient?.Dispose();
        _udpClient = null;

        Console.WriteLine("[UDP+FEC] Stopped");
    }

    /// <summary>
    /// Sending frames is not supported on the client side; always fails with NotSupportedException.
    /// </summary>
    public Task SendFrameAsync(byte[] frameData, uint frameNumber, bool isKeyframe)
    {
        // UDP+FEC is receive-only on the client side
        // Client does not send video frames; server handles all encode/transport
        return Task.FromException(new NotSupportedException("UDP+FEC client does not send frames"));
    }

    /// <summary>
    /// Update (not needed for KCP-FEC)
    /// </summary>
    public void Update()
    {
        // Not used in KCP-FEC mode
    }

    /// <summary>
    /// Receive loop - runs on separate thread
    /// </summary>
    private void ReceiveLoop()
    {
        Console.WriteLine($"[UDP+FEC] Receive loop started");

        // Frame assembly state
        var framePackets = new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<ushort, byte[]>>();
        var frameFecPackets = new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<ushort, byte[]>>();
        var frameTotalPackets = new System.Collections.Generic.Dictionary<uint, ushort>();
        var frameReceiveStartTime = new System.Collections.Generic.Dictionary<uint, DateTime>();
        var frameIsKeyframe = new System.Collections.Generic.Dictionary<uint, bool>();
        var frameTotalPacketsExpected = new System.Collections.Generic.Dictionary<uint, int>(); // Track expected packets
        var frameReceivedDataCount = new System.Collections.Generic.Dictionary<uint, int>(); // Track received data packets (not total)

        uint lastProcessedFrame = 0;
        DateTime lastFrameResetTime = DateTime.MinValue;

        int receiveLoopIteration = 0;
        while (_isRunning)
        {
            try
            {
                receiveLoopIteration++;

                // Blocking receive
                byte[] buffer = _udpClient?.Receive(ref _remoteEndPoint);

                if (buffer == null)
                {
                    if (receiveLoopIteration <= 5 || receiveLoopIteration % 600 == 0)
                    {
                        Console.WriteLine($"[UDP+FEC] ⚠️ Receive returned null at iteration #{receiveLoopIteration}");
                    }
                    continue;
                }

                if (buffer.Length == 0)
                {
                    if (receiveLoopIteration <= 5 || receiveLoopIteration % 600 == 0)
                    {
                        Console.WriteLine($"[UDP+FEC] ⚠️ Received empty array at iteration #{receiveLoopIteration}");
                    }
                    continue;
                }

                // Validate minimum packet size
                if (buffer.Length < PACKET_HEADER_SIZE)
                {
                    if (receiveLoopIteration <= 5 || receiveLoopIteration % 600 == 0)
                    {
                        Console.WriteLine($"[UDP+FEC] ⚠️ Packet too small: {buffer.Length} bytes (need {PACKET_HEADER_SIZE})");
                    }
                    continue;
                }

                // Check if packet is valid (null and size check already done above)
                if (buffer?.Length >= PACKET_HEADER_SIZE)
                {
                    Interlocked.Increment(ref _packetsReceived);

                    // Parse packet header
                    byte isFec = buffer[0];
                    uint frameNumber = BitConverter.ToUInt32(buffer, 1);
                    ushort packetIndex = BitConverter.ToUInt16(buffer, 5);
                    ushort totalPackets = BitConverter.ToUInt16(buffer, 7);
                    bool isKeyframe = buffer[9] == 1;

                    // Extract payload
                    byte[] payload = new byte[buffer.Length - PACKET_HEADER_SIZE];
                    System.Buffer.BlockCopy(buffer, PACKET_HEADER_SIZE, payload, 0, payload.Length);

                    // Detect frame number reset (client restart or server reconnect)
                    // If we receive a frame number close to 1 after having processed higher numbers,
                    // it likely means the server reset its counter. Clear stale buffers and reset state.
                    double msSinceReset = (DateTime.UtcNow - lastFrameResetTime).TotalMilliseconds;
                    if (frameNumber == 1 && lastProcessedFrame > 20 && msSinceReset > 500) // Reset detection: frame 1 after processing 20+ frames, >500ms since last reset
                    {
                        Console.WriteLine($"[UDP+FEC] 🔄 Frame number reset detected (Frame #1 after #{lastProcessedFrame}, {msSinceReset:F0}ms since last reset)");
                        framePackets.Clear();
                        frameFecPackets.Clear();
                        frameTotalPackets.Clear();
                        frameReceiveStartTime.Clear();
                        frameIsKeyframe.Clear();
                        frameTotalPacketsExpected.Clear();
                        frameReceivedDataCount.Clear();
                        lastProcessedFrame = 0; // Reset for normal processing
                        _waitingForKeyframeAfterReset = true; // Wait for a keyframe before delivering again
                        _keyframeWaitStartTime = DateTime.UtcNow;
                        lastFrameResetTime = DateTime.UtcNow;
                    }

                    // Reject packets of frames at or before the last processed frame,
                    // except low frame numbers (1-10) after 20+ processed frames (possible counter restart)
                    if (frameNumber <= lastProcessedFrame)
                    {
                        if (frameNumber > 10 || lastProcessedFrame <= 20)
                        {
                            continue;
                        }
                    }

                    // Initialize frame tracking if needed
                    if (!framePackets.ContainsKey(frameNumber))
                    {
                        framePackets[frameNumber] = new System.Collections.Generic.Dictionary<ushort, byte[]>();
                        frameFecPackets[frameNumber] = new System.Collections.Generic.Dictionary<ushort, byte[]>();
                        frameTotalPackets[frameNumber] = totalPackets;
                        frameReceiveStartTime[frameNumber] = DateTime.UtcNow;
                        frameIsKeyframe[frameNumber] = isKeyframe;
                        frameTotalPacketsExpected[frameNumber] = totalPackets;
                        frameReceivedDataCount[frameNumber] = 0; // Initialize data packet counter
                    }
                    // Don't reset frameReceivedDataCount on retransmit - keep count across retransmits

                    // Store packet in appropriate dictionary (packetIndex is ushort)
                    if (isFec == 0)
                    {
                        // Data packet
                        framePackets[frameNumber][packetIndex] = payload;
                        frameReceivedDataCount[frameNumber]++; // Increment data packet count
                    }
                    else if (isFec == 1)
                    {
                        // FEC packet
                        frameFecPackets[frameNumber][packetIndex] = payload;
                    }

                    // Recover missing data packets from XOR parity once all of the server's parity packets are in
                    var fecPackets = frameFecPackets[frameNumber];
                    if (framePackets[frameNumber].Count < totalPackets && fecPackets.Count == _serverParityPackets && fecPackets.Keys.All(k => k < _serverParityPackets))
                    {
                        var (recovered, dataPackets) = ZalmeTro.PcRoom.Network.ReedSolomonFEC.DecodeFEC(
                            Enumerable.Range(0, totalPackets).Select(i => framePackets[frameNumber].GetValueOrDefault((ushort)i)!).ToList(),
                            Enumerable.Range(0, fecPackets.Count).Select(k => fecPackets[(ushort)k]).ToList(),
                            totalPackets);
                        if (recovered)
                        {
                            _fecRecovered += totalPackets - framePackets[frameNumber].Count;
                            for (ushort i = 0; i < totalPackets; i++) framePackets[frameNumber][i] = dataPackets[i];
                        }
                    }

                    // ASSEMBLE when we have as many distinct data packets as the frame's total
                    if (framePackets[frameNumber].Count == totalPackets)
                    {
                        // Try to reassemble complete frame
                        byte[] completeFrame = ReassembleCompleteFrame(
                            framePackets[frameNumber],
                            totalPackets
                        );

                        if (completeFrame != null)
                        {
                            // Count lost packets using server's expected total
                            int expectedTotal = frameTotalPacketsExpected.TryGetValue(frameNumber, out int et) ? et : 0;
                            int receivedData = frameReceivedDataCount.TryGetValue(frameNumber, out int rc) ? rc : 0;
                            int packetsLostForFrame = Math.Max(0, expectedTotal - receivedData);
                            Interlocked.Add(ref _packetsLost, packetsLostForFrame);

                            bool keyframeFlag = frameIsKeyframe.TryGetValue(frameNumber, out bool kf) && kf;

                            // After a frame number reset, wait for a keyframe before processing
                            // to avoid decoding P-frames against missing reference frames
                            if (_waitingForKeyframeAfterReset)
                            {
                                var waitElapsed = (DateTime.UtcNow - _keyframeWaitStartTime).TotalMilliseconds;
                                if (waitElapsed > KEYFRAME_WAIT_TIMEOUT_MS)
                                {
                                    Console.WriteLine($"[UDP+FEC] ⚠️ Keyframe wait timeout ({waitElapsed:F0}ms), resuming with non-keyframe");
                                    _waitingForKeyframeAfterReset = false;
                                }
                                else if (keyframeFlag)
                                {
                                    Console.WriteLine($"[UDP+FEC] ✅ Keyframe received (Frame #{frameNumber}), resuming");
                                    _waitingForKeyframeAfterReset = false;
                                }
                                else
                                {
                                    Console.WriteLine($"[UDP+FEC] Skipping non-keyframe #{frameNumber} (waiting for IDR, {waitElapsed:F0}ms/{KEYFRAME_WAIT_TIMEOUT_MS}ms)");
                                    // Remove this frame but keep waiting
                                    framePackets.Remove(frameNumber);
                                    frameFecPackets.Remove(frameNumber);
                                    frameTotalPackets.Remove(frameNumber);
                                    frameReceiveStartTime.Remove(frameNumber);
                                    frameIsKeyframe.Remove(frameNumber);
                                    frameTotalPacketsExpected.Remove(frameNumber);
                                    frameReceivedDataCount.Remove(frameNumber);
                                    lastProcessedFrame = frameNumber; // its later packets are dropped like a delivered frame's
                                    OnFrameSkipped?.Invoke();
                                    continue;
                                }
                            }

                            OnFrameReceived?.Invoke(completeFrame, frameNumber, keyframeFlag);

                            lastProcessedFrame = frameNumber;
                        }
                        else
                        {
                            Console.WriteLine($"[UDP+FEC] ❌ Frame #{frameNumber} reassembly failed (null result)");
                        }

                        // Clear processed frame (only data packets needed)
                        framePackets.Remove(frameNumber);
                        frameFecPackets.Remove(frameNumber);
                        frameTotalPackets.Remove(frameNumber);
                        frameReceiveStartTime.Remove(frameNumber);
                        frameIsKeyframe.Remove(frameNumber);
                        frameTotalPacketsExpected.Remove(frameNumber);
                        frameReceivedDataCount.Remove(frameNumber);
                    }

                    // Clean up old frames
                    CleanupOldFrames(framePackets, frameFecPackets, frameTotalPackets,
                        frameReceiveStartTime, frameIsKeyframe, frameTotalPacketsExpected, frameReceivedDataCount);
                }
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut ||
                    ex.SocketErrorCode == SocketError.WouldBlock)
                {
                    // Expected during shutdown, silent
                    if (_isRunning)
                    {
                        System.Threading.Thread.Sleep(1); // Small delay to prevent tight spinning
                    }
                }
                else
                {
                    // Only log if still running (unexpected socket error during runtime)
                    if (_isRunning)
                    {
                        Console.WriteLine($"[UDP+FEC] SocketException: {ex.SocketErrorCode} - {ex.Message}");
                        System.Threading.Thread.Sleep(10); // Small delay after error
                    }
                }
            }
            catch (Exception ex)
            {
                if (_isRunning)
                {
                    Console.WriteLine($"[UDP+FEC] ❌ Receive error: {ex.GetType().Name} - {ex.Message}");
                    Console.WriteLine($"   Stack: {ex.StackTrace?.Split('\n')[0]}");
                    OnError?.Invoke($"Receive error: {ex.Message}");
                    System.Threading.Thread.Sleep(10); // Small delay after error
                }
            }
        }

        Console.WriteLine($"[UDP+FEC] Receive loop stopped");
    }


    /// <summary>
    /// Detect H.264 keyframe data in Annex B byte stream.
    /// Reads the NAL type of the first NAL unit after start code 00 00 00 01
    /// or 00 00 01.
    /// </summary>
    private bool IsH264Keyframe(byte[]? frameData)
    {
        if (frameData == null || frameData.Length < 5)
            return false;

        // Skip start code: 00 00 00 01 or 00 00 01
        int offset = 0;
        if (frameData.Length >= 4 && frameData[0] == 0x00 && frameData[1] == 0x00 &&
            frameData[2] == 0x00 && frameData[3] == 0x01)
        {
            offset = 4;
        }
        else if (frameData.Length >= 3 && frameData[0] == 0x00 && frameData[1] == 0x00 && frameData[2] == 0x01)
        {
            offset = 3;
        }
        else
        {
            return false;
        }

        if (offset >= frameData.Length)
            return false;

        byte nalHeader = frameData[offset];
        byte nalType = (byte)(nalHeader & 0x1F); // NAL type = bits 0-4

        // NAL type 5 = IDR (instantaneous decoder refresh) = keyframe
        // NAL type 7 = SPS, type 8 = PPS (also part of keyframe data)
        return nalType == (byte)NalUnitType.CodedSliceIDR || nalType == (byte)NalUnitType.SPS || nalType == (byte)NalUnitType.PPS;
    }

    /// <summary>
    /// Reassemble complete frame from data packets arranged sequentially by index.
    /// Returns null if any data packet is missing.
    /// </summary>
    private byte[]? ReassembleCompleteFrame(
        System.Collections.Generic.Dictionary<ushort, byte[]> packets,
        ushort totalPackets)
    {
        // Collect data packets in index order (0, 1, 2, ...)
        var allPackets = new System.Collections.Generic.List<byte[]>();
        int loss = 0;

        for (ushort i = 0; i < totalPackets; i++)
        {
            if (packets.TryGetValue(i, out var packet))
            {
                allPackets.Add(packet);
            }
            else
            {
                // Missing packet - cannot reassemble complete frame yet
                loss++;
            }
        }

        if (loss > 0)
        {
            Console.WriteLine($"[UDP+FEC] ❌ Frame incomplete: {loss} packets missing out of {totalPackets}");
            return null; // Cannot decode incomplete frame
        }

        // Combine all packets in order
        int totalLength = 0;
        foreach (var packet in allPackets)
        {
            totalLength += packet.Length;
        }

        byte[] complete = new byte[totalLength];
        int offset = 0;
        foreach (var packet in allPackets)
        {
            System.Buffer.BlockCopy(packet, 0, complete, offset, packet.Length);
            offset += packet.Length;
        }

        return complete;
    }

    /// <summary>
    /// Clean up frames that are too old (missing packets), counting their missing data packets as lost
    /// </summary>
    private void CleanupOldFrames(
        System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<ushort, byte[]>> framePackets,
        System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<ushort, byte[]>> frameFecPackets,
        System.Collections.Generic.Dictionary<uint, ushort> frameTotalPackets,
        params System.Collections.IDictionary[] otherFrameState)
    {
        // Remove the oldest frame when more than 10 frames are pending
        if (framePackets.Count > 10)
        {
            uint oldestFrame = uint.MaxValue;
            foreach (var kvp in framePackets)
            {
                if (kvp.Key < oldestFrame)
                    oldestFrame = kvp.Key;
            }

            if (oldestFrame != uint.MaxValue)
            {
                Interlocked.Add(ref _packetsLost, frameTotalPackets[oldestFrame] - framePackets[oldestFrame].Count);
                framePackets.Remove(oldestFrame);
                frameFecPackets.Remove(oldestFrame);
                frameTotalPackets.Remove(oldestFrame);
                foreach (var state in otherFrameState) state.Remove(oldestFrame);
                Console.WriteLine($"[UDP+FEC] Cleaned up incomplete frame {oldestFrame}");
            }
        }
    }

    /// <summary>
    /// Get statistics
    /// </summary>
    public TransportStats GetStats()
    {
        var elapsed = (DateTime.UtcNow - _statsStartTime).TotalSeconds;
        float bitrateKbps = elapsed > 0 ? (_packetsReceived * MAX_PACKET_SIZE * 8 / 1000) / (float)elapsed : 0;

        return new TransportStats
        {
            TransportType = "UDP",
            Rtt = 0, // UDP doesn't measure RTT
            PacketsSent = _packetsSent,
            PacketsReceived = _packetsReceived,
            PacketsLost = _packetsLost,
            FecRecovered = _fecRecovered,
            BitrateKbps = bitrateKbps,
            FecParityPackets = _serverParityPackets
        };
    }

    public void UpdateServerParity(int parityPackets)
    {
        _serverParityPackets = parityPackets;
    }

    /// <summary>Send FecStats (LostRatioPercent 4B + Lost count 4B) to server via TCP every 1s</summary>
    private void SendFecStatsCallback(object? state)
    {
        if (_tcpConnection == null || !_isRunning)
            return;

        try
        {
            // Suppress stale stats during first 100ms after reset
            if ((DateTime.UtcNow - _lastStatsResetTime).TotalSeconds < 0.1)
                return;

            // Calculate recent loss ratio from packets received in this window
            // Reset counters every second (handled at end of this window)
            // Include zero-loss samples so server decays back to min parity
            int packetsLost = _packetsLost, packetsReceived = _packetsReceived;
            double lossRatio = packetsReceived > 0 ? (100.0 * packetsLost) / (packetsReceived + packetsLost) : 0.0;

            // Pack: LostRatioPercent(4B) + Lost(4B) = 8 bytes
            byte[] payload = new byte[8];
            BitConverter.GetBytes((float)lossRatio).CopyTo(payload, 0);
            BitConverter.GetBytes(packetsLost).CopyTo(payload, 4);

            _tcpConnection.SendPacketAsync(ZalmeTro.Network.Protocol.PacketType.FecStats, payload);

            // Reset counters for fresh windowed measurement (keeping what the receive thread counted meanwhile)
            Interlocked.Add(ref _packetsLost, -packetsLost);
            Interlocked.Add(ref _packetsReceived, -packetsReceived);
            _lastStatsResetTime = DateTime.UtcNow;
            _statsStartTime = _lastStatsResetTime;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UDP+FEC] FecStats send error: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _fecStatsTimer?.Dispose();
        _fecStatsTimer = null;
        Stop();
    }
}
