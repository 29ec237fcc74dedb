using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Lobby: the user's server list from the gateway; connecting asks the gateway (billing) for the PC's address.
/// </summary>
public class LobbyScene : IScene
{
    private readonly SceneManager _sceneManager;
    private readonly ImGuiApp _app;
    private readonly UserInfo? _user;
    private readonly string? _token;
    private readonly GatewayManager _gatewayManager;
    private List<ServerInfo> _servers = new();
    private string _message = "서버 목록을 불러오는 중...";

    public string Name => "LobbyScene";
    public bool RequiresContinuousRendering => false;

    public LobbyScene(SceneManager sceneManager, ImGuiApp app, UserInfo? user, string? token, GatewayManager gatewayManager)
    {
        _sceneManager = sceneManager;
        _app = app;
        _user = user;
        _token = token;
        _gatewayManager = gatewayManager;
    }

    public void OnEnter()
    {
        Console.WriteLine("🎬 [LobbyScene] Entered");
        _app.SetWindowTitle($"ZalmeTro Guest3 - {_user?.Name}");
        _gatewayManager.OnServerListReceived += OnServerList;
        _gatewayManager.RequestServerList(_user?.Email ?? "", _token ?? "");
    }

    private void OnServerList(List<ServerInfo> servers)
    {
        Console.WriteLine($"[LobbyScene] {servers.Count} servers");
        _servers = servers;
        _message = "";
    }

    public List<ServerInfo> GetServers() => _servers;

    public ServerInfo? GetServerByUniqueId(long uniqueId) => _servers.FirstOrDefault(s => s.UniqueId == uniqueId);

    /// <summary>
    /// Asks the gateway to connect with the session token; the screen scene opens when it answers with the PC's address
    /// </summary>
    public Task<bool> ConnectToServerByUniqueIdAsync(long uniqueId)
    {
        var server = GetServerByUniqueId(uniqueId);
        if (server == null)
            return Task.FromResult(false);

        _message = $"{server.Name} 연결 요청 중...";
        _gatewayManager.RequestConnectWithAuth(uniqueId, _token ?? "",
            info => _app.ExecuteOnMainThread(() => _sceneManager.SwitchTo(new ScreenScene(
                _sceneManager, info.Ip, info.Port, _app, _gatewayManager, info.TargetUniqueId, info.Name ?? server.Name, info.LoginNum, _token, info.AllowedMinutes))),
            error => _message = error.Contains("NO_TIME_BALANCE") ? "남은 시간이 없습니다. 충전 후 이용해주세요." : $"❌ {error}");
        return Task.FromResult(true);
    }

    public void OnRender(float deltaTime)
    {
        var size = ImGui.GetMainViewport().Size;
        ImGui.SetNextWindowPos(new Vector2(size.X / 2, size.Y / 2), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(560, 400));
        ImGui.Begin("ZalmeTro Lobby", ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse);
        ImGui.Text($"{_user?.Name} ({_user?.Email}) - 남은 시간 {_user?.TimeBalance ?? 0}분");
        ImGui.Separator();

        foreach (var server in _servers)
        {
            ImGui.Text($"{server.StoreName} #{server.PcNumber}  {server.Name}  [{server.Status}]  {server.GpuName}");
            ImGui.SameLine();
            if (ImGui.Button($"연결##{server.UniqueId}"))
            {
                Audio.SoundManager.PlayClick();
                _ = ConnectToServerByUniqueIdAsync(server.UniqueId);
            }
        }

        if (!string.IsNullOrEmpty(_message))
        {
            ImGui.Spacing();
            ImGui.TextColored(new Vector4(1, 0.5f, 0, 1), _message);
        }

        ImGui.Spacing();
        if (ImGui.Button("새로고침"))
            _gatewayManager.RequestServerList(_user?.Email ?? "", _token ?? "");
        ImGui.SameLine();
        if (ImGui.Button("로그아웃"))
            _sceneManager.SwitchTo(new MainScene(_sceneManager, _app, Guest3.Program.GetGatewayManager()));
        ImGui.End();
    }

    public void OnExit()
    {
        _gatewayManager.OnServerListReceived -= OnServerList;
        Console.WriteLine("👋 [LobbyScene] Exited");
    }
}
