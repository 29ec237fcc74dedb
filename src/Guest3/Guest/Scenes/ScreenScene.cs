using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Streaming screen: shows the host's video, forwards mouse and keyboard, shows stats.
/// </summary>
public class ScreenScene : IScene
{
    // Win32 MOUSEINPUT / KEYBDINPUT flags the host replays
    private const uint MOUSE_MOVE = 0x0001, MOUSE_ABSOLUTE = 0x8000, MOUSE_WHEEL = 0x0800, KEY_UP = 0x0002;
    private static readonly uint[] ButtonDown = { 0x0002, 0x0008, 0x0020 }, ButtonUp = { 0x0004, 0x0010, 0x0040 };

    private readonly SceneManager _sceneManager;
    private readonly ImGuiApp _app;
    private readonly GatewayManager? _gatewayManager;
    private readonly IScene? _returnScene;
    private readonly ConfigManager _config = new();
    private readonly HttpApiHandler _api;
    private readonly object _leaveLock = new();
    private Timer? _deductTimer;
    private RenderingPipeline? _pipeline;
    private DecodedVideoFrame? _newFrame;
    private DetailedStats? _stats;
    private IntPtr _texture;
    private int _frameWidth, _frameHeight;
    private Vector2 _lastMouse = new(-1, -1);
    private string _status = "연결 중...";
    private DateTime? _leaveAt;

    public string Name => "ScreenScene";
    public bool RequiresContinuousRendering => true;

    public string ServerIp { get; }
    public int ServerPort { get; }
    public long ConnectedUniqueId { get; }
    public string? ServerName { get; }
    public int LoginNum { get; }
    public string? SessionToken { get; }
    public int RemainingMinutes { get; private set; }
    public DateTime ConnectedTime { get; private set; }
    public bool IsDisconnecting { get; private set; }

    public ScreenScene(SceneManager sceneManager, string serverIp, int serverPort, ImGuiApp app, GatewayManager? gatewayManager,
        long connectedUniqueId, string serverName, int loginNum, string? sessionToken, int allowedMinutes)
    {
        _sceneManager = sceneManager;
        _app = app;
        _gatewayManager = gatewayManager;
        ServerIp = serverIp;
        ServerPort = serverPort;
        ConnectedUniqueId = connectedUniqueId;
        ServerName = serverName;
        LoginNum = loginNum;
        SessionToken = sessionToken;
        RemainingMinutes = allowedMinutes;
        _api = new HttpApiHandler(app);
        _returnScene = sceneManager.CurrentScene is LoadingScene or null ? null : sceneManager.CurrentScene;
    }

    public void OnEnter()
    {
        Console.WriteLine($"🎬 [ScreenScene] Connecting to {ServerIp}:{ServerPort}");
        _app.SetWindowTitle($"ZalmeTro Guest3 - {ServerName}");
        _config.Load();

        _pipeline = new RenderingPipeline();
        _pipeline.SetVideoProtocol(_config.GetInt("Settings", "Protocol") == 0 ? 1 : 0);  // Guest3.ini: 0 = UDP
        _pipeline.SetHardwareAcceleration(_config.GetBool("Settings", "GraphicsAccel", true));
        _pipeline.OnFrameReady += frame => Interlocked.Exchange(ref _newFrame, frame)?.Dispose();
        _pipeline.OnDetailedStats += stats => _stats = stats;
        _pipeline.OnError += error => Leave($"❌ {error}", "error");
        _pipeline.OnDisconnected += () => Leave("연결이 끊어졌습니다", "connection_lost");
        if (_gatewayManager != null)
            _gatewayManager.OnForceDisconnect += OnForceDisconnect;
        _ = ConnectAsync();
    }

    private async Task ConnectAsync()
    {
        var pipeline = _pipeline!;
        if (!pipeline.Initialize() || !await pipeline.ConnectAsync(ServerIp, ServerPort, SessionToken))
        {
            Leave($"❌ {ServerIp}:{ServerPort} 연결 실패", "error");
            return;
        }
        pipeline.SetAudioEnabled(_config.GetBool("Settings", "Sound", true));
        if (!string.IsNullOrEmpty(SessionToken))
            _deductTimer = new Timer(_ => _ = DeductTimeAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        _app.ExecuteOnMainThread(() =>
        {
            ConnectedTime = DateTime.Now;
            _status = "";
            pipeline.SetupInputCapture(_app.WindowHandle);
        });
    }

    private void OnForceDisconnect(ForceDisconnectData data)
    {
        Console.WriteLine($"[ScreenScene] Force disconnect: {data.Reason} - {data.Message}");
        Leave(data.Message, data.Reason);
    }

    // One minute of the session's play time, through the portal; the session ends when the portal says so
    private async Task DeductTimeAsync()
    {
        var (success, remainingMinutes, shouldDisconnect) = await _api.DeductTimeAsync(SessionToken!);
        if (success) RemainingMinutes = remainingMinutes;
        if (shouldDisconnect) Leave("남은 시간이 없습니다", "time_expired");
    }

    public void Disconnect()
    {
        Leave("연결을 종료했습니다", "user");
    }

    // Ends the session (the portal is told) and shows why, then goes back to the scene it came from
    private void Leave(string message, string reason)
    {
        lock (_leaveLock)
        {
            if (IsDisconnecting) return;
            IsDisconnecting = true;
        }
        _status = message;
        _deductTimer?.Dispose();
        if (!string.IsNullOrEmpty(SessionToken))
            _ = _api.DisconnectAsync(SessionToken, reason);
        _leaveAt = DateTime.UtcNow.AddSeconds(2);
        Console.WriteLine($"[ScreenScene] Leaving: {message}");
        var pipeline = _pipeline;
        _ = Task.Run(() =>
        {
            pipeline?.Disconnect();
            pipeline?.Dispose();
        });
    }

    public void OnRender(float deltaTime)
    {
        if (_leaveAt < DateTime.UtcNow)
        {
            _leaveAt = null;
            _sceneManager.SwitchTo(_returnScene ?? new MainScene(_sceneManager, _app, Guest3.Program.GetGatewayManager()));
            return;
        }

        var frame = Interlocked.Exchange(ref _newFrame, null);
        if (frame != null)
        {
            _texture = _app.UpdateVideoTexture(frame.Data!, frame.Width, frame.Height);
            (_frameWidth, _frameHeight) = (frame.Width, frame.Height);
            frame.Dispose();
        }

        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(viewport.Pos);
        ImGui.SetNextWindowSize(viewport.Size);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, Vector2.Zero);
        ImGui.Begin("Screen", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoBringToFrontOnFocus);
        ImGui.PopStyleVar();

        if (_texture != IntPtr.Zero)
        {
            float scale = Math.Min(viewport.Size.X / _frameWidth, viewport.Size.Y / _frameHeight);
            var size = new Vector2(_frameWidth * scale, _frameHeight * scale);
            var origin = viewport.Pos + (viewport.Size - size) / 2;
            ImGui.SetCursorScreenPos(origin);
            ImGui.Image(_texture, size);
            if (!IsDisconnecting) SendInput(origin, size);
        }

        if (!string.IsNullOrEmpty(_status))
        {
            ImGui.SetCursorScreenPos(viewport.Pos + new Vector2(20, 20));
            ImGui.TextColored(new Vector4(1, 0.6f, 0, 1), _status);
        }

        var stats = _stats;
        if (stats != null && _config.GetBool("UI", "ShowStats", true))
        {
            ImGui.SetCursorScreenPos(viewport.Pos + new Vector2(10, viewport.Size.Y - 70));
            ImGui.Text($"{stats.Resolution} {stats.Codec} | {stats.CurrentFps:F0} fps | {stats.ConnectionSpeed / 1000} kbps | decoded {stats.DecodedFrames}, dropped {stats.DroppedFrames}");
            ImGui.Text($"E2E {stats.E2ELatencyMs:F1} ms (server {stats.ServerLatencyMs:F1}, network {stats.NetworkLatencyMs:F1}, decode {stats.DecodeLatencyMs:F1})");
            ImGui.Text($"FEC parity {stats.FecParityPackets}, lost {stats.FecLostPackets}/{stats.FecTotalPackets} | {ServerName} #{LoginNum} | {RemainingMinutes} min");
        }
        ImGui.End();
    }

    // Mouse over the picture and the keys ImGui reports go to the host as Win32 input packets
    private void SendInput(Vector2 origin, Vector2 size)
    {
        var pipeline = _pipeline!;
        var io = ImGui.GetIO();
        var rel = (io.MousePos - origin) / size;
        if (rel.X >= 0 && rel.Y >= 0 && rel.X <= 1 && rel.Y <= 1)
        {
            if (io.MousePos != _lastMouse)
            {
                _lastMouse = io.MousePos;
                pipeline.SendMouseInput(new MouseInputPacket { X = (int)(rel.X * 65535), Y = (int)(rel.Y * 65535), Flags = MOUSE_MOVE | MOUSE_ABSOLUTE });
            }
            for (int b = 0; b < 3; b++)
            {
                if (ImGui.IsMouseClicked((ImGuiMouseButton)b)) pipeline.SendMouseInput(new MouseInputPacket { Flags = ButtonDown[b] });
                if (ImGui.IsMouseReleased((ImGuiMouseButton)b)) pipeline.SendMouseInput(new MouseInputPacket { Flags = ButtonUp[b] });
            }
            if (io.MouseWheel != 0)
                pipeline.SendMouseInput(new MouseInputPacket { MouseData = (int)(io.MouseWheel * 120), Flags = MOUSE_WHEEL });
        }

        foreach (var (key, vk) in VirtualKeys)
        {
            if (ImGui.IsKeyPressed(key, false)) pipeline.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = vk });
            if (ImGui.IsKeyReleased(key)) pipeline.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = vk, Flags = KEY_UP });
        }
    }

    private static readonly (ImGuiKey Key, ushort Vk)[] VirtualKeys = BuildVirtualKeys();

    private static (ImGuiKey, ushort)[] BuildVirtualKeys()
    {
        var keys = new System.Collections.Generic.List<(ImGuiKey, ushort)>
        {
            (ImGuiKey.Backspace, 0x08), (ImGuiKey.Tab, 0x09), (ImGuiKey.Enter, 0x0D), (ImGuiKey.Escape, 0x1B), (ImGuiKey.Space, 0x20),
            (ImGuiKey.PageUp, 0x21), (ImGuiKey.PageDown, 0x22), (ImGuiKey.End, 0x23), (ImGuiKey.Home, 0x24),
            (ImGuiKey.LeftArrow, 0x25), (ImGuiKey.UpArrow, 0x26), (ImGuiKey.RightArrow, 0x27), (ImGuiKey.DownArrow, 0x28),
            (ImGuiKey.Insert, 0x2D), (ImGuiKey.Delete, 0x2E), (ImGuiKey.LeftShift, 0xA0), (ImGuiKey.RightShift, 0xA1),
            (ImGuiKey.LeftCtrl, 0xA2), (ImGuiKey.RightCtrl, 0xA3), (ImGuiKey.LeftAlt, 0xA4), (ImGuiKey.RightAlt, 0xA5)
        };
        for (int i = 0; i < 10; i++) keys.Add((ImGuiKey._0 + i, (ushort)(0x30 + i)));
        for (int i = 0; i < 26; i++) keys.Add((ImGuiKey.A + i, (ushort)(0x41 + i)));
        for (int i = 0; i < 12; i++) keys.Add((ImGuiKey.F1 + i, (ushort)(0x70 + i)));
        return keys.ToArray();
    }

    public void OnExit()
    {
        if (_gatewayManager != null)
            _gatewayManager.OnForceDisconnect -= OnForceDisconnect;
        Leave("", "user");
        Console.WriteLine("👋 [ScreenScene] Exited");
    }
}
