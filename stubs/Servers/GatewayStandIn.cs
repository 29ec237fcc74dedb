// Stands in for the ZalmeTro gateway server (TCP 17885), speaking GatewayClient's format: one JSON message a line,
// {"type":"DEVICE_REQ","data":{...}}. Assigns UniqueIds (the PCs of pcs.json keep theirs), tells each device its IP as
// seen on the socket, serves the server list and PCs by franchise, checks play time with the portal for connect-with-auth,
// and relays CONNECT_CMD, FORCE_DISCONNECT and updates to the devices they target.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZalmeTro.Shared.Gateway;

namespace StandIns;

public sealed class Pc : ServerInfo
{
    public string DeviceId { get; set; } = "";
    public string FranchiseId { get; set; } = "";

    public static List<Pc> Load() => JsonSerializer.Deserialize<List<Pc>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pcs.json")))!;
}

public sealed class GatewayStandIn
{
    public const int Port = 17885;

    sealed class Device(TcpClient tcp)
    {
        public readonly TcpClient Tcp = tcp;
        public readonly string Ip = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.MapToIPv4().ToString();
        public readonly StreamWriter Writer = new(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        public long UniqueId;
        public DeviceInfo? Info;
    }

    readonly List<Pc> _pcs = Pc.Load();
    readonly ConcurrentDictionary<long, Device> _devices = new();
    readonly HttpClient _http = new();
    long _nextId = 100000;

    public async Task RunAsync()
    {
        var listener = new TcpListener(IPAddress.Any, Port);
        listener.Start();
        Console.WriteLine($"[Gateway] Listening on TCP {Port}");
        using var pinger = new Timer(_ => PingAll(), null, 30000, 30000);
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(new Device(tcp)));
        }
    }

    // Keep-alive: every device answers PING with PONG, which the gateway answers with its clock (TIME_RES).
    public void PingAll()
    {
        foreach (var d in _devices.Values) Send(d, "PING", new { });
    }

    // Admin kick (time_limit, admin_kick): relayed to the device as FORCE_DISCONNECT.
    public void ForceDisconnect(long uniqueId, ForceDisconnectData data) => Send(_devices[uniqueId], "FORCE_DISCONNECT", data);

    // The gateway drops a device's connection.
    public void Drop(long uniqueId) => _devices[uniqueId].Tcp.Close();

    // The LoginId a device registered with ("" for an anonymous guest).
    public string? LoginIdOf(long uniqueId) => _devices[uniqueId].Info?.LoginId;

    async Task ServeAsync(Device d)
    {
        try
        {
            var reader = new StreamReader(d.Tcp.GetStream(), Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                using var doc = JsonDocument.Parse(line);
                var type = doc.RootElement.GetProperty("type").GetString()!;
                try
                {
                    await HandleAsync(d, type, doc.RootElement.GetProperty("data"));
                }
                catch (Exception ex)
                {
                    Error(d, "SERVER_ERROR", $"{type}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Gateway] Device {d.UniqueId}: {ex.Message}");
        }
        _devices.TryRemove(new KeyValuePair<long, Device>(d.UniqueId, d));
        d.Tcp.Dispose();
        Console.WriteLine($"[Gateway] Device {d.UniqueId} disconnected");
    }

    async Task HandleAsync(Device d, string type, JsonElement data)
    {
        switch (type)
        {
            case "DEVICE_REQ":
                d.Info = data.Deserialize<DeviceInfo>()!;
                d.UniqueId = _pcs.FirstOrDefault(p => p.DeviceId == d.Info.DeviceId)?.UniqueId ?? Interlocked.Increment(ref _nextId);
                _devices[d.UniqueId] = d;
                Console.WriteLine($"[Gateway] Registered {d.UniqueId} ({d.Info.DeviceId}, LoginId '{d.Info.LoginId}') from {d.Ip}");
                Send(d, "DEVICE_RES", new { d.UniqueId, PublicIp = d.Ip });
                break;

            case "PONG":
                Send(d, "TIME_RES", new { UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                break;

            case "SERVER_LIST_REQ":
                if (await TimeBalanceAsync(data.GetProperty("Token").GetString()) == null)
                    Error(d, "INVALID_TOKEN", "Session token is not valid");
                else
                    Send(d, "SERVER_LIST_RES", new { Servers = _pcs.Select(Listed) });
                break;

            case "CONNECT_CLIENT_INFO_REQ":
                var pcId = data.GetProperty("TargetUniqueId").GetInt64();
                var pc = _pcs.FirstOrDefault(p => p.UniqueId == pcId);
                if (pc == null || !_devices.TryGetValue(pcId, out var host))
                {
                    Error(d, "PC_OFFLINE", $"PC {pcId} is not connected");
                    break;
                }
                if (!data.TryGetProperty("Token", out var token))
                {
                    Send(d, "PC_INFO_RESP", new PeerInfo { SrcUniqueId = d.UniqueId, DestUniqueId = pcId, PublicIp = host.Ip, Port = pc.Port });
                    break;
                }
                var minutes = await TimeBalanceAsync(token.GetString());
                if (minutes == null)
                    Error(d, "INVALID_TOKEN", "Session token is not valid");
                else if (minutes <= 0)
                    Error(d, "NO_TIME_BALANCE", "남은 시간이 없습니다");
                else
                    Send(d, "CONNECT_CLIENT_INFO_RES", new ConnectInfo
                    {
                        TargetUniqueId = pcId, Ip = host.Ip, InsideIp = host.Info!.InsideIp, Port = pc.Port,
                        LoginNum = host.Info.LoginNum ?? 0, Name = pc.StoreName, Token = token.GetString(), AllowedMinutes = minutes.Value
                    });
                break;

            case "IDLE_PC_REQ":
                var idle = _pcs.FirstOrDefault(p => _devices.ContainsKey(p.UniqueId));
                if (idle == null)
                    Error(d, "NO_IDLE_PC", "No PC is free");
                else
                    Send(d, "IDLE_PC_RES", new { LoginId = data.GetProperty("LoginId").GetString(), idle.UniqueId });
                break;

            case "CONNECT_CMD":
                // To the target: connect to the sender, at the sender's address and local port
                var targetId = data.GetProperty("TargetUniqueId").GetInt64();
                if (_devices.TryGetValue(targetId, out var target))
                    Send(target, "CONNECT_CMD", new ConnectCommandData { TargetUniqueId = d.UniqueId, TargetIp = d.Ip, TargetPort = data.GetProperty("Port").GetInt32() });
                else
                    Error(d, "PC_OFFLINE", $"Device {targetId} is not connected");
                break;

            case "BROADCAST_UPDATE":
                var franchiseId = data.GetProperty("FranchiseId").GetString();
                var ids = franchiseId != null
                    ? _pcs.Where(p => p.FranchiseId == franchiseId).Select(p => p.UniqueId)
                    : [data.GetProperty("UniqueId").GetInt64()];
                foreach (var id in ids)
                    if (_devices.TryGetValue(id, out var device))
                        Send(device, "UPDATE", new { Data = data.GetProperty("Data").GetString() });
                break;

            case "PCS_BY_FRANCHISE_REQ":
                var franchise = data.GetProperty("FranchiseId").GetString();
                var pcs = new List<PcInfo>();
                foreach (var p in _pcs.Where(p => p.FranchiseId == franchise))
                    if (_devices.TryGetValue(p.UniqueId, out var online))
                        pcs.Add(new PcInfo { UniqueId = p.UniqueId, PublicIp = online.Ip, Port = p.Port, LoginNum = online.Info!.LoginNum ?? 0 });
                Send(d, "PCS_BY_FRANCHISE_RES", new { FranchiseId = franchise, Pcs = pcs });
                break;
        }
    }

    ServerInfo Listed(Pc p)
    {
        var online = _devices.GetValueOrDefault(p.UniqueId);
        return new ServerInfo
        {
            UniqueId = p.UniqueId, Name = p.Name, IpAddress = online?.Ip ?? "", Port = p.Port, PcNumber = p.PcNumber,
            Status = online == null ? "offline" : "online", StoreName = p.StoreName, Region = p.Region, GpuName = p.GpuName
        };
    }

    // The user's play time from the portal (null: not a valid session).
    async Task<int?> TimeBalanceAsync(string? token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "http://pc.portal.example/api/user/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("user").GetProperty("timeBalance").GetInt32();
    }

    void Error(Device d, string code, string message)
    {
        Console.WriteLine($"[Gateway] {d.UniqueId}: {code} {message}");
        Send(d, "ERROR", new { Code = code, Message = message });
    }

    static void Send(Device d, string type, object data)
    {
        try
        {
            lock (d.Writer) d.Writer.WriteLine(JsonSerializer.Serialize(new { type, data }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Gateway] Send {type} to {d.UniqueId} failed: {ex.Message}");
        }
    }
}
