/*
 * Wraps a gateway client for the guest side. It connects, registers this device and waits for the
 * server to assign a UniqueId, then forwards server lists, PC info, idle-PC assignments, connect
 * commands and forced disconnects to its own events. The connect methods store host, port and
 * email so that a one-shot ten-second timer can retry after a failed connect, a registration
 * timeout or a dropped link; whether the stored email is null decides between the anonymous and
 * the email path. Request methods pair a gateway call with temporary handlers that remove
 * themselves on the first matching reply. The device id sent at registration is a hash of machine
 * traits plus an optional suffix read from a local config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// Gateway 서버 통신 매니저 (Guest용 - 인터넷망)
    /// GatewayClient wrapper
    /// </summary>
    public sealed partial class GatewayManager : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and shared by every request; its events are wired in the
        /// constructor, and only OnDisconnected is unhooked in Dispose.
        /// </summary>
        private readonly GatewayClient _gateway;
        /// <summary>
        /// One-shot retry timer; at most one exists because StartReconnectTimer disposes the
        /// previous one before creating another.
        /// </summary>
        private Timer? _reconnectTimer;
        /// <summary>
        /// Host, port and email are stored at each connect so the retry timer can repeat the same
        /// kind of connection; an empty host makes the timer callback do nothing.
        /// </summary>
        private string? _gatewayHost;
        private int _gatewayPort;
        /// <summary>
        /// Set first in Dispose so that a disconnect raised during teardown, or a timer tick
        /// already queued, does not start another connection.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// A null value sends reconnects through ConnectAnonymousAsync; ConnectAndRegisterAsync
        /// called without an email also leaves it null.
        /// </summary>
        private string? _userEmail; // 로그인된 이메일 (LoginId로 사용)

        // 연결 상태
        public bool IsConnected => _gateway.IsConnected;
        /// <summary>
        /// Read straight from the client on each access, so these change whenever the client
        /// updates them.
        /// </summary>
        public long UniqueId => _gateway.UniqueId;
        public string? PublicIp => _gateway.PublicIp;
        public GatewayClient Gateway => _gateway;

        // 이벤트
        public event Action<List<ServerInfo>>? OnServerListReceived;
        /// <summary>
        /// Raised for every PC info reply, including replies to RequestPcInfoAsync, which listens
        /// here and filters by DestUniqueId.
        /// </summary>
        public event Action<PeerInfo>? OnPcRoomInfoReceived; // PC_INFO_RESP 수신 시
        /// <summary>
        /// Carries only the PC UniqueId; the constructor drops the login id that the client also
        /// reports.
        /// </summary>
        public event Action<long>? OnIdleClientAssigned; // 유휴 PC 할당됨
        public event Action<long>? OnConnectToPC; // CONNECT_CMD 수신 시
        public event Action<ForceDisconnectData>? OnForceDisconnect;
        public event Action<string>? OnError;

        /// <summary>
        /// Subscribes to the client events once; no connection is made until
        /// ConnectAndRegisterAsync or ConnectAnonymousAsync runs.
        /// </summary>
        public GatewayManager()
        {
            _gateway = new GatewayClient();

            // GatewayClient 이벤트 연결
            _gateway.OnUniqueIdReceived += (id) => OnUniqueIdReceived(id);
            _gateway.OnPublicIpReceived += (ip) => OnPublicIpReceived(ip);
            _gateway.OnGetClientInfo += (peer) => OnGetClientInfoReceived(peer);
            _gateway.OnIdleClientAssigned += (loginId, pcUniqueId) =>
            {
                OnIdleClientAssigned?.Invoke(pcUniqueId);
            };

            // Answering PING right here keeps the link alive without any subscriber of this class
            // having to act.
            _gateway.OnPingReceived += () => _gateway.SendPong(); // PING에 PONG 응답 (연결 유지)
            _gateway.OnTimeResponse += (gateUnixMs) => OnTimeResponseReceived(gateUnixMs);
            _gateway.OnServerListReceived += (servers) => OnServerListReceived?.Invoke(servers); // 서버 목록 수신

            // CONNECT_CMD: Gateway로부터 P2P 연결 명령 수신
            _gateway.OnConnectCommand += OnConnectCommandReceived;

            _gateway.OnForceDisconnect += (data) => OnForceDisconnect?.Invoke(data); // 강종 명령 수신
            // Errors are logged and then forwarded; RequestConnectWithAuth also attaches temporary
            // handlers to this same client event.
            _gateway.OnError += (error) => { Console.WriteLine($"[Gateway] Error: {error}"); OnError?.Invoke(error); };
            // Drives the automatic retry; Dispose removes this handler before disposing the
            // client.
            _gateway.OnDisconnected += OnDisconnected;
        }

        /// <summary>
        /// Gateway CONNECT_CMD 처리
        /// Gateway로부터 직접 연결 명령을 수신
        /// </summary>
        private void OnConnectCommandReceived(ConnectCommandData data)
        {
            // Only the target UniqueId is passed on; the IP and port in the command are logged but
            // not forwarded.
            Console.WriteLine($"[GatewayManager] Connect command received: Connect to PC {data.TargetUniqueId} ({data.TargetIp}:{data.TargetPort})");

            // 이벤트로 전달하여 PC 연결 요청
            OnConnectToPC?.Invoke(data.TargetUniqueId);
        }

        /// <summary>
        /// Gateway 서버 연결 및 Guest 디바이스 등록
        /// </summary>
        public async Task<bool> ConnectAndRegisterAsync(string gatewayHost, int gatewayPort, string? userEmail = null)
        {
            // Stored before the attempt so that a failure below can schedule a retry with the same
            // arguments.
            _gatewayHost = gatewayHost;
            _gatewayPort = gatewayPort;
            _userEmail = userEmail;

            Console.WriteLine($"[Gateway] Connecting to {gatewayHost}:{gatewayPort}...");
            // A failed connect returns false at once and leaves a retry scheduled ten seconds
            // later, which calls this method again with the stored values.
            if (!await _gateway.ConnectAsync(gatewayHost, gatewayPort))
            {
                Console.WriteLine("[Gateway] Connection failed");
                StartReconnectTimer();
                return false;
            }

            // A pending retry is cancelled once the connect succeeds, so it does not overlap this
            // registration.
            StopReconnectTimer();

            // UniqueId 수신 대기 (DEVICE_RES에서 받음)
            var tcs = new TaskCompletionSource<bool>();
            // The handler is declared before it is assigned so the lambda can unsubscribe itself;
            // TrySetResult keeps a second UniqueId from throwing if one arrives before the
            // removal.
            Action<long>? handler = null;
            handler = (uniqueId) =>
            {
                if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                tcs.TrySetResult(true);
            };
            // Subscribed before RegisterDevice so that a fast DEVICE_RES cannot arrive before
            // anyone is listening.
            _gateway.OnUniqueIdReceived += handler;

            // Guest 등록 (DEVICE_REQ)
            // loginId: 사용자 이메일 (없으면 "Guest" 기본값)
            var deviceInfo = new DeviceInfo
            {
                DeviceId = GetOrCreateDeviceId(),
                LoginId = !string.IsNullOrEmpty(_userEmail) ? _userEmail : "Guest",
                LoginNum = null,  // Guest는 항상 null
                InsideIp = GetLocalIPAddress(),
                Mac = GetMacAddress(),
                Version = GetVersion()
            };

            // LoginId is the stored email, or the literal "Guest" when the email is null or empty;
            // LoginNum stays null for guests.
            Console.WriteLine($"[Gateway] Registering with LoginId: {deviceInfo.LoginId}");
            _gateway.RegisterDevice(deviceInfo);

            // UniqueId 수신 대기 (최대 10초)
            var timeout = Task.Delay(10000);
            // Whichever task finishes first wins: a UniqueId within 10000 ms completes tcs;
            // otherwise the delay completes and the registration counts as failed.
            var completed = await Task.WhenAny(tcs.Task, timeout);

            // On timeout the handler has never run, so it is removed by hand and a retry is
            // scheduled.
            if (completed != tcs.Task)
            {
                Console.WriteLine("[Gateway] ❌ UniqueId reception timeout (10초)");
                if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                StartReconnectTimer();
                return false;
            }

            Console.WriteLine($"✅ [Gateway] Guest registered successfully");
            Console.WriteLine($"   - UniqueId: {UniqueId}");
            // The public IP arrives in a separate message, so it may still be null here and is
            // printed as waiting.
            Console.WriteLine($"   - PublicIP: {PublicIp ?? "waiting..."}");
            Console.WriteLine($"   - Gateway Host: {_gatewayHost}:{_gatewayPort}");

            // 서버 리스트는 자동으로 받지 않음!

            return true;
        }

        /// <summary>
        /// Gateway 서버 익명 연결 및 Guest 디바이스 등록 (웹 연동용)
        /// LoginId 없이 UniqueId만 획득
        /// </summary>
        public async Task<bool> ConnectAnonymousAsync(string gatewayHost, int gatewayPort)
        {
            // Clearing the email marks this connection as anonymous, so later retries call this
            // method and not ConnectAndRegisterAsync.
            _gatewayHost = gatewayHost;
            _gatewayPort = gatewayPort;
            _userEmail = null; // 익명 연결

            Console.WriteLine($"[Gateway] Connecting anonymously to {gatewayHost}:{gatewayPort}...");
            if (!await _gateway.ConnectAsync(gatewayHost, gatewayPort))
            {
                Console.WriteLine("[Gateway] Anonymous connection failed");
                StartReconnectTimer();
                return false;
            }

            StopReconnectTimer();

            // UniqueId 수신 대기 (DEVICE_RES에서 받음)
            var tcs = new TaskCompletionSource<bool>();
            Action<long>? handler = null;
            handler = (uniqueId) =>
            {
                if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                tcs.TrySetResult(true);
            };
            _gateway.OnUniqueIdReceived += handler;

            // 익명 Guest 등록 (DEVICE_REQ - LoginId 없음)
            var deviceInfo = new DeviceInfo
            {
                DeviceId = GetOrCreateDeviceId(),
                LoginId = "",  // 익명 연결
                LoginNum = null,  // Guest는 항상 null
                InsideIp = GetLocalIPAddress(),
                Mac = GetMacAddress(),
                Version = GetVersion()
            };

            Console.WriteLine($"[Gateway] Registering anonymously (no login)");
            // Registers with an empty LoginId; the other device fields are built the same way as
            // in ConnectAndRegisterAsync.
            _gateway.RegisterDevice(deviceInfo);

            // UniqueId 수신 대기 (최대 10초)
            var timeout = Task.Delay(10000);
            // Same 10000 ms race as in ConnectAndRegisterAsync: with no UniqueId in time, the
            // handler is removed, a retry is scheduled and the method returns false.
            var completed = await Task.WhenAny(tcs.Task, timeout);

            if (completed != tcs.Task)
            {
                Console.WriteLine("[Gateway] ❌ UniqueId reception timeout");
                if (handler != null) _gateway.OnUniqueIdReceived -= handler;
                StartReconnectTimer();
                return false;
            }

            Console.WriteLine($"✅ [Gateway] Anonymous Guest registered");
            Console.WriteLine($"   - UniqueId: {UniqueId}");
            Console.WriteLine($"   - PublicIP: {PublicIp ?? "waiting..."}");
            Console.WriteLine($"   - Purpose: Web integration (tryConnectLogin)");

            return true;
        }

        /// <summary>
        /// 서버 리스트 요청 (사용자 인증 후 호출)
        /// Web에서 userId와 token을 받아서 전달
        /// </summary>
        public void RequestServerList(string userId, string token)
        {
            Console.WriteLine($"[Gateway] Requesting server list for userId: {userId}");
            // No reply is awaited here; the result arrives later through OnServerListReceived.
            _gateway.RequestServerList(userId, token);
        }

        /// <summary>
        /// 직접 연결 요청 (토큰 포함) - CONNECT_CLIENT_INFO_REQ
        /// 특정 UniqueId로 즉시 연결 요청
        /// </summary>
        public void RequestConnectWithAuth(long targetUniqueId, string sessionToken, Action<ConnectInfo> onConnectInfo, Action<string>? onError = null)
        {
            Console.WriteLine($"[Gateway] Requesting connect with auth: {targetUniqueId}");

            // 일회성 이벤트 핸들러
            Action<ConnectInfo>? handler = null;
            Action<string>? errorHandler = null;
            // Whichever of the reply handler or the error handler runs first removes both, so each
            // call answers at most once; any OnError the client raises while the request is
            // waiting counts as this request's error.
            handler = (ConnectInfo info) =>
            {
                if (handler != null) _gateway.OnConnectInfo -= handler;
                if (errorHandler != null) _gateway.OnError -= errorHandler;
                onConnectInfo?.Invoke(info);
            };

            // Without onError only the reply handler is attached, and it stays subscribed until a
            // ConnectInfo arrives.
            if (onError != null)
            {
                errorHandler = (string error) =>
                {
                    if (errorHandler != null) _gateway.OnError -= errorHandler;
                    if (handler != null) _gateway.OnConnectInfo -= handler;
                    onError?.Invoke(error);
                };
                _gateway.OnError += errorHandler;
            }

            // Handlers are attached before the request is sent so that an immediate reply is not
            // missed.
            _gateway.OnConnectInfo += handler;
            _gateway.RequestConnectWithAuth(targetUniqueId, sessionToken);
        }

        /// <summary>
        /// 유휴 PC 요청 (IDLE_PC_REQ)
        /// </summary>
        public void RequestIdlePC(string loginId)
        {
            Console.WriteLine($"[Gateway] Requesting idle PC for loginId: {loginId}");
            // The assignment arrives later through OnIdleClientAssigned, carrying only the PC id.
            _gateway.RequestIdleClient(loginId);
        }

        /// <summary>
        /// PC에 연결 요청 (CONNECT_CMD)
        /// </summary>
        public void ConnectToPc(long pcUniqueId, int localPort)
        {
            Console.WriteLine($"[Gateway] Trying to connect to PC {pcUniqueId}");
            // The source id is whatever UniqueId the client holds at the time of the call.
            _gateway.TryConnect(UniqueId, pcUniqueId, localPort);
        }

        /// <summary>
        /// PC 정보 요청 (CONNECT_CLIENT_INFO_REQ)
        /// </summary>
        public async Task<PeerInfo?> RequestPcInfoAsync(long pcUniqueId)
        {
            // The result is the matching PeerInfo, or null if no reply for this PC arrives within
            // 5000 ms.
            var tcs = new TaskCompletionSource<PeerInfo?>();

            Action<PeerInfo>? handler = null;
            // Replies for other PCs pass through without completing the task or unsubscribing, so
            // concurrent requests for different PCs each wait for their own reply.
            handler = (peer) =>
            {
                // 요청한 PC가 맞는지 확인
                if (peer.DestUniqueId == pcUniqueId)
                {
                    if (handler != null)
                        OnPcRoomInfoReceived -= handler;
                    tcs.TrySetResult(peer);
                }
            };

            // Listens on this class's own event, which OnGetClientInfoReceived raises for every
            // client-info reply from the gateway.
            OnPcRoomInfoReceived += handler;
            _gateway.GetClientInfo(pcUniqueId);

            var timeout = Task.Delay(5000);
            var completed = await Task.WhenAny(tcs.Task, timeout);

            if (completed != tcs.Task)
            {
                if (handler != null)
                    OnPcRoomInfoReceived -= handler;
                Console.WriteLine($"[Gateway] RequestPcInfoAsync timeout for {pcUniqueId}");
                return null;
            }

            // tcs has already completed here, so this await returns the PeerInfo without waiting.
            return await tcs.Task;
        }

        // ==================== Event Handlers ====================

        private void OnUniqueIdReceived(long uniqueId)
        {
            Console.WriteLine($"✅ [Gateway] UniqueId assigned: {uniqueId}");
        }

        private void OnPublicIpReceived(string publicIp)
        {
            Console.WriteLine($"✅ [Gateway] PublicIP detected: {publicIp}");
        }

        private void OnGetClientInfoReceived(PeerInfo peer)
        {
            Console.WriteLine($"✅ [Gateway] PC Info received:");
            Console.WriteLine($"   - PC UniqueId: {peer.DestUniqueId}");
            Console.WriteLine($"   - PC Public IP: {peer.PublicIp}");
            Console.WriteLine($"   - PC Port: {peer.Port}");

            // PeerInfo 이벤트 발생 (PC 연결 시작)
            OnPcRoomInfoReceived?.Invoke(peer);
        }

        /// <summary>
        /// Time responses are received, but nothing is done with them.
        /// </summary>
        private void OnTimeResponseReceived(long gateUnixMs)
        {
        }

        /// <summary>
        /// 로컬 IP 주소 획득 (간단한 구현)
        /// </summary>
        private string? GetLocalIPAddress()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    // Returns the first IPv4 address in the host entry; IPv6 addresses are
                    // skipped.
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Gateway] Failed to get local IP: {ex.Message}");
            }
            // Used when no IPv4 address is found or the lookup throws, so the method never returns
            // null despite its nullable return type.
            return "127.0.0.1";
        }

        /// <summary>
        /// MAC 주소 획득 (간단한 구현)
        /// </summary>
        private string? GetMacAddress()
        {
            try
            {
                var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in nics)
                {
                    // Picks the first interface that is up and not loopback, in the order the
                    // system lists them; the address comes back as hex digits without separators.
                    if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Gateway] Failed to get MAC: {ex.Message}");
            }
            // Fixed fallback used when no interface qualifies or enumeration throws.
            return "000000000000";
        }

        /// <summary>
        /// 버전 정보 획득
        /// </summary>
        private string GetVersion()
        {
            try
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        // ==================== Connection Management ====================

        /// <summary>
        /// 연결 끊김 처리
        /// </summary>
        private void OnDisconnected()
        {
            Console.WriteLine($"⚠️ [Gateway] Disconnected from server");
            // After Dispose the flag is set, so a disconnect caused by teardown does not schedule
            // a retry.
            if (!_isDisposed)
            {
                Console.WriteLine($"[Gateway] Will retry connection in 10 seconds...");
                StartReconnectTimer();
            }
        }

        /// <summary>
        /// 재연결 타이머 시작 (10초 후)
        /// </summary>
        private void StartReconnectTimer()
        {
            // Disposing any earlier timer first keeps only one retry pending.
            StopReconnectTimer();
            // Fires once after ten seconds because the infinite period disables repeats; a failed
            // attempt inside the connect methods schedules the next one, giving a retry every ten
            // seconds until one succeeds.
            _reconnectTimer = new Timer(async _ =>
            {
                if (_isDisposed || string.IsNullOrEmpty(_gatewayHost))
                    return;

                Console.WriteLine($"[Gateway] Attempting to reconnect...");
                // Branches on the stored email: null takes the anonymous path, and any other value
                // registers again with that email.
                await (_userEmail == null ? ConnectAnonymousAsync(_gatewayHost, _gatewayPort) : ConnectAndRegisterAsync(_gatewayHost, _gatewayPort, _userEmail));
            }, null, TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// 재연결 타이머 중지
        /// </summary>
        private void StopReconnectTimer()
        {
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }

        public void Dispose()
        {
            // The flag is set before the timer and client are torn down, so neither a queued tick
            // nor the client's own disconnect event starts a new connection.
            _isDisposed = true;
            StopReconnectTimer();

            if (_gateway != null)
            {
                // Unhooking here keeps the client's dispose from reaching OnDisconnected; the
                // other subscriptions stay in place.
                _gateway.OnDisconnected -= OnDisconnected;
            }

            _gateway?.Dispose();
            Console.WriteLine($"[Gateway] Manager disposed");
        }

        // ==================== Device ID Management ====================

        private static string GetOrCreateDeviceId()
        {
            try
            {
                // Looks for CommonApplicationData\Guest3\config.json; the directory is created if
                // missing, but the file is only read here, never written.
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Guest3");
                Directory.CreateDirectory(appDataPath);
                string configPath = Path.Combine(appDataPath, "config.json");

                // PC의 고정 식별자로 BaseDeviceId 생성
                string baseDeviceId = GenerateBaseDeviceId();

                // 저장된 Suffix 읽기
                string suffix = "";
                // A missing file, unreadable JSON or an absent "suffix" key each leave the suffix
                // empty, so the id is the base alone.
                if (File.Exists(configPath))
                {
                    try
                    {
                        var configData = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(configPath));
                        if (configData?.TryGetValue("suffix", out string? savedSuffix) == true)
                        {
                            suffix = savedSuffix ?? "";
                        }
                    }
                    catch { }
                }

                // 최종 DeviceId = Base + Suffix
                string finalDeviceId = baseDeviceId + suffix;
                Console.WriteLine($"[DeviceId] Base: {baseDeviceId}");
                if (!string.IsNullOrEmpty(suffix))
                    Console.WriteLine($"[DeviceId] Suffix: {suffix}");
                Console.WriteLine($"[DeviceId] Final: {finalDeviceId}");

                return finalDeviceId;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceId] Error: {ex.Message}");
                // Any failure outside the suffix read, such as creating the directory, falls back
                // to a name-based id with no hash and no suffix.
                return $"guest3_{Environment.MachineName}";
            }
        }

        /// <summary>
        /// Hashes "GUEST:machine:mac:uuid" with SHA-1 and returns the Base64 form with '+', '/' and
        /// '=' removed; the 20-byte hash encodes to 28 characters ending in one '=', so the id has
        /// at most 27 characters, and fewer when '+' or '/' occur.
        /// </summary>
        private static string GenerateBaseDeviceId()
        {
            try
            {
                string machineName = Environment.MachineName;
                string macAddress = GetMacAddressForDeviceId();
                string systemUUID = GetSystemUUID();

                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    string combined = $"GUEST:{machineName}:{macAddress}:{systemUUID}";
                    byte[] hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    return Convert.ToBase64String(hashBytes)
                        .Replace("+", "")
                        .Replace("/", "")
                        .Replace("=", "");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceId] Hash error: {ex.Message}");
                return $"guest3_{Environment.MachineName}";
            }
        }

        /// <summary>
        /// Same interface choice as GetMacAddress but without logging, so a failure quietly yields
        /// the fixed fallback, which still feeds the hash.
        /// </summary>
        private static string GetMacAddressForDeviceId()
        {
            try
            {
                var nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in nics)
                {
                    if (nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch { }
            return "000000000000";
        }

        // ==================== Update Distribution ====================

        /// <summary>
        /// 특정 프랜차이즈에 업데이트 전송
        /// </summary>
        /// <param name="franchiseId">프랜차이즈 ID</param>
        /// <param name="base64Data">Base64 인코딩된 업데이트 데이터</param>
        public void SendUpdateToFranchise(string franchiseId, string base64Data)
        {
            Console.WriteLine($"[Gateway] Sending update to FranchiseId: {franchiseId}");
            // Passes a null PC id, so the update is addressed by franchise only.
            _gateway.SendBroadcastUpdate(franchiseId, null, base64Data);
        }

        /// <summary>
        /// 특정 PC에 업데이트 전송
        /// </summary>
        /// <param name="uniqueId">Host PC UniqueId</param>
        /// <param name="base64Data">Base64 인코딩된 업데이트 데이터</param>
        public void SendUpdateToPC(long uniqueId, string base64Data)
        {
            Console.WriteLine($"[Gateway] Sending update to UniqueId: {uniqueId}");
            // Passes a null franchise id, so the update is addressed by PC UniqueId only.
            _gateway.SendBroadcastUpdate(null, uniqueId, base64Data);
        }
    }
}
