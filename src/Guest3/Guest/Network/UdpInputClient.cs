using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// UDP Input + Audio Client for ZalmeTro Protocol
/// Server->Guest: Audio streaming (0x03), Guest->Server: Mouse/Keyboard input (0x01/0x02)
/// </summary>
public sealed class UdpInputClient : IDisposable
{
    private UdpClient? _udpClient;
    private IPEndPoint? _serverEndpoint;
    private bool _isConnected;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;

    // Reusable buffers to reduce GC pressure (max ~100/sec when mouse hovering)
    private readonly byte[] _mouseBuffer = new byte[32];      // MouseInputPacket size
    private readonly byte[] _keyboardBuffer = new byte[32];   // KeyboardInputPacket size

    public bool IsConnected => _isConnected;

    public event Action<byte[]>? OnAudioReceived;
    public event Action<ushort>? OnStandardCursorReceived;  // Standard cursor ID (0-16)
    public event Action<byte[]>? OnCustomCursorReceived;  // 0x18: Custom cursor RGBA data

    /// <summary>
    /// Connect to server UDP port with non-blocking receive
    /// </summary>
    public bool Connect(string host, int port)
    {
        try
        {
            Dispose();
            _udpClient = new UdpClient(0); // Bind to any available port
            _serverEndpoint = new IPEndPoint(IPAddress.Parse(host), port);
            _isConnected = true;

            // Start receive loop
            _cts = new CancellationTokenSource();
            _receiveTask = Task.Run(() => ReceiveLoop(_cts.Token));

            Console.WriteLine($"🎮 UDP Input+Audio+Cursor Client connected to {host}:{port}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ UDP connect failed: {ex.Message}");
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Receive loop for audio packets
    /// </summary>
    private async Task ReceiveLoop(CancellationToken ct)
    {
        Console.WriteLine(">> UDP receive loop started (audio + cursor)");

        while (!ct.IsCancellationRequested && _isConnected)
        {
            try
            {
                var result = await _udpClient!.ReceiveAsync(ct);

                if (result.Buffer.Length < 2)
                    continue;

                byte packetType = result.Buffer[0];

                // Packet type 3: Audio data from server
                if (packetType == 3)
                {
                    var audioData = new byte[result.Buffer.Length - 1];
                    Buffer.BlockCopy(result.Buffer, 1, audioData, 0, audioData.Length);

                    OnAudioReceived?.Invoke(audioData);
                }
                // Packet type 4: Standard cursor ID (3 bytes: type + cursorId)
                else if (packetType == 4)
                {
                    if (result.Buffer.Length >= 3)
                    {
                        ushort cursorId = (ushort)(result.Buffer[1] | (result.Buffer[2] << 8));
                        OnStandardCursorReceived?.Invoke(cursorId);
                    }
                }
                // Packet type 5 (0x18): Custom cursor RGBA data
                else if (packetType == 5)
                {
                    // Extract RGBA data (skip first byte)
                    var cursorData = new byte[result.Buffer.Length - 1];
                    Buffer.BlockCopy(result.Buffer, 1, cursorData, 0, cursorData.Length);
                    OnCustomCursorReceived?.Invoke(cursorData);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (_isConnected && LogSampler.Percent(100))
                {
                    // Always log socket errors - critical for debugging
                    Console.WriteLine($"⚠️ UDP receive error: {ex.Message}");
                }
            }
        }

        Console.WriteLine(">> UDP receive loop terminated");
    }

    /// <summary>
    /// Send ping to register client endpoint with server
    /// Server uses this endpoint to send audio packets back to client
    /// </summary>
    public void SendPing()
    {
        if (!_isConnected || _udpClient == null || _serverEndpoint == null)
        {
            Console.WriteLine($"⚠️ [UDP Input] Cannot send ping - Connected={_isConnected}, Client={_udpClient != null}, Endpoint={_serverEndpoint != null}");
            return;
        }

        try
        {
            // Minimal ping packet - just 1 byte to register endpoint
            byte[] pingPacket = new byte[] { 255 }; // Unique ping identifier

            _udpClient.Send(pingPacket, pingPacket.Length, _serverEndpoint);

            Console.WriteLine($"[UDP Input] 📡 Ping sent to {_serverEndpoint}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ [UDP Input] Failed to send ping: {ex.Message}");
        }
    }

    /// <summary>
    /// Send mouse input packet (no blocking) - Zero allocation version
    /// </summary>
    public void SendMouseInput(MouseInputPacket packet)
    {
        if (!_isConnected || _udpClient == null || _serverEndpoint == null)
            return;

        try
        {
            byte[] data = InputPacketSerializer.SerializeMouse(packet);
            _mouseBuffer[0] = 1; // UDP packet type 1 = mouse
            Buffer.BlockCopy(data, 0, _mouseBuffer, 1, data.Length);
            _udpClient.Send(_mouseBuffer, data.Length + 1, _serverEndpoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ UDP mouse send error: {ex.Message}");
        }
    }

    /// <summary>
    /// Send clipboard data packet via UDP (0x06 type, no blocking)
    /// </summary>
    public void SendClipboardData(ClipboardPacket packet)
    {
        if (!_isConnected || _udpClient == null || _serverEndpoint == null)
            return;

        try
        {
            byte[] data = ClipboardPacketSerializer.Serialize(packet);
            byte[] udpData = new byte[data.Length + 1];
            udpData[0] = 6; // UDP packet type 6 = clipboard
            Buffer.BlockCopy(data, 0, udpData, 1, data.Length);
            _udpClient.Send(udpData, udpData.Length, _serverEndpoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ UDP clipboard send error: {ex.Message}");
        }
    }

    /// <summary>
    /// Send keyboard input packet (no blocking) - Zero allocation version
    /// </summary>
    public void SendKeyboardInput(KeyboardInputPacket packet)
    {
        if (!_isConnected || _udpClient == null || _serverEndpoint == null)
            return;

        try
        {
            byte[] data = InputPacketSerializer.SerializeKeyboard(packet);
            _keyboardBuffer[0] = 2; // UDP packet type 2 = keyboard
            Buffer.BlockCopy(data, 0, _keyboardBuffer, 1, data.Length);
            _udpClient.Send(_keyboardBuffer, data.Length + 1, _serverEndpoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ UDP keyboard send error: {ex.Message}");
        }
    }

    /// <summary>
    /// Disconnect and cleanup
    /// </summary>
    public void Disconnect()
    {
        if (!_isConnected && _cts == null)
            return;

        _isConnected = false;

        try
        {
            _cts?.Cancel();
            if (_receiveTask != null)
                _receiveTask.Wait(1000);

            _cts?.Dispose();
            _cts = null;

            _udpClient?.Close();

            Console.WriteLine("🎮 UDP Input+Audio Client disconnected");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ UDP disconnect error: {ex.Message}");
        }
    }

    public void Dispose()
    {
        try
        {
            Disconnect();
            _udpClient?.Dispose();
            _udpClient = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ UDP dispose error: {ex.Message}");
        }
    }
}
