/*
 * Exposes the guest app's local HTTP API as methods that each return a JSON string: health,
 * connect, disconnect, status, server list and PC list, plus two posting calls that deduct session
 * time and close a session on a remote web API. Every handler reads the current scene from the
 * app's SceneManager to decide what it can do, and work that touches scenes or UI is queued
 * through ExecuteOnMainThread rather than run on the calling thread. Connect and PC-list requests
 * go to the gateway through callbacks or events, and a TaskCompletionSource turns the reply into
 * something awaitable with a five-second limit. The _connecting flag is shared between concurrent
 * connect requests so that only one can be in progress at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Shared.Gateway;
using Guest3;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// HTTP API 요청 처리 핸들러
    /// </summary>
    public class HttpApiHandler
    {
        /// <summary>
        /// Owning app; gives access to the SceneManager and to the main-thread queue used for scene
        /// switches, message boxes and disconnects.
        /// </summary>
        private readonly ImGuiApp _app;
        /// <summary>
        /// Captured once in the constructor, so the uptime reported by health counts from when this
        /// handler was created.
        /// </summary>
        private readonly DateTime _startTime;
        private int _connecting; // 1 while a connect runs, until its scene switch has run on the main thread

        /// <summary>
        /// The handler keeps no scene state of its own and reads the current scene from the app on
        /// every call.
        /// </summary>
        public HttpApiHandler(ImGuiApp app)
        {
            _app = app;
            _startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// GET /api/health - 서버 상태 확인
        /// </summary>
        public Task<string> HandleHealthAsync()
        {
            // Uptime is whole seconds since construction, truncated by the int cast, so 59.9 s
            // reports 59; the timestamp is UTC, not local time, and version is a fixed string.
            var response = new
            {
                status = "ok",
                version = "1.0.0",
                uptime = (int)(DateTime.UtcNow - _startTime).TotalSeconds,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // Nothing here awaits, so the result is wrapped in an already completed task to fit
            // the async handler signature.
            return Task.FromResult(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// POST /api/connect - 특정 고유번호 서버에 접속
        /// </summary>
        public async Task<string> HandleConnectAsync(string requestBody)
        {
            // True only after this call has claimed _connecting; the finally block reads it so
            // that only the claiming call queues the reset, and early rejections leave the flag as
            // they found it.
            var connecting = false;
            try
            {
                Console.WriteLine("[HttpApi] Connect request received");

                // Validation order gives each failure its own error code: empty body, then missing
                // uniqueId, then non-numeric uniqueId.
                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "INVALID_REQUEST",
                        message = "Request body is empty"
                    });
                }

                // A body that parses to something other than a JSON object throws and ends up in
                // the outer catch as INTERNAL_ERROR; uniqueId and token are read as text so that
                // both JSON numbers and strings are accepted.
                var jsonObject = JsonConvert.DeserializeObject<JObject>(requestBody);
                string? uniqueIdStr = jsonObject?["uniqueId"]?.ToString();
                string? token = jsonObject?["token"]?.ToString(); // User session token

                // The token is optional; only uniqueId is required.
                if (string.IsNullOrEmpty(uniqueIdStr))
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "INVALID_REQUEST",
                        message = "uniqueId is required"
                    });
                }

                // Accepts any value that fits a long, including zero and negative numbers; range
                // checks are left to the lobby or gateway lookup.
                if (!long.TryParse(uniqueIdStr, out long uniqueId))
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "INVALID_UNIQUE_ID",
                        message = "Invalid uniqueId format"
                    });
                }

                Console.WriteLine($"[HttpApi] Connecting to UniqueId: {uniqueId}");

                // Check if already connected (or another connect is under way)
                var currentScene = _app.SceneManager?.CurrentScene;
                // The scene test comes first and short-circuits, so when a ScreenScene is already
                // showing the flag is not touched; otherwise Exchange both claims the flag and
                // reports whether another connect already held it, which makes the check and the
                // claim one atomic step.
                if (currentScene is ScreenScene || Interlocked.Exchange(ref _connecting, 1) == 1)
                {
                    Console.WriteLine("[HttpApi] Already connected to another server");
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "ALREADY_CONNECTED",
                        message = "이미 다른 서버에 연결되어 있습니다"
                    });
                }
                // From here every exit, including the lobby path and all error returns, passes
                // through the finally block, which queues a reset of _connecting to 0 on the main
                // thread instead of clearing it directly; a connect that arrives after this
                // response but before the queued scene switch has run is still refused, and after
                // the switch the ScreenScene test refuses it instead.
                connecting = true;

                // Case 1: LobbyScene exists - Use existing server list
                if (currentScene is LobbyScene lobbyScene)
                {
                    Console.WriteLine("[HttpApi] Requesting LobbyScene to connect...");
                    
                    // In the lobby the scene's own server list is used and the gateway path below
                    // is skipped entirely; a false result is reported as SERVER_NOT_FOUND.
                    var success = await lobbyScene.ConnectToServerByUniqueIdAsync(uniqueId);
                    
                    if (success)
                    {
                        // The server is looked up a second time only to fill storeName and
                        // pcNumber in the response; if it cannot be found, the defaults "Unknown"
                        // and 0 are sent.
                        var serverInfo = lobbyScene.GetServerByUniqueId(uniqueId);
                        Console.WriteLine("[HttpApi] ✅ Connection initiated successfully");
                        
                        return JsonConvert.SerializeObject(new
                        {
                            success = true,
                            message = "Connection started",
                            uniqueId = uniqueIdStr,
                            storeName = serverInfo?.StoreName ?? "Unknown",
                            pcNumber = serverInfo?.PcNumber ?? 0
                        });
                    }
                    else
                    {
                        Console.WriteLine("[HttpApi] ❌ Server not found");
                        return JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = "SERVER_NOT_FOUND",
                            message = "서버를 찾을 수 없습니다"
                        });
                    }
                }

                // Case 2: Not in LobbyScene - Use Gateway to get PC info
                Console.WriteLine($"[HttpApi] Not in LobbyScene ({currentScene?.Name ?? "null"}), trying Gateway connection...");
                
                // Any other scene, including no scene at all, takes the gateway path, which needs
                // a connected gateway manager before it can ask for PC details.
                var gatewayManager = Program.GetGatewayManager();
                if (gatewayManager == null || !gatewayManager.IsConnected)
                {
                    Console.WriteLine("[HttpApi] Gateway not connected, attempting reconnection...");
                    
                    // Try to reconnect to Gateway anonymously
                    try
                    {
                        // After one anonymous reconnect attempt the manager is fetched again,
                        // since the reconnect can replace the instance; a still-missing or
                        // disconnected manager gives GATEWAY_NOT_CONNECTED, and a thrown error
                        // gives GATEWAY_ERROR with its message.
                        await Program.InitializeGatewayAnonymous(null);
                        
                        // Check again after reconnection attempt
                        gatewayManager = Program.GetGatewayManager();
                        if (gatewayManager == null || !gatewayManager.IsConnected)
                        {
                            Console.WriteLine("[HttpApi] Gateway reconnection failed");
                            return JsonConvert.SerializeObject(new
                            {
                                success = false,
                                error = "GATEWAY_NOT_CONNECTED",
                                message = "Gateway 연결에 실패했습니다. 잠시 후 다시 시도해주세요."
                            });
                        }
                        
                        Console.WriteLine("[HttpApi] ✅ Gateway reconnected successfully");
                    }
                    catch (Exception reconnectEx)
                    {
                        Console.WriteLine($"[HttpApi] Gateway reconnection error: {reconnectEx.Message}");
                        return JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = "GATEWAY_ERROR",
                            message = $"Gateway 연결 오류: {reconnectEx.Message}"
                        });
                    }
                }

                Console.WriteLine($"[HttpApi] Requesting Gateway for PC info: {uniqueId}");
                Console.WriteLine($"[HttpApi] Session token: {(string.IsNullOrEmpty(token) ? "None" : "Provided")}");
                
                // Request PC info from Gateway (with session token if provided)
                var tcs = new TaskCompletionSource<ConnectInfo>();
                
                // A missing token is sent as an empty string; TrySetResult and TrySetException are
                // used so that a reply arriving after the timeout, or a second callback, does not
                // throw.
                gatewayManager.RequestConnectWithAuth(uniqueId, token ?? "",
                    (info) => tcs.TrySetResult(info),
                    (error) => tcs.TrySetException(new Exception(error))
                );
                
                // Wait for response (with timeout)
                var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(5000));
                
                // WhenAny returns whichever finishes first; if the five-second delay wins, the
                // request is abandoned and any later gateway reply completes a task nobody awaits.
                if (completedTask != tcs.Task)
                {
                    Console.WriteLine("[HttpApi] Gateway timeout");
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "TIMEOUT",
                        message = "Gateway 응답 시간 초과"
                    });
                }
                
                // The task can only end faulted or with a result, because these callbacks are the
                // only code that completes it; GetBaseException unwraps the AggregateException to
                // reach the gateway's error text.
                if (tcs.Task.IsFaulted)
                {
                    var errorMsg = tcs.Task.Exception?.GetBaseException().Message ?? "Unknown error";
                    Console.WriteLine($"[HttpApi] Gateway error: {errorMsg}");
                    
                    // Check for NO_TIME_BALANCE error
                    if (errorMsg.Contains("NO_TIME_BALANCE") || errorMsg.Contains("남은 시간이 없습니다"))
                    {
                        // A balance failure is recognised by substring, matching either the error
                        // code or the Korean text, so either wording from the gateway leads here.
                        Console.WriteLine("[HttpApi] ⚠️ No time balance, redirecting to charge page");
                        
                        // Redirect to charge page
                        _app.ExecuteOnMainThread(() =>
                        {
                            // The message box is modal on the main thread, so the charge page
                            // opens only after the user dismisses it; the HTTP response is
                            // returned without waiting for either.
                            System.Windows.Forms.MessageBox.Show(
                                "남은 시간이 없습니다.\n충전 후 이용해주세요.",
                                "시간 부족",
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Warning
                            );
                            
                            try
                            {
                                // UseShellExecute lets the operating system open the address in
                                // the default browser; if that fails it is only logged and the
                                // user gets no further notice.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = "http://pc.portal.example/charge.php",
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[HttpApi] Failed to open charge page: {ex.Message}");
                            }
                        });
                        
                        // The error is still returned to the caller while the queued dialog runs
                        // independently of it.
                        return JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = "NO_TIME_BALANCE",
                            message = "남은 시간이 없습니다. 충전 후 이용해주세요."
                        });
                    }
                    
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "GATEWAY_ERROR",
                        message = errorMsg
                    });
                }
                
                // Safe to read directly here, since the task is known to have completed and not
                // faulted.
                var connectInfo = tcs.Task.Result;
                
                // 🔍 DEBUG: AllowedMinutes 확인
                Console.WriteLine($"[HttpApi] 🔍 ConnectInfo.AllowedMinutes = {connectInfo.AllowedMinutes}");
                
                // Try PublicIp first, fallback to InsideIp if PublicIp is private
                string selectedIp = connectInfo.Ip;
                
                // Only use InsideIp fallback if PublicIp is a 192.168.0.x address (which is useless)
                if (!string.IsNullOrEmpty(connectInfo.Ip) && connectInfo.Ip.StartsWith("192.168.0."))
                {
                    // Only PublicIp values starting with 192.168.0. trigger the InsideIp fallback;
                    // other private ranges such as 10.x, and an empty PublicIp, go to the final
                    // else branch and keep PublicIp unchanged.
                    Console.WriteLine($"[HttpApi] PublicIp is private (192.168.0.x): {connectInfo.Ip}, checking InsideIp");
                    
                    // An empty InsideIp keeps the 192.168.0.x PublicIp as the target.
                    if (!string.IsNullOrEmpty(connectInfo.InsideIp))
                    {
                        // InsideIp may contain multiple comma-separated IPs
                        // Priority: 192.168.0.x first, then any other IP
                        if (connectInfo.InsideIp.Contains(','))
                        {
                            var insideIPs = connectInfo.InsideIp.Split(',');
                            Console.WriteLine($"[HttpApi] Multiple InsideIPs found: {connectInfo.InsideIp}");
                            
                            // Records whether the loop matched, because selectedIp still holds
                            // PublicIp when nothing matches.
                            bool found192 = false;
                            // First, try to find 192.168.0.x IP
                            foreach (var ip in insideIPs)
                            {
                                // Trimming lets entries with spaces after the commas still match
                                // the prefix test.
                                var trimmedIp = ip.Trim();
                                if (trimmedIp.StartsWith("192.168.0."))
                                {
                                    selectedIp = trimmedIp;
                                    Console.WriteLine($"[HttpApi] Found 192.168.0.x in InsideIp: {selectedIp}:{connectInfo.Port}");
                                    found192 = true;
                                    break;
                                }
                            }
                            
                            // If no 192.168.0.x found, use first IP
                            if (!found192)
                            {
                                selectedIp = insideIPs[0].Trim();
                                Console.WriteLine($"[HttpApi] No 192.168.0.x in InsideIp, using first: {selectedIp}:{connectInfo.Port}");
                            }
                        }
                        else
                        {
                            // A single InsideIp is used exactly as given, without trimming.
                            selectedIp = connectInfo.InsideIp;
                            Console.WriteLine($"[HttpApi] Using single InsideIp: {selectedIp}:{connectInfo.Port}");
                        }
                    }
                    else
                    {
                        // The target stays the 192.168.0.x PublicIp.
                        Console.WriteLine($"[HttpApi] No InsideIp available, using PublicIp: {selectedIp}:{connectInfo.Port}");
                    }
                }
                else
                {
                    // Reached for any PublicIp not starting with 192.168.0., including an empty
                    // one, which is passed on unchanged.
                    Console.WriteLine($"[HttpApi] PublicIp is public, using it: {selectedIp}:{connectInfo.Port}");
                }
                
                // Logs the raw gateway values next to the choice made above, since the scene
                // receives only selectedIp.
                Console.WriteLine($"[HttpApi] Got PC info from Gateway - PublicIp={connectInfo.Ip}, InsideIp={connectInfo.InsideIp}, Port={connectInfo.Port}");
                
                // Switch to ScreenScene with the connection info
                _app.ExecuteOnMainThread(() =>
                {
                    // The closure captures selectedIp, connectInfo, token and gatewayManager, and
                    // runs later on the main thread, so the switch can happen after the HTTP
                    // response below has been sent.
                    Console.WriteLine($"[HttpApi] Switching to ScreenScene with IP: {selectedIp}:{connectInfo.Port}, PC #{connectInfo.LoginNum}");
                    Console.WriteLine($"[HttpApi] Session token: {(string.IsNullOrEmpty(token) ? "None" : "Provided")}");
                    // The new scene gets the session token and AllowedMinutes from the gateway so
                    // it can carry the session and its time limit; if SceneManager is null at that
                    // point, nothing switches.
                    _app.SceneManager?.SwitchTo(new ScreenScene(
                        _app.SceneManager, 
                        selectedIp,  // Use InsideIp with 192.168.0.x fallback
                        connectInfo.Port,
                        _app, 
                        gatewayManager, 
                        connectInfo.TargetUniqueId, 
                        connectInfo.Name ?? "Unknown",
                        connectInfo.LoginNum,
                        token, // Pass session token
                        connectInfo.AllowedMinutes
                    ));
                });
                
                // Success means the switch was queued, not that the remote PC accepted the
                // connection; the response reports the chosen IP alongside both raw addresses.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    message = "연결 시작됨",
                    uniqueId = connectInfo.TargetUniqueId.ToString(),
                    storeName = connectInfo.Name ?? "Unknown",
                    ip = selectedIp,            // 최종 선택된 IP
                    publicIp = connectInfo.Ip,  // 원본 PublicIp
                    insideIp = connectInfo.InsideIp, // 원본 InsideIp
                    port = connectInfo.Port
                });
            }
            catch (Exception ex)
            {
                // Any unexpected exception, for example a malformed JSON body, becomes
                // INTERNAL_ERROR with the exception text as the message.
                Console.WriteLine($"[HttpApi] Connect error: {ex.Message}");
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "INTERNAL_ERROR",
                    message = ex.Message
                });
            }
            finally
            {
                // Runs on the main thread after a scene switch queued above, so a connect in between is refused
                if (connecting)
                    _app.ExecuteOnMainThread(() => Interlocked.Exchange(ref _connecting, 0));
            }
        }

        /// <summary>
        /// POST /api/disconnect - 연결 해제 및 로비로 돌아가기
        /// </summary>
        public Task<string> HandleDisconnectAsync()
        {
            // Disconnect is asynchronous only in signature and does all of its work on the calling
            // thread before returning.
            try
            {
                // Only a ScreenScene can be disconnected; any other scene, or none, gives
                // NOT_CONNECTED.
                var currentScene = _app.SceneManager?.CurrentScene;
                
                // Check if in ScreenScene
                if (currentScene is ScreenScene screenScene)
                {
                    Console.WriteLine("[HttpApi] Disconnecting from server...");
                    
                    // Disconnect from server
                    _app.ExecuteOnMainThread(() =>
                    {
                        // Disconnect runs later on the main thread, so the success returned right
                        // after means the request was queued, not that the session has already
                        // ended.
                        screenScene.Disconnect();
                    });
                    
                    return Task.FromResult(JsonConvert.SerializeObject(new
                    {
                        success = true,
                        message = "Disconnected"
                    }));
                }
                else
                {
                    return Task.FromResult(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "NOT_CONNECTED",
                        message = "연결되어 있지 않습니다"
                    }));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HttpApi] Disconnect error: {ex.Message}");
                return Task.FromResult(JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "INTERNAL_ERROR",
                    message = ex.Message
                }));
            }
        }

        /// <summary>
        /// GET /api/status - 현재 연결 상태 조회
        /// </summary>
        public Task<string> HandleStatusAsync()
        {
            try
            {
                // A scene that is mid-disconnect or has no positive ConnectedUniqueId is reported
                // as not connected, even though the ScreenScene is still current.
                var currentScene = _app.SceneManager?.CurrentScene;
                
                // Check if in ScreenScene and actually connected with valid data
                if (currentScene is ScreenScene screenScene && screenScene.ConnectedUniqueId > 0 && !screenScene.IsDisconnecting)
                {
                    // The session block is only filled in when the scene holds a non-empty token
                    // and is sent as null otherwise.
                    object? session = null;
                    if (!string.IsNullOrEmpty(screenScene.SessionToken))
                    {
                        // Times use the "o" round-trip format so clients can parse them with the
                        // offset preserved.
                        session = new
                        {
                            loginTime = screenScene.ConnectedTime.ToString("o"),
                            remainingMinutes = screenScene.RemainingMinutes,
                            userToken = screenScene.SessionToken
                        };
                    }

                    // ready is always true and success is true whether or not a connection exists;
                    // clients must read connected to tell the two cases apart.
                    return Task.FromResult(JsonConvert.SerializeObject(new
                    {
                        success = true,
                        ready = true,
                        connected = true,
                        server = new
                        {
                            storeName = screenScene.ServerName ?? "Unknown",
                            uniqueId = screenScene.ConnectedUniqueId.ToString(),
                            ip = screenScene.ServerIp ?? "Unknown",
                            port = screenScene.ServerPort,
                            connectedAt = screenScene.ConnectedTime.ToString("o")
                        },
                        session = session
                    }));
                }
                else
                {
                    // Explicit null casts keep the server and session keys in the JSON, with null
                    // values, so both branches give the same shape.
                    return Task.FromResult(JsonConvert.SerializeObject(new
                    {
                        success = true,
                        ready = true,
                        connected = false,
                        server = (object?)null,
                        session = (object?)null
                    }));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HttpApi] Status error: {ex.Message}");
                return Task.FromResult(JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "INTERNAL_ERROR",
                    message = ex.Message
                }));
            }
        }

        /// <summary>
        /// GET /api/servers - 서버 목록 조회
        /// </summary>
        public Task<string> HandleServersAsync()
        {
             try 
             {
                // The list is only available while the lobby is showing; any other scene returns
                // an empty servers array rather than an error.
                var currentScene = _app.SceneManager?.CurrentScene;
                if (currentScene is LobbyScene lobbyScene)
                {
                    // A null list from the scene is treated as empty.
                    var servers = lobbyScene.GetServers() ?? new System.Collections.Generic.List<ServerInfo>();
                    
                    // online is always sent as true, so clients cannot tell reachable servers from
                    // unreachable ones by this field; missing names and regions get defaults.
                    var serverList = servers.Select(s => new { 
                        uniqueId = s.UniqueId.ToString(),
                        storeName = s.StoreName ?? "Unknown", 
                        pcNumber = s.PcNumber,
                        region = s.Region ?? "",
                        gpuName = s.GpuName ?? "Unknown GPU",
                        online = true,
                        pingMs = s.PingMs
                    }).ToList();

                    return Task.FromResult(JsonConvert.SerializeObject(new { servers = serverList }));
                }
                
                return Task.FromResult(JsonConvert.SerializeObject(new { servers = new object[0] }));
             }
             catch(Exception ex)
             {
                 Console.WriteLine($"[HttpApi] Servers error: {ex.Message}");
                 // This error shape has no success field, unlike the other handlers, so clients
                 // should check for error.
                 return Task.FromResult(JsonConvert.SerializeObject(new { error = "INTERNAL_ERROR", message = ex.Message }));
             }
        }

        /// <summary>
        /// POST /api/pc/list - 프랜차이즈 PC 목록 조회 (Gateway에 요청)
        /// </summary>
        public async Task<string> HandleGetPcListAsync(string jsonData)
        {
            try
            {
                // Unlike connect, this path makes no attempt to reconnect the gateway.
                Console.WriteLine($"[HttpApi] GetPcList request received");
                
                // Parse request: { "franchiseId": 123 }
                var request = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(jsonData);
                
                // A body that parses to null or lacks franchiseId is rejected before contacting
                // the gateway.
                if (request == null || !request.ContainsKey("franchiseId"))
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "INVALID_REQUEST",
                        message = "Missing franchiseId"
                    });
                }
                
                // Numbers and strings both become the same text, so 123 and "123" send the same
                // request; a JSON null value makes ToString throw, which is caught below as
                // INTERNAL_ERROR.
                string franchiseId = request["franchiseId"].ToString() ?? "";
                Console.WriteLine($"[HttpApi] Requesting PC list for franchiseId: {franchiseId}");
                
                // Gateway에 PC 목록 요청
                var gatewayManager = Program.GetGatewayManager();
                // Without a connected gateway no request is sent and GATEWAY_NOT_CONNECTED is
                // returned.
                if (gatewayManager == null || !gatewayManager.IsConnected)
                {
                    Console.WriteLine("[HttpApi] Gateway not connected");
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "GATEWAY_NOT_CONNECTED",
                        message = "Gateway 연결이 필요합니다"
                    });
                }
                
                // Gateway 응답 대기
                var tcs = new System.Threading.Tasks.TaskCompletionSource<System.Collections.Generic.List<ZalmeTro.Shared.Gateway.PcInfo>>();
                
                // Declared null first so the lambda can refer to its own delegate and unsubscribe
                // itself.
                Action<string, System.Collections.Generic.List<ZalmeTro.Shared.Gateway.PcInfo>>? handler = null;
                // The event is shared by every request for every franchise, so each handler keeps
                // only the reply matching its own franchiseId and ignores the rest.
                handler = (receivedFranchiseId, pcList) => {
                    if (receivedFranchiseId == franchiseId)
                    {
                        // Event handler 먼저 제거
                        if (handler != null)
                        {
                            // Unsubscribing on the first match stops this handler from receiving
                            // later replies for the same franchise.
                            gatewayManager.Gateway.OnPcsByFranchiseReceived -= handler;
                        }
                        // TrySetResult ignores a second completion instead of throwing.
                        tcs.TrySetResult(pcList);
                    }
                };

                // Subscribing before sending the request means a very fast reply cannot arrive
                // before anything is listening.
                gatewayManager.Gateway.OnPcsByFranchiseReceived += handler;
                
                // Gateway에 요청
                gatewayManager.Gateway.RequestPcsByFranchiseId(franchiseId);
                
                // 타임아웃 5초
                var completedTask = await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(5000));
                
                // On timeout the handler is removed here, because it only unsubscribes itself when
                // a matching reply arrives.
                if (completedTask != tcs.Task)
                {
                    // Timeout
                    gatewayManager.Gateway.OnPcsByFranchiseReceived -= handler;
                    Console.WriteLine("[HttpApi] Gateway timeout");
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "TIMEOUT",
                        message = "Gateway 응답 시간 초과"
                    });
                }
                
                // Reaching this line means the reply came in time; the task was only completed
                // with a result, so reading Result does not block.
                var pcList = tcs.Task.Result;
                Console.WriteLine($"[HttpApi] Got {pcList.Count} PCs from Gateway");
                
                // Format for response
                var pcs = pcList.Select(pc => new {
                    uniqueId = pc.UniqueId.ToString(),
                    loginNum = pc.LoginNum,
                    ip = pc.PublicIp,
                    port = pc.Port,
                    inUse = pc.IsInUse,
                    online = true
                }).ToList();
                
                // Each PC is reported with its public IP only, and online is always true.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    pcs = pcs
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HttpApi] GetPcList error: {ex.Message}");
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "INTERNAL_ERROR",
                    message = ex.Message
                });
            }
        }
        
        /// <summary>
        /// Check if IP is private
        /// </summary>
        private static bool IsPrivateIp(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                return false;

            try
            {
                // Exactly four dot-separated parts are required, so "10.0.0" gives false; only the
                // first two parts are parsed and checked.
                var parts = ipAddress.Split('.');
                if (parts.Length != 4)
                    return false;

                if (!byte.TryParse(parts[0], out byte first))
                    return false;
                if (!byte.TryParse(parts[1], out byte second))
                    return false;

                // 10.0.0.0/8
                if (first == 10)
                    return true;

                // 172.16.0.0/12
                if (first == 172 && second >= 16 && second <= 31)
                    return true;

                // 192.168.0.0/16
                if (first == 192 && second == 168)
                    return true;

                return false;
            }
            catch
            {
                // Returns false on any unexpected error, so this method never throws.
                return false;
            }
        }

        /// <summary>
        /// Deduct time from user session (called every minute)
        /// </summary>
        public async Task<(bool success, int remainingMinutes, bool shouldDisconnect)> DeductTimeAsync(string sessionToken, int minutes = 1)
        {
            try
            {
                // Field names are snake_case, which is the key format the remote endpoint reads.
                var payload = new
                {
                    session_token = sessionToken,
                    deduct_minutes = minutes
                };

                var content = new System.Net.Http.StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(payload),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                // The endpoint address is fixed in code rather than taken from configuration.
                var apiUrl = "http://pc.portal.example/api/user/deduct_time.php";
                
                // The shared static client defined at the end of the class sends the request.
                var response = await _httpClient.PostAsync(apiUrl, content);
                var responseText = await response.Content.ReadAsStringAsync();

                // An HTTP error status, or a body whose success flag is not true, both fall
                // through to the failure tuple.
                if (response.IsSuccessStatusCode)
                {
                    dynamic? result = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseText);
                    
                    // Read through dynamic, so an unexpected body shape throws at runtime and ends
                    // in the catch below.
                    if (result.success == true)
                    {
                        // Missing fields default to 0 remaining minutes and no disconnect.
                        int remainingMinutes = (int)(result.remaining_minutes ?? 0);
                        bool shouldDisconnect = (bool)(result.should_disconnect ?? false);
                        
                        Console.WriteLine($"[TimeDeduct] Success: {minutes} min deducted, {remainingMinutes} min remaining");
                        return (true, remainingMinutes, shouldDisconnect);
                    }
                }

                // Every failure, whether status, flag or exception, returns (false, 0, false), so
                // callers cannot tell a failed call from zero remaining time by the numbers alone.
                Console.WriteLine($"[TimeDeduct] Failed: {responseText}");
                return (false, 0, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TimeDeduct] Error: {ex.Message}");
                return (false, 0, false);
            }
        }

        /// <summary>
        /// Disconnect from PC session - Update database
        /// </summary>
        public async Task<bool> DisconnectAsync(string sessionToken, string disconnectReason = "user")
        {
            try
            {
                // Without a token no call is made and the result counts as success, so sessions
                // that never had a token can still be closed locally.
                if (string.IsNullOrEmpty(sessionToken))
                {
                    Console.WriteLine("[Disconnect] No session token, skipping API call");
                    return true; // 토큰 없으면 성공으로 간주
                }

                // disconnect_reason carries the caller's reason, which defaults to "user".
                var payload = new
                {
                    session_token = sessionToken,
                    disconnect_reason = disconnectReason
                };

                var content = new System.Net.Http.StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(payload),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                // The endpoint address is fixed in code, like the one used for time deduction.
                var apiUrl = "http://pc.portal.example/api/user/disconnect_tcp.php";
                
                var response = await _httpClient.PostAsync(apiUrl, content);
                var responseText = await response.Content.ReadAsStringAsync();

                // Success needs both a success HTTP status and a body whose success flag is true.
                if (response.IsSuccessStatusCode)
                {
                    dynamic? result = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseText);
                    
                    // Read through dynamic; a body that does not match throws and the catch below
                    // returns false.
                    if (result.success == true)
                    {
                        Console.WriteLine($"[Disconnect] ✅ Session disconnected successfully (reason: {disconnectReason})");
                        return true;
                    }
                }

                // Logs the full response body so a failure reported by the server can be
                // diagnosed.
                Console.WriteLine($"[Disconnect] ⚠️ Failed: {responseText}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Disconnect] ❌ Error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A single static client shared by all instances and both posting methods, created once
        /// for the lifetime of the class.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();
    }
}
