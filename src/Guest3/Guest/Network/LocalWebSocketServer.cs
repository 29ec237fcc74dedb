/*
 * Runs a localhost HTTP listener that upgrades browser requests to WebSockets, answers each JSON
 * text message through the API handler, and can push events to every open socket. Start runs
 * AcceptLoop on the thread pool, and each accepted upgrade gets its own HandleWebSocketAsync task.
 * That task registers the socket in a lock-guarded list, reads whole messages, routes them through
 * ProcessMessageAsync and sends the reply. BroadcastAsync sends to a snapshot of that list. All
 * outgoing sends pass through SendTextAsync and its single semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// ZalmeTro Web Launcher를 위한 로컬 WebSocket 서버
/// 포트 17888에서 웹 브라우저의 WebSocket 연결 수락
/// </summary>
public class LocalWebSocketServer : IDisposable
{
    public const int PORT = 17888;
    private readonly HttpListener _listener;
    private readonly HttpApiHandler _apiHandler;
    private readonly ImGuiApp? _app;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    /// <summary>
    /// Only touched under _clientsLock: a socket is added right after its upgrade and removed in
    /// HandleWebSocketAsync's finally block.
    /// </summary>
    private readonly List<WebSocket> _connectedClients = new();
    private readonly object _clientsLock = new();
    /// <summary>
    /// One semaphore shared by every socket, so a send to one client also waits for a send in
    /// progress to any other client.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    // 웹 런처(서비스 사이트)의 페이지만 허용; Origin이 없는 요청은 브라우저가 아님
    private static readonly string[] AllowedOrigins = { "http://pc.portal.example", "http://pc.service.example" };

    /// <summary>
    /// The app is optional. When it is null, a successful connect shows no window and focus_request
    /// answers APP_NOT_AVAILABLE.
    /// </summary>
    public LocalWebSocketServer(HttpApiHandler apiHandler, ImGuiApp? app = null)
    {
        _apiHandler = apiHandler;
        _app = app;
        _listener = new HttpListener();
        // Only requests addressed to localhost on this port match the prefix.
        _listener.Prefixes.Add($"http://localhost:{PORT}/");
    }

    /// <summary>
    /// Returns false, with nothing started, when _listener.Start throws.
    /// </summary>
    public bool Start()
    {
        try
        {
            _listener.Start();
            _cts = new CancellationTokenSource();
            // _cts is assigned before Task.Run, so the lambda reads a non-null token.
            _listenTask = Task.Run(() => AcceptLoop(_cts.Token));
            Console.WriteLine($"[WebSocket] ✅ Started on ws://localhost:{PORT}");
            Console.WriteLine($"[WebSocket]    웹 브라우저에서 Guest3와 통신 가능");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WebSocket] ❌ Failed to start: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The token is cancelled first, and stopping the listener then makes a pending GetContextAsync
    /// throw, which ends AcceptLoop. The wait gives up after 2 seconds without an error.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        // GetContextAsync takes no token, so without this the loop could stay blocked on the next
        // request even after cancellation.
        _listener?.Stop();
        _listenTask?.Wait(TimeSpan.FromSeconds(2));
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        Console.WriteLine($"[WebSocket] Listening for connections...");

        // Cancellation is only seen between requests, not while one is being awaited.
        while (!token.IsCancellationRequested)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                var origin = context.Request.Headers["Origin"];

                if (origin != null && !AllowedOrigins.Contains(origin))
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                }
                else if (context.Request.IsWebSocketRequest)
                {
                    // WebSocket 핸들러를 백그라운드에서 실행
                    _ = Task.Run(() => HandleWebSocketAsync(context), token);
                }
                else
                {
                    // A plain HTTP request from an allowed or absent origin gets 400 with a short
                    // text body.
                    context.Response.StatusCode = 400;
                    var errorBytes = System.Text.Encoding.UTF8.GetBytes("WebSocket connection required");
                    await context.Response.OutputStream.WriteAsync(errorBytes, 0, errorBytes.Length);
                    context.Response.Close();
                }
            }
            catch (ObjectDisposedException)
            {
                // Disposal or listener exceptions mean shutdown and end the loop. Any other error
                // is logged and the next request is accepted.
                break; // 서버 종료
            }
            catch (HttpListenerException)
            {
                break; // 리스너 종료
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WebSocket] Error accepting connection: {ex.Message}");
            }
        }

        Console.WriteLine($"[WebSocket] Accept loop stopped");
    }

    /// <summary>
    /// Serves one client until it sends Close, errors out or leaves the Open state. It always
    /// unregisters and disposes the socket at the end.
    /// </summary>
    private async Task HandleWebSocketAsync(HttpListenerContext context)
    {
        WebSocketContext? wsContext = null;
        WebSocket? ws = null;

        try
        {
            // No subprotocol is negotiated.
            wsContext = await context.AcceptWebSocketAsync(null);
            ws = wsContext.WebSocket;

            var remoteEndPoint = context.Request.RemoteEndPoint?.ToString() ?? "unknown";
            Console.WriteLine($"[WebSocket] Client connected: {remoteEndPoint}");

            // 클라이언트 리스트에 추가
            lock (_clientsLock)
            {
                _connectedClients.Add(ws);
            }

            // 메시지 수신 버퍼
            var buffer = new byte[8192];

            // Each pass assembles exactly one message, however many fragments it arrives in.
            while (ws.State == WebSocketState.Open)
            {
                // 조각난 메시지는 EndOfMessage까지 모아서 처리 (버퍼가 차면 늘림)
                var count = 0;
                WebSocketReceiveResult result;
                do
                {
                    // When the buffer is full it doubles and keeps that size for later messages.
                    // Example: a 20000-byte message fills 8192 bytes, grows to 16384 and fills it,
                    // grows to 32768, then the last 3616 bytes bring count to 20000.
                    if (count == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    // The segment starts at count, so each fragment is appended after the previous
                    // ones.
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                }
                while (!result.EndOfMessage);

                // A Close frame is answered with a normal closure and ends this client's loop.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                    Console.WriteLine($"[WebSocket] Client disconnected: {remoteEndPoint}");
                    break;
                }

                // Binary messages are read fully but get no reply.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // Decodes only the count bytes received, not the whole buffer.
                    var message = Encoding.UTF8.GetString(buffer, 0, count);
                    Console.WriteLine($"[WebSocket] Received: {message.Substring(0, Math.Min(100, message.Length))}");

                    // 메시지 처리 및 응답
                    var response = await ProcessMessageAsync(message);

                    // 응답 전송
                    var responseBytes = Encoding.UTF8.GetBytes(response);
                    await SendTextAsync(ws, responseBytes);

                    Console.WriteLine($"[WebSocket] Sent: {response.Substring(0, Math.Min(100, response.Length))}");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged. The socket is closed with InternalServerError if still open,
            // and errors from that close are ignored.
            Console.WriteLine($"[WebSocket] Client error: {ex.Message}");
            try
            {
                if (ws?.State == WebSocketState.Open)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.InternalServerError, ex.Message, CancellationToken.None);
                }
            }
            catch { }
        }
        finally
        {
            // 클라이언트 리스트에서 제거
            if (ws != null)
            {
                // Runs on every exit path, so broadcasts stop targeting this socket.
                lock (_clientsLock)
                {
                    _connectedClients.Remove(ws);
                }
            }
            ws?.Dispose();
        }
    }

    /// <summary>
    /// 클라이언트에게 이벤트 브로드캐스트 (서버 → 웹)
    /// </summary>
    public async Task BroadcastAsync(string eventName, object data)
    {
        // Serialized with default options as {"eventName":...,"data":...}. Incoming messages use
        // the key "event" instead.
        var message = new { eventName, data };
        var messageJson = JsonSerializer.Serialize(message);
        var messageBytes = System.Text.Encoding.UTF8.GetBytes(messageJson);

        List<WebSocket> clients;
        lock (_clientsLock)
        {
            // The copy lets sends run outside the lock while clients connect or disconnect
            // concurrently.
            clients = new List<WebSocket>(_connectedClients);
        }

        Console.WriteLine($"[WebSocket] Broadcasting '{eventName}' to {clients.Count} client(s)");

        // 모든 연결된 클라이언트에게 전송
        var tasks = clients.Select(async ws =>
        {
            try
            {
                // A socket that closed after the snapshot is skipped. A failed send is logged
                // without affecting other clients.
                if (ws.State == WebSocketState.Open)
                {
                    await SendTextAsync(ws, messageBytes);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WebSocket] Broadcast error: {ex.Message}");
            }
        });

        // Each lambda catches its own errors, so WhenAll completes rather than faulting because of
        // a send.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// 텍스트 메시지 전송: 응답과 브로드캐스트가 한 소켓에 동시에 보내지 않도록 한 번에 하나씩
    /// </summary>
    private async Task SendTextAsync(WebSocket ws, byte[] bytes)
    {
        await _sendLock.WaitAsync();
        try
        {
            // Each message goes out as a single complete text frame (endOfMessage true).
            await ws.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                true,
                CancellationToken.None
            );
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Always returns a JSON string. Invalid JSON, a missing "event" or a non-string "event" throws
    /// inside the try and becomes a PROCESSING_ERROR reply.
    /// </summary>
    private async Task<string> ProcessMessageAsync(string message)
    {
        try
        {
            // JSON 파싱: { "event": "connectWithAuth", "data": { ... } }
            using var json = JsonDocument.Parse(message);
            var root = json.RootElement;

            var eventName = root.GetProperty("event").GetString();
            var hasData = root.TryGetProperty("data", out var dataProp);

            // 이벤트 라우팅
            switch (eventName)
            {
                // Both event names take the same path and require a "data" property.
                case "connectWithAuth":
                case "connect":
                    if (hasData)
                    {
                        // The data object is handed to the handler as raw JSON text, not reparsed.
                        var dataStr = dataProp.GetRawText();
                        var result = await _apiHandler.HandleConnectAsync(dataStr);

                        // 연결 성공 시 창 자동 표시
                        if (_app != null)
                        {
                            try
                            {
                                // The window is shown only when the handler's reply has "success":
                                // true. A reply that is not JSON or has a non-boolean success is
                                // logged, and the reply is still returned unchanged.
                                using var resultDoc = JsonDocument.Parse(result);
                                if (resultDoc.RootElement.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                                {
                                    Console.WriteLine("[WebSocket] Connection successful, showing window");
                                    _app.ShowWindowFromTray();
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[WebSocket] Failed to parse connect response: {ex.Message}");
                            }
                        }

                        return result;
                    }
                    return JsonSerializer.Serialize(new { success = false, error = "INVALID_REQUEST", message = "Missing data" });

                case "health":
                    return await _apiHandler.HandleHealthAsync();

                case "status":
                    return await _apiHandler.HandleStatusAsync();

                case "disconnect":
                    return await _apiHandler.HandleDisconnectAsync();

                // Like connect, this needs "data", which is passed on as raw JSON text.
                case "getPcList":
                    // franchiseId는 data 객체 안에 있음: { "franchiseId": "..." }
                    if (hasData)
                    {
                        var dataStr = dataProp.GetRawText();
                        return await _apiHandler.HandleGetPcListAsync(dataStr);
                    }
                    return JsonSerializer.Serialize(new { success = false, error = "INVALID_REQUEST", message = "Missing data (franchiseId required)" });

                case "servers": return await _apiHandler.HandleServersAsync();
                // Shows the window from the tray whenever an app instance exists, regardless of
                // connection state.
                case "focus_request":
                    // 창을 최상단으로 가져오기 (모든 창 위에 표시)
                    if (_app != null)
                    {
                        Console.WriteLine("[WebSocket] Focus request received, bringing window to front");
                        _app.ShowWindowFromTray();
                        return JsonSerializer.Serialize(new { success = true, message = "Window brought to front" });
                    }
                    else
                    {
                        return JsonSerializer.Serialize(new { success = false, error = "APP_NOT_AVAILABLE", message = "Application instance not available" });
                    }

                default:
                    // A null event name gives "Unknown event: " with nothing after it.
                    return JsonSerializer.Serialize(new { success = false, error = "UNKNOWN_EVENT", message = $"Unknown event: {eventName}" });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WebSocket] Error processing message: {ex.Message}");
            return JsonSerializer.Serialize(new { success = false, error = "PROCESSING_ERROR", message = ex.Message });
        }
    }

    /// <summary>
    /// Stop runs first so the accept loop can end before the listener is closed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _listener?.Stop();
        _listener?.Close();
    }
}
