using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// Gateway server TCP client: one JSON message a line, {"type":"DEVICE_REQ","data":{...}}
    /// </summary>
    public class GatewayClient : IDisposable
    {
        private TcpClient? _tcp;
        private StreamWriter? _writer;
        private readonly object _sendLock = new object();
        private bool _connected;
        private bool _disposed;

        public bool IsConnected => _connected;
        public long UniqueId { get; private set; }
        public string? PublicIp { get; private set; }

        public event Action<long>? OnUniqueIdReceived;                     // DEVICE_RES
        public event Action<string>? OnPublicIpReceived;                   // DEVICE_RES
        public event Action<PeerInfo>? OnGetClientInfo;                    // PC_INFO_RESP
        public event Action<string, long>? OnIdleClientAssigned;           // IDLE_PC_RES (loginId, pcUniqueId)
        public event Action? OnPingReceived;                               // PING
        public event Action<long>? OnTimeResponse;                         // TIME_RES (gateway Unix ms)
        public event Action<List<ServerInfo>>? OnServerListReceived;       // SERVER_LIST_RES
        public event Action<ConnectCommandData>? OnConnectCommand;         // CONNECT_CMD
        public event Action<ConnectInfo>? OnConnectInfo;                   // CONNECT_CLIENT_INFO_RES
        public event Action<string, List<PcInfo>>? OnPcsByFranchiseReceived; // PCS_BY_FRANCHISE_RES
        public event Action<ForceDisconnectData>? OnForceDisconnect;       // FORCE_DISCONNECT
        public event Action<string>? OnUpdateReceived;                     // UPDATE (Base64 update data relayed by the gateway)
        public event Action<string>? OnError;                              // ERROR ("CODE: message")
        public event Action? OnDisconnected;

        public async Task<bool> ConnectAsync(string host, int port)
        {
            try
            {
                _tcp?.Dispose();
                var tcp = _tcp = new TcpClient();
                await tcp.ConnectAsync(host, port);
                _writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                _connected = true;
                _ = Task.Run(() => ReceiveLoopAsync(tcp));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GatewayClient] Connect failed: {ex.Message}");
                return false;
            }
        }

        public void RegisterDevice(DeviceInfo deviceInfo) => Send("DEVICE_REQ", deviceInfo);

        public void SendPong() => Send("PONG", new { UniqueId });

        public void RequestServerList(string userId, string token) => Send("SERVER_LIST_REQ", new { UserId = userId, Token = token });

        public void RequestConnectWithAuth(long targetUniqueId, string sessionToken) =>
            Send("CONNECT_CLIENT_INFO_REQ", new { TargetUniqueId = targetUniqueId, Token = sessionToken });

        // Without a token the gateway answers with the PC's PeerInfo (PC_INFO_RESP)
        public void GetClientInfo(long targetUniqueId) => Send("CONNECT_CLIENT_INFO_REQ", new { TargetUniqueId = targetUniqueId });

        public void RequestIdleClient(string loginId) => Send("IDLE_PC_REQ", new { LoginId = loginId });

        public void TryConnect(long srcUniqueId, long targetUniqueId, int localPort) =>
            Send("CONNECT_CMD", new { SrcUniqueId = srcUniqueId, TargetUniqueId = targetUniqueId, Port = localPort });

        public void SendBroadcastUpdate(string? franchiseId, long? uniqueId, string base64Data) =>
            Send("BROADCAST_UPDATE", new { FranchiseId = franchiseId, UniqueId = uniqueId, Data = base64Data });

        public void RequestPcsByFranchiseId(string franchiseId) => Send("PCS_BY_FRANCHISE_REQ", new { FranchiseId = franchiseId });

        private void Send(string type, object data)
        {
            try
            {
                lock (_sendLock)
                    _writer!.WriteLine(JsonSerializer.Serialize(new { type, data }));
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"SEND_FAILED: {type} {ex.Message}");
            }
        }

        private async Task ReceiveLoopAsync(TcpClient tcp)
        {
            try
            {
                var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    try
                    {
                        Handle(line);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GatewayClient] Bad message ({ex.Message}): {line}");
                    }
                }
            }
            catch (Exception ex) when (!_disposed)
            {
                Console.WriteLine($"[GatewayClient] Receive error: {ex.Message}");
            }
            catch { }

            if (tcp != _tcp) return;
            _connected = false;
            if (!_disposed) OnDisconnected?.Invoke();
        }

        private void Handle(string line)
        {
            using var doc = JsonDocument.Parse(line);
            var data = doc.RootElement.GetProperty("data");
            switch (doc.RootElement.GetProperty("type").GetString())
            {
                case "DEVICE_RES":
                    UniqueId = data.GetProperty("UniqueId").GetInt64();
                    PublicIp = data.GetProperty("PublicIp").GetString();
                    OnUniqueIdReceived?.Invoke(UniqueId);
                    OnPublicIpReceived?.Invoke(PublicIp!);
                    break;
                case "PC_INFO_RESP":
                    OnGetClientInfo?.Invoke(data.Deserialize<PeerInfo>()!);
                    break;
                case "CONNECT_CLIENT_INFO_RES":
                    OnConnectInfo?.Invoke(data.Deserialize<ConnectInfo>()!);
                    break;
                case "IDLE_PC_RES":
                    OnIdleClientAssigned?.Invoke(data.GetProperty("LoginId").GetString()!, data.GetProperty("UniqueId").GetInt64());
                    break;
                case "PING":
                    OnPingReceived?.Invoke();
                    break;
                case "TIME_RES":
                    OnTimeResponse?.Invoke(data.GetProperty("UnixMs").GetInt64());
                    break;
                case "SERVER_LIST_RES":
                    OnServerListReceived?.Invoke(data.GetProperty("Servers").Deserialize<List<ServerInfo>>()!);
                    break;
                case "CONNECT_CMD":
                    OnConnectCommand?.Invoke(data.Deserialize<ConnectCommandData>()!);
                    break;
                case "PCS_BY_FRANCHISE_RES":
                    OnPcsByFranchiseReceived?.Invoke(data.GetProperty("FranchiseId").GetString()!, data.GetProperty("Pcs").Deserialize<List<PcInfo>>()!);
                    break;
                case "FORCE_DISCONNECT":
                    OnForceDisconnect?.Invoke(data.Deserialize<ForceDisconnectData>()!);
                    break;
                case "UPDATE":
                    OnUpdateReceived?.Invoke(data.GetProperty("Data").GetString()!);
                    break;
                case "ERROR":
                    OnError?.Invoke($"{data.GetProperty("Code").GetString()}: {data.GetProperty("Message").GetString()}");
                    break;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _connected = false;
            _tcp?.Dispose();
        }
    }
}
