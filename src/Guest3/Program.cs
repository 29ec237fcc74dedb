using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Shared;

namespace Guest3;

public static class Program
{
    private const string GatewayHost = "gateway.service.example";
    private const int GatewayPort = 17885;

    private static GatewayManager? _gatewayManager;
    private static ImGuiApp? _app;

    [STAThread]
    public static void Main(string[] args)
    {
        Console.SetOut(new Logger(Path.Combine(AppContext.BaseDirectory, "Guest3.log")));
        Console.WriteLine($"[Guest3] Starting ({DateTime.Now:yyyy-MM-dd HH:mm:ss})");

        if (!SingleInstance.EnsureSingleInstance("Global\\ZalmeTroGuest3", "Guest3", () => _app?.ShowWindowFromTray()))
            return;

        new ConfigManager().Load();
        SoundManager.Initialize();

        var app = _app = new ImGuiApp();
        _ = InitializeGatewayAnonymous(app);

        // Local control API for the web launcher (port 17888): WebSocket, else JSON over TCP
        var apiHandler = new HttpApiHandler(app);
        using var webSocketServer = new LocalWebSocketServer(apiHandler, app);
        using var tcpServer = new LocalTcpServer(app, apiHandler);
        if (!webSocketServer.Start())
            tcpServer.Start();

        app.Run(new MainScene(app.SceneManager, app, _gatewayManager));

        _gatewayManager?.Dispose();
        SoundManager.Shutdown();
        Console.WriteLine("[Guest3] Exited");
    }

    public static GatewayManager? GetGatewayManager() => _gatewayManager;

    /// <summary>
    /// Registers this device with the gateway without a login; the gateway's connect command and idle PC open the screen
    /// </summary>
    public static async Task InitializeGatewayAnonymous(ImGuiApp? app)
    {
        app ??= _app;
        if (_gatewayManager == null)
        {
            _gatewayManager = new GatewayManager();
            _gatewayManager.OnConnectToPC += pcUniqueId => _ = ConnectToPcAsync(app, pcUniqueId);
            _gatewayManager.OnIdleClientAssigned += pcUniqueId => _ = ConnectToPcAsync(app, pcUniqueId);
            StartUpdateMonitor(_gatewayManager);
        }
        await _gatewayManager.ConnectAnonymousAsync(GatewayHost, GatewayPort);
    }

    private static async Task ConnectToPcAsync(ImGuiApp? app, long pcUniqueId)
    {
        var gatewayManager = _gatewayManager!;
        var peer = await gatewayManager.RequestPcInfoAsync(pcUniqueId);
        if (peer == null || app == null) return;
        Console.WriteLine($"[Guest3] Gateway asks to connect to PC {pcUniqueId} ({peer.PublicIp}:{peer.Port})");
        app.ExecuteOnMainThread(() => app.SceneManager.SwitchTo(new ScreenScene(
            app.SceneManager, peer.PublicIp, peer.Port, app, gatewayManager, pcUniqueId, $"PC {pcUniqueId}", 0, null, 0)));
    }

    /// <summary>
    /// An update the gateway relays to this device is written as new.upt beside Guest3, and autoupdate is started on Guest3
    /// </summary>
    public static void StartUpdateMonitor(GatewayManager gatewayManager)
    {
        gatewayManager.Gateway.OnUpdateReceived += base64Data =>
        {
            try
            {
                var dir = AppContext.BaseDirectory;
                File.WriteAllBytes(Path.Combine(dir, "new.upt"), Convert.FromBase64String(base64Data));
                var updater = Path.Combine(dir, "autoupdate.exe");
                var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(updater) : new ProcessStartInfo("mono") { ArgumentList = { updater } };
                start.ArgumentList.Add(Environment.ProcessPath!);
                Console.WriteLine($"[Update] new.upt written, starting {updater}");
                Process.Start(start);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Update] Failed: {ex.Message}");
            }
        };
    }
}
