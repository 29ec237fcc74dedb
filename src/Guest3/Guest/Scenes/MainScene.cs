using System;
using System.Numerics;
using System.Threading.Tasks;
using System.Net.Sockets;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Main scene with IP input and Connect button.
/// Connecting transitions to the loading scene.
/// </summary>
public class MainScene : IScene
{
    private SceneManager _sceneManager;
    private ImGuiApp _app;
    private string _serverIp = "203.0.113.25";  // Default to public IP
    private int _serverPort = 7555;  // Default port
    private bool _connecting = false;
    private string _statusMessage = "";
    private GatewayManager? _gatewayManager;

    public string Name => "MainScene";
    public bool RequiresContinuousRendering => true;  // IP 입력 UI는 실시간 렌더링 필요

    public MainScene(SceneManager sceneManager, ImGuiApp app, GatewayManager? gatewayManager = null)
    {
        _sceneManager = sceneManager;
        _app = app;
        _gatewayManager = gatewayManager;
    }

    public void OnEnter()
    {
        Console.WriteLine("🎬 [MainScene] Entered");
        _app?.SetWindowTitle("ZalmeTro Guest3");
    }

    public void OnRender(float deltaTime)
    {
        // Center the connection UI
        var viewport = ImGui.GetMainViewport();
        var size = viewport.Size;
        ImGui.SetNextWindowPos(new System.Numerics.Vector2(size.X / 2 - 200, size.Y / 2 - 150), ImGuiCond.Always);
        ImGui.SetNextWindowSize(new System.Numerics.Vector2(400, 300), ImGuiCond.Always);

        ImGui.Begin("ZalmeTro Guest3 - Connect", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoTitleBar);

        ImGui.Text("Server Connection");
        ImGui.Separator();
        ImGui.Spacing();

        // Server IP input
        if (ImGui.Button("Server IP:"))
        {
            ZalmeTro.Guest.Audio.SoundManager.PlayClick();
            _serverIp = "192.168.0.164";
        }
        if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
        ImGui.SameLine();
        ImGui.SetNextItemWidth(270);

        ImGui.InputText("##serverip", ref _serverIp, 64);

        ImGui.Spacing();
        ImGui.Text("Server Port:");
        // No SameLine(), so it starts at the left edge of the content area
        ImGui.InputInt("##serverport", ref _serverPort);

        ImGui.Spacing();
        ImGui.Spacing();

        // Connect button
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            ImGui.TextColored(new System.Numerics.Vector4(1, 0.5f, 0, 1), _statusMessage);
            ImGui.Spacing();
        }

        ImGui.BeginDisabled(_connecting);
        if (ImGui.Button(_connecting ? "Connecting..." : "Connect", new System.Numerics.Vector2(380, 40)))
        {
            ZalmeTro.Guest.Audio.SoundManager.PlayClick();
            ConnectToServer();
        }
        if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
        ImGui.EndDisabled();

        ImGui.Spacing();
        if (ImGui.Button("로그인하여 연결", new System.Numerics.Vector2(380, 40)))
        {
            ZalmeTro.Guest.Audio.SoundManager.PlayClick();
            var loginScene = new LoginScene(_sceneManager, _app);
            _sceneManager.SwitchTo(loginScene);
        }
        if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();

        // Gateway status section
        var gateway = _gatewayManager;
        if (gateway != null && gateway.IsConnected)
        {
            ImGui.TextColored(new System.Numerics.Vector4(0, 1, 0, 1), "Gateway Connected");
            ImGui.Text($"My Device ID: {gateway.UniqueId}");
            ImGui.Text($"Public IP: {gateway.PublicIp ?? "Unknown"}");
        }
        else
        {
            ImGui.TextColored(new System.Numerics.Vector4(0.7f, 0.7f, 0, 1), "Gateway: Disconnected");
            ImGui.TextColored(new System.Numerics.Vector4(0.5f, 0.5f, 0.5f, 1), "(update.aaa feature unavailable)");
        }

        ImGui.End();
    }

    public void OnExit()
    {
        Console.WriteLine("👋 [MainScene] Exited");
    }

    private async Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs = 1000)
    {
        using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(host, port).WaitAsync(cts.Token);
            client.Close();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false; // 타임아웃
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false; // 포트 닫힘
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ [MainScene] Port check error: {ex.Message}");
            return false;
        }
    }

    private async void ConnectToServer()
    {
        _connecting = true;
        _statusMessage = "연결 중...";

        try
        {
            Console.WriteLine($"🔗 [MainScene] Switching to LoadingScene for {_serverIp}:{_serverPort}...");

            // Transition to LoadingScene
            var loadingScene = new LoadingScene(_sceneManager, _app, _serverIp, _serverPort, null);
            _sceneManager.SwitchTo(loadingScene);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [MainScene] Error: {ex.Message}");
            _statusMessage = $"❌ 오류: {ex.Message}";
            _connecting = false;
        }
    }
}
