using System;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Checks that the host answers, then hands over to the screen scene; a failure is shown and leads back to the main scene.
/// </summary>
public class LoadingScene : IScene
{
    private readonly SceneManager _sceneManager;
    private readonly ImGuiApp _app;
    private readonly string _serverIp;
    private readonly int _serverPort;
    private readonly string? _sessionToken;
    private string _message;
    private DateTime? _backAt;

    public string Name => "LoadingScene";
    public bool RequiresContinuousRendering => true;

    public LoadingScene(SceneManager sceneManager, ImGuiApp app, string serverIp, int serverPort, string? sessionToken)
    {
        _sceneManager = sceneManager;
        _app = app;
        _serverIp = serverIp;
        _serverPort = serverPort;
        _sessionToken = sessionToken;
        _message = $"{serverIp}:{serverPort} 연결 확인 중...";
    }

    public void OnEnter()
    {
        Console.WriteLine($"🎬 [LoadingScene] Checking {_serverIp}:{_serverPort}");
        _ = CheckHostAsync();
    }

    private async Task CheckHostAsync()
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(_serverIp, _serverPort).WaitAsync(TimeSpan.FromSeconds(3));
            _app.ExecuteOnMainThread(() => _sceneManager.SwitchTo(
                new ScreenScene(_sceneManager, _serverIp, _serverPort, _app, Guest3.Program.GetGatewayManager(), 0, _serverIp, 0, _sessionToken, 0)));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [LoadingScene] Host not reachable: {ex.Message}");
            _message = $"❌ 연결 실패: {_serverIp}:{_serverPort} ({ex.Message})";
            _backAt = DateTime.UtcNow.AddSeconds(2);
        }
    }

    public void OnRender(float deltaTime)
    {
        if (_backAt < DateTime.UtcNow)
        {
            _backAt = null;
            _sceneManager.SwitchTo(new MainScene(_sceneManager, _app, Guest3.Program.GetGatewayManager()));
            return;
        }

        var size = ImGui.GetMainViewport().Size;
        ImGui.SetNextWindowPos(new Vector2(size.X / 2, size.Y / 2), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.Begin("Loading", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.AlwaysAutoResize);
        ImGui.Text(_message);
        ImGui.End();
    }

    public void OnExit()
    {
        Console.WriteLine("👋 [LoadingScene] Exited");
    }
}
