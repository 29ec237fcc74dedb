using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Tests;

// The local control API on 17888 as Program joins it: HttpApiHandler over the app, the gateway registered anonymously.
[Collection("StandIns")]
public class LocalApiTests(StandInsFixture servers)
{
    static async Task<(ImGuiApp, HttpApiHandler)> App()
    {
        var app = new ImGuiApp();
        await Guest3.Program.InitializeGatewayAnonymous(app);
        return (app, new HttpApiHandler(app));
    }

    internal static async Task<string> Login(string email)
    {
        using var api = new WebApiClient("http://pc.service.example");
        return (await api.LoginAsync(email, email.Split('@')[0] + "pw")).Token!;
    }

    internal static async Task<ClientWebSocket> WebSocketClient(string? origin = null)
    {
        var ws = new ClientWebSocket();
        if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
        await ws.ConnectAsync(new Uri($"ws://localhost:{LocalWebSocketServer.PORT}/"), default);
        return ws;
    }

    static async Task<JsonElement> Receive(ClientWebSocket ws)
    {
        var buffer = new byte[65536];
        var result = await ws.ReceiveAsync(buffer, new CancellationTokenSource(15000).Token);
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }

    internal static async Task<JsonElement> Ask(ClientWebSocket ws, string message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
        return await Receive(ws);
    }

    static async Task<JsonElement> AskTcp(string message)
    {
        using var client = new TcpClient("127.0.0.1", LocalTcpServer.PORT);
        using var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(message + "\n"));
        return JsonDocument.Parse(await new StreamReader(stream).ReadLineAsync() ?? "").RootElement;
    }

    static string Error(JsonElement e) => e.GetProperty("error").GetString()!;

    [Fact]
    public async Task WebSocket_AcceptsTheServicesPagesOnly_AnswersEachEvent_RefusesAnUnpaidConnect_Broadcasts_AndRejectsUnknownAndMalformedMessages()
    {
        using var host = new HostRun("--gateway", "PC-SEOUL-01");
        host.WaitFor("Registered with the gateway");
        var (app, handler) = await App();
        using var server = new LocalWebSocketServer(handler, app);
        Assert.True(server.Start());
        using var ws = await WebSocketClient();
        using var launcher = await WebSocketClient("http://pc.portal.example");
        await Assert.ThrowsAsync<WebSocketException>(() => WebSocketClient("http://other.example"));

        Assert.Equal("ok", (await Ask(launcher, """{"event":"health"}""")).GetProperty("status").GetString());
        Assert.False((await Ask(ws, """{"event":"status"}""")).GetProperty("connected").GetBoolean());
        var pcs = await Ask(ws, """{"event":"getPcList","data":{"franchiseId":"F100"}}""");
        Assert.Equal("1001", pcs.GetProperty("pcs")[0].GetProperty("uniqueId").GetString());
        Assert.True((await Ask(ws, """{"event":"focus_request"}""")).GetProperty("success").GetBoolean());
        Assert.Equal(0, (await Ask(ws, """{"event":"servers"}""")).GetProperty("servers").GetArrayLength());
        Assert.Equal("UNKNOWN_EVENT", Error(await Ask(ws, """{"event":"dance"}""")));
        Assert.Equal("PROCESSING_ERROR", Error(await Ask(ws, "{not json")));

        var token = await Login("player1@pc.example");
        var answer = await Ask(ws, $$$"""{"event":"connectWithAuth","data":{"uniqueId":"1001","token":"{{{token}}}"}}""");
        Assert.Equal("NO_TIME_BALANCE", Error(answer));
        Assert.Null(app.SceneManager.CurrentScene);

        await server.BroadcastAsync("sessionEnded", new { reason = "time_expired" });
        var pushed = await Receive(ws);
        Assert.Equal(("sessionEnded", "time_expired"), (pushed.GetProperty("eventName").GetString(), pushed.GetProperty("data").GetProperty("reason").GetString()));
    }

    [Fact]
    public async Task TcpServer_AnswersHealthStatusConnectAndDisconnect()
    {
        using var host = new HostRun("--gateway", "PC-SEOUL-01");
        host.WaitFor("Registered with the gateway");
        var (app, handler) = await App();
        using var server = new LocalTcpServer(app, handler);
        Assert.True(server.Start());

        Assert.Equal("ok", (await AskTcp("""{"event":"health"}""")).GetProperty("status").GetString());
        Assert.False((await AskTcp("""{"event":"status"}""")).GetProperty("connected").GetBoolean());
        servers.Portal.Credit("player5@pc.example", 5);
        var token = await Login("player5@pc.example");
        var connect = await AskTcp($$$"""{"event":"connect","data":{"uniqueId":"1001","token":"{{{token}}}"}}""");
        Assert.True(connect.GetProperty("success").GetBoolean());
        Assert.Equal("1001", connect.GetProperty("uniqueId").GetString());
        Assert.Equal("NOT_CONNECTED", Error(await AskTcp("""{"event":"disconnect"}""")));
        Assert.Equal("UNKNOWN_EVENT", (await AskTcp("""{"event":"dance"}""")).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task DeductingTheLastMinute_EndsTheSession_AndTellsThePortal()
    {
        using var host = new HostRun("--gateway", "PC-SEOUL-01");
        var ended = new TaskCompletionSource<string?>();
        servers.Portal.SessionEnded += (email, reason) => { if (email == "player4@pc.example") ended.TrySetResult(reason); };
        servers.Portal.Credit("player4@pc.example", 1);
        var token = await Login("player4@pc.example");
        var (app, _) = await App();

        var screen = new ScreenScene(app.SceneManager, "127.0.0.1", 7555, app, null, 1001, "Gangnam PC Room", 1, token, 1);
        screen.OnEnter();
        host.WaitFor("StartAuth");
        Assert.Equal("time_expired", await ended.Task.WaitAsync(TimeSpan.FromSeconds(90)));
        Assert.True(screen.IsDisconnecting);
        Assert.Equal(0, screen.RemainingMinutes);
        host.WaitFor("ScreenEnd");
    }
}
