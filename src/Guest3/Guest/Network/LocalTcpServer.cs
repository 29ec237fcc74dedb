/*
 * Runs a loopback-only TCP server that reads one newline-terminated JSON request per connection,
 * dispatches it by its "event" property to the API handler, writes back one JSON line and closes
 * the connection. Start binds the listener and launches the accept loop on a background task, and
 * each accepted client is then served on its own task, so requests can run concurrently. Stop
 * clears the running flag and stops the listener, which makes the pending accept throw and ends
 * the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Network;

public class LocalTcpServer : IDisposable
{
    private TcpListener? _listener;
    private bool _isRunning;
    private readonly ImGuiApp _app;
    private readonly HttpApiHandler _apiHandler;

    public const int PORT = 17888;

    public bool IsRunning => _isRunning;

    public LocalTcpServer(ImGuiApp app, HttpApiHandler apiHandler)
    {
        _app = app;
        _apiHandler = apiHandler;
    }

    public bool Start()
    {
        try
        {
            // Binding to IPAddress.Loopback means only processes on this machine can connect to
            // the port.
            _listener = new TcpListener(IPAddress.Loopback, PORT);
            _listener.Start();
            _isRunning = true;
            Console.WriteLine($"[LocalTcpServer] ✅ Started on localhost:{PORT}");
            Console.WriteLine($"[LocalTcpServer]    Protocol: JSON-over-TCP (newline-delimited)");

            // The accept loop runs in the background, so Start returns at once; true means only
            // that the port was bound.
            Task.Run(AcceptClientsAsync);
            return true;
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"[LocalTcpServer] ❌ Failed to start: {ex.Message}");
            Console.WriteLine($"[LocalTcpServer]    Port {PORT} may already be in use");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalTcpServer] ❌ Unexpected error: {ex.Message}");
            return false;
        }
    }

    public void Stop()
    {
        try
        {
            // The flag is cleared before the listener stops so the accept loop's condition fails
            // once the pending accept throws.
            _isRunning = false;
            _listener?.Stop();
            Console.WriteLine($"[LocalTcpServer] ✅ Stopped");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalTcpServer] Error stopping: {ex.Message}");
        }
    }

    private async Task AcceptClientsAsync()
    {
        Console.WriteLine($"[LocalTcpServer] Listening for TCP connections...");

        while (_isRunning && _listener != null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync();
                // The handler task is not awaited, so one slow client does not block accepting the
                // next; its errors are caught inside HandleClientAsync.
                _ = Task.Run(() => HandleClientAsync(client));
            }
            catch (SocketException)
            {
                // Stopping the listener surfaces here or as ObjectDisposedException, and either
                // one ends the loop; any other error is logged and accepting continues.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LocalTcpServer] Error accepting client: {ex.Message}");
            }
        }

        Console.WriteLine($"[LocalTcpServer] Accept loop stopped");
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        string remoteEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";

        try
        {
            // Streams are disposed in reverse order; AutoFlush makes each WriteLineAsync reach the
            // client immediately.
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
            {
                // Only the first line is read, so each connection carries exactly one request; the
                // result is null if the client closes before sending a full line.
                string? requestJson = await reader.ReadLineAsync();

                if (string.IsNullOrEmpty(requestJson))
                {
                    Console.WriteLine($"[LocalTcpServer] Empty request from {remoteEndPoint}");
                    return;
                }

                Console.WriteLine($"[LocalTcpServer] Request from {remoteEndPoint}: {requestJson.Length} chars");

                JsonDocument jsonDoc;
                try
                {
                    jsonDoc = JsonDocument.Parse(requestJson);
                }
                catch (JsonException ex)
                {
                    Console.WriteLine($"[LocalTcpServer] Invalid JSON: {ex.Message}");
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new { error = "Invalid JSON" }));
                    return;
                }

                using (jsonDoc)
                {
                    var root = jsonDoc.RootElement;
                    // A missing "event" property or a non-string value throws here and falls to
                    // the outer catch, so the connection closes without any response.
                    string eventName = root.GetProperty("event").GetString() ?? "";
                    bool hasData = root.TryGetProperty("data", out var data);

                    Console.WriteLine($"[LocalTcpServer] Event: {eventName}");

                    string responseJson;

                    switch (eventName)
                    {
                        case "connectWithAuth":
                        case "connect":
                            if (hasData)
                            {
                                // The data value is forwarded as raw JSON text, e.g.
                                // {"event":"connect","data":{"a":1}} passes {"a":1} to the
                                // handler.
                                string dataRaw = data.GetRawText();
                                responseJson = await _apiHandler.HandleConnectAsync(dataRaw);
                            }
                            else
                            {
                                responseJson = JsonSerializer.Serialize(new { success = false, errorCode = "INVALID_REQUEST", error = "Missing data" });
                            }
                            break;

                        case "health":
                            responseJson = await _apiHandler.HandleHealthAsync();
                            break;

                        case "status":
                            responseJson = await _apiHandler.HandleStatusAsync();
                            break;

                        case "disconnect":
                            responseJson = await _apiHandler.HandleDisconnectAsync();
                            break;

                        default:
                            Console.WriteLine($"[LocalTcpServer] Unknown event: {eventName}");
                            responseJson = JsonSerializer.Serialize(new
                            {
                                success = false,
                                errorCode = "UNKNOWN_EVENT",
                                error = $"Unknown event: {eventName}"
                            });
                            break;
                    }

                    await writer.WriteLineAsync(responseJson);
                    // Only the first 100 characters of the response are logged, to keep console
                    // output short.
                    Console.WriteLine($"[LocalTcpServer] Response sent: {responseJson.Substring(0, Math.Min(100, responseJson.Length))}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalTcpServer] Client error: {ex.Message}");
        }
    }

    public void Dispose()
    {
        Stop();
        _listener?.Stop();
    }
}
