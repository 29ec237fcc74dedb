using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Network;

public sealed class TcpConnection : IDisposable
{
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;
    private Thread? _receiveThread;
    private volatile bool _running;

    // ZalmeTro Frame assembler (10ms 청크 조합)
    private readonly ZalmeTroFrameAssembler _frameAssembler = new();

    // Reusable buffers to reduce GC pressure
    private readonly byte[] _headerBuffer = new byte[ZalmeTroPacketHeader.Size];  // Header is sent as-is (12 bytes, little-endian native)
    private byte[] _payloadBuffer = new byte[65536]; // Grows dynamically if needed

    public event Action<PacketType, ReadOnlyMemory<byte>>? OnPacketReceived;
    public event Action? OnDisconnected;
    public event Action<string>? OnError;
    public event Action<string>? OnDiagnostic;  // 진단 메시지 (FrameAssembler 통계)
    public event Action? OnAuthResponseReceived;  // Server 10061 응답 수신 시 (재시도 로직)

    public bool IsConnected => _tcpClient?.Connected ?? false;
    public bool IsAuthenticated { get; private set; }
    public AuthResult AuthResponseResult { get; private set; }

    public System.Net.IPEndPoint? RemoteEndPoint
        => _tcpClient?.Client?.RemoteEndPoint as System.Net.IPEndPoint;

    public TcpConnection()
    {
        // Frame assembler 진단 핸들러
        _frameAssembler.OnDiagnostic = (diag) =>
        {
            Console.WriteLine($"[WARN] FrameAssembler: {diag}");
            OnDiagnostic?.Invoke(diag);
        };
    }

    public async Task<bool> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        try
        {
            _tcpClient = new TcpClient();
            await _tcpClient.ConnectAsync(host, port, ct).ConfigureAwait(false);
            // Disable Nagle's algorithm for real-time data, and set buffer sizes
            _tcpClient.NoDelay = true;
            _tcpClient.ReceiveBufferSize = 256_000;  // 256KB
            _tcpClient.SendBufferSize = 256_000;
            _tcpClient.Client.NoDelay = true;  // Disable Nagle at socket level
            _stream = _tcpClient.GetStream();

            // Start receive thread
            _running = true;
            _receiveThread = new Thread(ReceiveLoop)
            {
                IsBackground = true,
                Name = "ZalmeTroTcpReceive"
            };
            _receiveThread.Start();

            return true;
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Connect failed: {ex.Message}");
            _tcpClient?.Close();
            Disconnect();
            return false;
        }
    }

    public async Task<bool> AuthenticateAsync(string authToken = "R_2511", string? sessionToken = null)
    {
        try
        {
            // SessionToken 전송 (2-part JSON format)
            string authPayload;
            if (!string.IsNullOrEmpty(sessionToken))
            {
                // JSON format: {"authToken":"...","sessionToken":"..."}
                authPayload = $"{{\"authToken\":\"{authToken}\",\"sessionToken\":\"{sessionToken}\"}}";
                Console.WriteLine($"[TcpClient] Sending auth with SessionToken ({sessionToken.Length} chars)");
            }
            else
            {
                // Legacy format: just authToken
                authPayload = authToken;
                Console.WriteLine($"[TcpClient] Sending auth without SessionToken (legacy mode)");
            }

            var authBytes = System.Text.Encoding.UTF8.GetBytes(authPayload);
            await SendPacketAsync(PacketType.StartAuth, authBytes).ConfigureAwait(false);

            // Wait for Ack1 (authentication success) AND AuthResponse (server acceptance)
            // Server sends: Ack1 (0x1F) → AuthResponse (0x1E) with REJECT or ACCEPT
            var timeout = Task.Delay(2000); // Increased to 2 seconds for AuthResponse
            while (!IsAuthenticated && !timeout.IsCompleted)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }

            // Return true only if both authenticated AND server accepted
            return IsAuthenticated; // AuthResponse will be checked by Program.cs
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Auth failed: {ex.Message}");
            return false;
        }
    }

    private void ReceiveLoop()
    {
        Console.WriteLine(">> Receive loop started (ZalmeTro) - with reusable buffers");

        try
        {
            while (_running && _stream != null)
            {
                // Read header: 12 bytes (SERIALIZED FORMAT) with reusable buffer
                if (!ReadExact(_stream, _headerBuffer, ZalmeTroPacketHeader.Size))
                    break;

                if (!ZalmeTroPacketHeader.TryParse(_headerBuffer, out var header))
                {
                    Console.WriteLine("⚠️ Invalid header detected, skipping chunk");
                    continue;
                }

                // 페이로드 버퍼 크기 초과 시 확장
                if (header.PayloadLength > _payloadBuffer.Length)
                {
                    _payloadBuffer = new byte[header.PayloadLength]; // 새로 할당 (다음부터 재사용)
                    Console.WriteLine($"[TCP] 🔄 Expanded payload buffer to {header.PayloadLength} bytes");
                }

                // Read payload with reusable buffer
                if (!ReadExact(_stream, _payloadBuffer, (int)header.PayloadLength))
                    break;

                // 청크를 프레임으로 조합
                var frame = _frameAssembler.ProcessChunk(header, _payloadBuffer.AsSpan(0, (int)header.PayloadLength));
                if (frame != null)
                {
                    // 조합된 프레임 처리
                    HandleFrame(header.Type, frame);
                }
            }
        }
        catch (IOException ex)
        {
            if (_running)
                OnError?.Invoke($"Receive IO error: {ex.Message}");
        }
        catch (Exception ex)
        {
            if (_running)
            {
                Console.WriteLine($"❌ TcpClient Exception: {ex.GetType().Name}");
                Console.WriteLine($"   Message: {ex.Message}");
                Console.WriteLine($"   StackTrace: {ex.StackTrace}");
                OnError?.Invoke($"Receive error: {ex.Message}");
            }
        }
        finally
        {
            Console.WriteLine(">> Receive loop terminated");
            Disconnect();
        }
    }

    private static bool ReadExact(NetworkStream stream, byte[] buffer, int length)
    {
        int totalRead = 0;
        while (totalRead < length)
        {
            int read = stream.Read(buffer, totalRead, length - totalRead);
            if (read == 0) // Connection closed
                return false;
            totalRead += read;
        }
        return true;
    }

    private void HandleFrame(PacketType type, byte[] payload)
    {
        // Handle authentication response
        if (type == PacketType.StartAuth && !IsAuthenticated)
        {
            var response = System.Text.Encoding.ASCII.GetString(payload);
            IsAuthenticated = response == "1";
            Console.WriteLine(IsAuthenticated ? ">> Auth success" : ">> Auth failed");

            return; // Don't forward auth response
        }

        // Handle AuthResponse packet (REJECT/ACCEPT from server)
        if (type == PacketType.AuthResponse)
        {
            var response = AuthResponsePacket.Deserialize(payload);
            AuthResponseResult = response.Result;

            if (response.Result == AuthResult.Accept)
            {
                Console.WriteLine($"🎉 Connection accepted: {response.Reason}");
            }
            else if (response.Result == AuthResult.Reject)
            {
                Console.WriteLine($"❌ Connection rejected: {response.Reason} (retry after {response.RetryAfter}ms)");
            }

            // Notify Program.cs about AuthResponse received (for retry logic)
            OnAuthResponseReceived?.Invoke();

            return; // Don't forward AuthResponse to UI
        }

        // Block non-auth packets if not authenticated
        if (!IsAuthenticated && type != PacketType.StartAuth)
            return;

        OnPacketReceived?.Invoke(type, payload);
    }

    public async ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload, ushort comNumber = 0)
    {
        if (_stream == null || !IsConnected)
            return;

        try
        {
            // 페이로드를 10ms 청크(최대 1459바이트)로 분할하여 전송
            var chunks = ZalmeTroPacketHeader.CreateChunks(type, payload, comNumber);

            foreach (var chunk in chunks)
            {
                await _stream.WriteAsync(chunk).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Send failed: {ex.Message}");
        }
    }

    public void Disconnect()
    {
        if (!_running) return;
        _running = false;

        try
        {
            _stream?.Close();
            _tcpClient?.Close();
        }
        catch { }
        finally
        {
            _stream = null;
            _tcpClient = null;
        }

        OnDisconnected?.Invoke();
    }

    /// <summary>
    /// 프레임 어셈블러 통계 조회
    /// </summary>
    public ZalmeTroFrameAssembler.FrameAssemblerStats GetAssemblerStats() => _frameAssembler.GetStats();

    /// <summary>
    /// IDR 키프레임 요청 (현재 참가자에 대해 서버에 RequestIDR 전송)
    /// </summary>
    public async Task RequestIDRAsync()
    {
        Console.WriteLine("[IDR] 🔑 Requesting keyframe from server");

        // Empty payload for RequestIDR packet (0x20)
        await SendPacketAsync(PacketType.RequestIDR, ReadOnlyMemory<byte>.Empty);
    }

    public void Dispose()
    {
        Disconnect();
        if (_receiveThread != null && _receiveThread.IsAlive)
        {
            _receiveThread.Join(1000);
        }
    }
}
