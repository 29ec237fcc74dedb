using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using SDL;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Tests;

// ImGui.NET ships its native cimgui for linux-x64 but not for linux-arm64: there the window cannot open.
public sealed class WindowFactAttribute : FactAttribute
{
    public WindowFactAttribute()
    {
        if (!NativeLibrary.TryLoad("cimgui", typeof(ImGuiNET.ImGui).Assembly, null, out _))
            Skip = $"ImGui.NET has no native cimgui for {RuntimeInformation.RuntimeIdentifier}: the window cannot open here";
    }
}

[Collection("StandIns")]
public class WindowTests(StandInsFixture servers)
{
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    // Runs the real window loop on its own thread under the tests' Xvfb, with SDL's software renderer
    static (ImGuiApp, Thread) Open(Desktop desktop, Func<ImGuiApp, IScene> firstScene)
    {
        setenv("DISPLAY", desktop.Display, 1);
        setenv("SDL_RENDER_DRIVER", "software", 1);
        var app = new ImGuiApp();
        var loop = new Thread(() => app.Run(firstScene(app))) { IsBackground = true };
        loop.Start();
        Until(() => app.SceneManager.CurrentScene != null);
        return (app, loop);
    }

    // Ends the window loop before its display goes away
    static unsafe void Close(ImGuiApp app, Thread loop)
    {
        app.ExecuteOnMainThread(() =>
        {
            var quit = new SDL_Event { type = (uint)SDL_EventType.SDL_EVENT_QUIT };
            SDL3.SDL_PushEvent(&quit);
        });
        Assert.True(loop.Join(10000));
    }

    static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(100);
        }
    }

    static object? Get(object o, string field) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);
    static void Set(object o, string field, object value) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(o, value);
    static object? Call(object o, string method) => o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, null);
    static bool ShowsVideo(IScene? scene) => scene is ScreenScene s && (int)Get(s, "_frameWidth")! == 640 && (IntPtr)Get(s, "_texture")! != IntPtr.Zero;

    [WindowFact]
    public void MainScene_ConnectsToTheHost_AndTheScreenShowsDecodedFrames()
    {
        using var desktop = new Desktop();
        using var host = new HostRun();
        var (app, loop) = Open(desktop, a => new MainScene(a.SceneManager, a));
        var main = app.SceneManager.CurrentScene!;
        app.ExecuteOnMainThread(() => { Set(main, "_serverIp", "127.0.0.1"); Call(main, "ConnectToServer"); });
        Until(() => ShowsVideo(app.SceneManager.CurrentScene));
        host.WaitFor("StartAuth");
        Close(app, loop);
    }

    [WindowFact]
    public async Task Login_ListsServers_RefusesUnpaid_ConnectsCredited_AndRemembersCredentials()
    {
        using var desktop = new Desktop();
        using var host = new HostRun("--gateway", "PC-SEOUL-01");
        host.WaitFor("Registered with the gateway");
        var (app, loop) = Open(desktop, a => new LoginScene(a.SceneManager, a));
        var login = app.SceneManager.CurrentScene!;
        Set(login, "_userId", "player3@pc.example");
        Set(login, "_password", "player3pw");
        Set(login, "_rememberMe", true);
        await (Task)Call(login, "LoginAsync")!;

        Until(() => app.SceneManager.CurrentScene is LobbyScene l && l.GetServers().Count == 3);
        var lobby = (LobbyScene)app.SceneManager.CurrentScene!;
        Assert.True(await lobby.ConnectToServerByUniqueIdAsync(1001));
        Until(() => ((string)Get(lobby, "_message")!).Contains("남은 시간이 없습니다"));
        Assert.Same(lobby, app.SceneManager.CurrentScene);

        servers.Portal.Credit("player3@pc.example", 30);
        Assert.True(await lobby.ConnectToServerByUniqueIdAsync(1001));
        Until(() => ShowsVideo(app.SceneManager.CurrentScene));
        Assert.Equal((1001, 30), (((ScreenScene)app.SceneManager.CurrentScene!).ConnectedUniqueId, ((ScreenScene)app.SceneManager.CurrentScene!).RemainingMinutes));
        Close(app, loop);

        Assert.DoesNotContain("player3pw", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText("credentials.dat"))));
        var again = new LoginScene(app.SceneManager, app);
        again.OnEnter();
        Assert.Equal(("player3@pc.example", "player3pw"), ((string)Get(again, "_userId")!, (string)Get(again, "_password")!));
    }

    [WindowFact]
    public async Task WebSocketConnect_OpensTheScreen_StatusShowsIt_AndDisconnectEndsIt()
    {
        using var desktop = new Desktop();
        using var host = new HostRun("--gateway", "PC-SEOUL-01");
        host.WaitFor("Registered with the gateway");
        var (app, loop) = Open(desktop, a => new MainScene(a.SceneManager, a));
        await Guest3.Program.InitializeGatewayAnonymous(app);
        using var server = new LocalWebSocketServer(new HttpApiHandler(app), app);
        Assert.True(server.Start());
        using var ws = await LocalApiTests.WebSocketClient();
        servers.Portal.Credit("player5@pc.example", 5);
        var token = await LocalApiTests.Login("player5@pc.example");

        var connect = await LocalApiTests.Ask(ws, $$$"""{"event":"connect","data":{"uniqueId":"1001","token":"{{{token}}}"}}""");
        Assert.True(connect.GetProperty("success").GetBoolean());
        Until(() => ShowsVideo(app.SceneManager.CurrentScene));
        var status = await LocalApiTests.Ask(ws, """{"event":"status"}""");
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal(token, status.GetProperty("session").GetProperty("userToken").GetString());
        Assert.True((await LocalApiTests.Ask(ws, """{"event":"disconnect"}""")).GetProperty("success").GetBoolean());
        Until(() => app.SceneManager.CurrentScene is MainScene);
        Close(app, loop);
    }

    [WindowFact]
    public async Task UpdateFromTheGateway_WritesNewUpt_StartsAutoupdate_WhichRestartsGuest3()
    {
        using var desktop = new Desktop();
        var app = Directory.CreateTempSubdirectory("guest3-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Desktop.Root, "src/Guest3/bin/Debug/net10.0"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(app, Path.GetRelativePath(Path.Combine(Desktop.Root, "src/Guest3/bin/Debug/net10.0"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var log = Path.Combine(app, "Guest3.log");
        var start = new ProcessStartInfo(Path.Combine(app, "Guest3")) { WorkingDirectory = app };
        start.Environment["DISPLAY"] = desktop.Display;
        start.Environment["SDL_RENDER_DRIVER"] = "software";
        using var guest3 = Process.Start(start)!;
        try
        {
            long uniqueId = 0;
            Until(() => File.Exists(log) && long.TryParse(File.ReadAllLines(log).FirstOrDefault(l => l.Contains("- UniqueId:"))?.Split(':').Last(), out uniqueId));

            using var files = new HttpListener();
            files.Prefixes.Add("http://127.0.0.1:17891/");
            files.Start();
            _ = Task.Run(async () =>
            {
                var ctx = await files.GetContextAsync();
                ctx.Response.OutputStream.Write("new version"u8);
                ctx.Response.Close();
            });
            using var sender = new GatewayManager();
            Assert.True(await sender.ConnectAnonymousAsync("gateway.service.example", 17885));
            sender.SendUpdateToPC(uniqueId, Convert.ToBase64String("2.0.0\n1\nhttp://127.0.0.1:17891/\n{app}\nupdated.txt\n"u8.ToArray()));

            Until(() => File.Exists(Path.Combine(app, "new.upt")));
            Until(() => File.Exists(Path.Combine(app, "updated.txt")), 60);
            Assert.Equal("new version", File.ReadAllText(Path.Combine(app, "updated.txt")));
            Until(() => File.ReadAllLines(log).Count(l => l.Contains("[Guest3] Starting")) == 2, 60);
            Assert.True(guest3.HasExited);
        }
        finally
        {
            foreach (var p in Process.GetProcessesByName("Guest3").Where(p => p.MainModule?.FileName.StartsWith(app) == true))
                p.Kill();
        }
    }
}
