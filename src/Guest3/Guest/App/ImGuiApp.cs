using System;
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using ImGuiNET;
using SDL;
using static SDL.SDL3;

namespace ZalmeTro.Guest.App;

/// <summary>
/// The window: SDL3 window and renderer, SDL events fed to ImGui, ImGui's draw lists drawn with SDL_RenderGeometryRaw
/// </summary>
public unsafe partial class ImGuiApp
{
    private readonly ConcurrentQueue<Action> _mainThreadActions = new();
    private readonly string _title;
    private readonly int _width;
    private readonly int _height;
    private SDL_Window* _window;
    private SDL_Renderer* _renderer;
    private SDL_Texture* _fontTexture;
    private SDL_Texture* _videoTexture;
    private int _videoWidth;
    private int _videoHeight;
    private SDL_FColor[] _colors = new SDL_FColor[4096];
    private SDL_Cursor* _sdlCursor;
    private ImGuiMouseCursor _lastMouseCursor = ImGuiMouseCursor.COUNT;
    private bool _running;

    public SceneManager SceneManager { get; } = new();

    /// <summary>
    /// Win32 HWND on Windows, the SDL_Window pointer elsewhere
    /// </summary>
    public IntPtr WindowHandle { get; private set; }

    public ImGuiApp(string title = "ZalmeTro Guest3", int width = 1280, int height = 720)
    {
        _title = title;
        _width = width;
        _height = height;
    }

    public void Run(IScene firstScene)
    {
        if (!SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
            throw new InvalidOperationException($"SDL_Init failed: {SDL_GetError()}");

        SDL_Window* window;
        SDL_Renderer* renderer;
        if (!SDL_CreateWindowAndRenderer(_title, _width, _height, SDL_WindowFlags.SDL_WINDOW_RESIZABLE, &window, &renderer))
            throw new InvalidOperationException($"SDL_CreateWindowAndRenderer failed: {SDL_GetError()}");
        _window = window;
        _renderer = renderer;
        SDL_SetRenderVSync(_renderer, 1);
        WindowHandle = OperatingSystem.IsWindows()
            ? SDL_GetPointerProperty(SDL_GetWindowProperties(_window), SDL_PROP_WINDOW_WIN32_HWND_POINTER, IntPtr.Zero)
            : (IntPtr)_window;
        SDL_StartTextInput(_window);
        Console.WriteLine($"[ImGuiApp] Window {_width}x{_height}, renderer {SDL_GetRendererName(_renderer)}");

        ImGui.CreateContext();
        var io = ImGui.GetIO();
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset | ImGuiBackendFlags.HasMouseCursors;
        ImGui.StyleColorsDark();

        // The scenes' labels are Korean
        var font = OperatingSystem.IsWindows() ? @"C:\Windows\Fonts\malgun.ttf" : "/usr/share/fonts/truetype/nanum/NanumGothic.ttf";
        if (File.Exists(font))
            io.Fonts.AddFontFromFileTTF(font, 16f, null, io.Fonts.GetGlyphRangesKorean());

        io.Fonts.GetTexDataAsRGBA32(out byte* pixels, out int fontWidth, out int fontHeight);
        // ABGR8888 is packed little-endian: bytes R, G, B, A
        _fontTexture = SDL_CreateTexture(_renderer, SDL_PixelFormat.SDL_PIXELFORMAT_ABGR8888, SDL_TextureAccess.SDL_TEXTUREACCESS_STATIC, fontWidth, fontHeight);
        SDL_UpdateTexture(_fontTexture, null, (IntPtr)pixels, fontWidth * 4);
        SDL_SetTextureBlendMode(_fontTexture, SDL_BlendMode.SDL_BLENDMODE_BLEND);
        io.Fonts.SetTexID((IntPtr)_fontTexture);
        io.Fonts.ClearTexData();

        SceneManager.SwitchTo(firstScene);

        ulong last = SDL_GetTicksNS();
        _running = true;
        while (_running)
        {
            SDL_Event e;
            bool hasEvent = SceneManager.CurrentScene?.RequiresContinuousRendering == false
                ? SDL_WaitEventTimeout(&e, 100)
                : SDL_PollEvent(&e);
            for (; hasEvent; hasEvent = SDL_PollEvent(&e))
                HandleEvent(io, &e);
            if (!_running)
                break;

            while (_mainThreadActions.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception ex) { Console.WriteLine($"[ImGuiApp] Main thread action failed: {ex.Message}"); }
            }

            ulong now = SDL_GetTicksNS();
            float deltaTime = Math.Max((now - last) / 1e9f, 1e-4f);
            last = now;
            int w, h;
            SDL_GetWindowSize(_window, &w, &h);
            io.DisplaySize = new Vector2(w, h);
            io.DeltaTime = deltaTime;

            ImGui.NewFrame();
            SceneManager.CurrentScene?.OnRender(deltaTime);
            ImGui.Render();

            SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
            SDL_RenderClear(_renderer);
            RenderDrawData(ImGui.GetDrawData());
            SDL_RenderPresent(_renderer);
            UpdateCursor();
        }

        Console.WriteLine("[ImGuiApp] Closing");
        SceneManager.CurrentScene?.OnExit();
        if (_videoTexture != null)
            SDL_DestroyTexture(_videoTexture);
        SDL_DestroyTexture(_fontTexture);
        ImGui.DestroyContext();
        SDL_DestroyRenderer(_renderer);
        SDL_DestroyWindow(_window);
        SDL_Quit();
    }

    public void SetWindowTitle(string title)
    {
        ExecuteOnMainThread(() => SDL_SetWindowTitle(_window, title));
    }

    public void ShowWindowFromTray()
    {
        ExecuteOnMainThread(() =>
        {
            SDL_ShowWindow(_window);
            SDL_RestoreWindow(_window);
            SDL_RaiseWindow(_window);
            Console.WriteLine("[ImGuiApp] Window shown");
        });
    }

    public void ExecuteOnMainThread(Action action)
    {
        _mainThreadActions.Enqueue(action);
    }

    /// <summary>
    /// Uploads a BGRA frame into the video texture (made again when the size changes); returns its id for ImGui.Image
    /// </summary>
    public IntPtr UpdateVideoTexture(byte[] bgra, int width, int height)
    {
        if (_videoTexture == null || width != _videoWidth || height != _videoHeight)
        {
            if (_videoTexture != null)
                SDL_DestroyTexture(_videoTexture);
            // ARGB8888 is packed little-endian: bytes B, G, R, A
            _videoTexture = SDL_CreateTexture(_renderer, SDL_PixelFormat.SDL_PIXELFORMAT_ARGB8888, SDL_TextureAccess.SDL_TEXTUREACCESS_STREAMING, width, height);
            SDL_SetTextureBlendMode(_videoTexture, SDL_BlendMode.SDL_BLENDMODE_NONE);
            _videoWidth = width;
            _videoHeight = height;
            Console.WriteLine($"[ImGuiApp] Video texture {width}x{height}");
        }
        fixed (byte* p = bgra)
            SDL_UpdateTexture(_videoTexture, null, (IntPtr)p, width * 4);
        return (IntPtr)_videoTexture;
    }

    private void HandleEvent(ImGuiIOPtr io, SDL_Event* e)
    {
        switch (e->Type)
        {
            case SDL_EventType.SDL_EVENT_QUIT:
            case SDL_EventType.SDL_EVENT_WINDOW_CLOSE_REQUESTED:
                _running = false;
                break;
            case SDL_EventType.SDL_EVENT_MOUSE_MOTION:
                io.AddMousePosEvent(e->motion.x, e->motion.y);
                break;
            case SDL_EventType.SDL_EVENT_WINDOW_MOUSE_LEAVE:
                io.AddMousePosEvent(-float.MaxValue, -float.MaxValue);
                break;
            case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN:
            case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_UP:
                int button = e->button.Button switch
                {
                    SDLButton.SDL_BUTTON_LEFT => 0,
                    SDLButton.SDL_BUTTON_RIGHT => 1,
                    SDLButton.SDL_BUTTON_MIDDLE => 2,
                    _ => -1
                };
                if (button >= 0)
                    io.AddMouseButtonEvent(button, e->button.down);
                break;
            case SDL_EventType.SDL_EVENT_MOUSE_WHEEL:
                io.AddMouseWheelEvent(-e->wheel.x, e->wheel.y);
                break;
            case SDL_EventType.SDL_EVENT_KEY_DOWN:
            case SDL_EventType.SDL_EVENT_KEY_UP:
                var mod = e->key.mod;
                io.AddKeyEvent(ImGuiKey.ImGuiMod_Ctrl, (mod & SDL_Keymod.SDL_KMOD_CTRL) != 0);
                io.AddKeyEvent(ImGuiKey.ImGuiMod_Shift, (mod & SDL_Keymod.SDL_KMOD_SHIFT) != 0);
                io.AddKeyEvent(ImGuiKey.ImGuiMod_Alt, (mod & SDL_Keymod.SDL_KMOD_ALT) != 0);
                io.AddKeyEvent(ImGuiKey.ImGuiMod_Super, (mod & SDL_Keymod.SDL_KMOD_GUI) != 0);
                var key = MapKey(e->key.key);
                if (key != ImGuiKey.None)
                    io.AddKeyEvent(key, e->key.down);
                break;
            case SDL_EventType.SDL_EVENT_TEXT_INPUT:
                io.AddInputCharactersUTF8(e->text.GetText());
                break;
            case SDL_EventType.SDL_EVENT_WINDOW_FOCUS_GAINED:
            case SDL_EventType.SDL_EVENT_WINDOW_FOCUS_LOST:
                io.AddFocusEvent(e->Type == SDL_EventType.SDL_EVENT_WINDOW_FOCUS_GAINED);
                break;
        }
    }

    private static ImGuiKey MapKey(SDL_Keycode k) => k switch
    {
        >= SDL_Keycode.SDLK_A and <= SDL_Keycode.SDLK_Z => ImGuiKey.A + (int)(k - SDL_Keycode.SDLK_A),
        >= SDL_Keycode.SDLK_0 and <= SDL_Keycode.SDLK_9 => ImGuiKey._0 + (int)(k - SDL_Keycode.SDLK_0),
        >= SDL_Keycode.SDLK_F1 and <= SDL_Keycode.SDLK_F12 => ImGuiKey.F1 + (int)(k - SDL_Keycode.SDLK_F1),
        // LCTRL, LSHIFT, LALT, LGUI, RCTRL, RSHIFT, RALT, RGUI: the same order as ImGui's
        >= SDL_Keycode.SDLK_LCTRL and <= SDL_Keycode.SDLK_RGUI => ImGuiKey.LeftCtrl + (int)(k - SDL_Keycode.SDLK_LCTRL),
        SDL_Keycode.SDLK_TAB => ImGuiKey.Tab,
        SDL_Keycode.SDLK_LEFT => ImGuiKey.LeftArrow,
        SDL_Keycode.SDLK_RIGHT => ImGuiKey.RightArrow,
        SDL_Keycode.SDLK_UP => ImGuiKey.UpArrow,
        SDL_Keycode.SDLK_DOWN => ImGuiKey.DownArrow,
        SDL_Keycode.SDLK_PAGEUP => ImGuiKey.PageUp,
        SDL_Keycode.SDLK_PAGEDOWN => ImGuiKey.PageDown,
        SDL_Keycode.SDLK_HOME => ImGuiKey.Home,
        SDL_Keycode.SDLK_END => ImGuiKey.End,
        SDL_Keycode.SDLK_INSERT => ImGuiKey.Insert,
        SDL_Keycode.SDLK_DELETE => ImGuiKey.Delete,
        SDL_Keycode.SDLK_BACKSPACE => ImGuiKey.Backspace,
        SDL_Keycode.SDLK_SPACE => ImGuiKey.Space,
        SDL_Keycode.SDLK_RETURN => ImGuiKey.Enter,
        SDL_Keycode.SDLK_KP_ENTER => ImGuiKey.KeypadEnter,
        SDL_Keycode.SDLK_ESCAPE => ImGuiKey.Escape,
        _ => ImGuiKey.None
    };

    private void RenderDrawData(ImDrawDataPtr drawData)
    {
        var clipOffset = drawData.DisplayPos;
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            var list = drawData.CmdListsRange[n];
            var vertices = (ImDrawVert*)list.VtxBuffer.Data;
            int vertexCount = list.VtxBuffer.Size;
            if (_colors.Length < vertexCount)
                _colors = new SDL_FColor[vertexCount * 2];
            // ImGui's colours are packed 0xAABBGGRR
            for (int i = 0; i < vertexCount; i++)
            {
                uint c = vertices[i].col;
                _colors[i] = new SDL_FColor { r = (c & 0xFF) / 255f, g = (c >> 8 & 0xFF) / 255f, b = (c >> 16 & 0xFF) / 255f, a = (c >> 24) / 255f };
            }

            fixed (SDL_FColor* colors = _colors)
            {
                for (int i = 0; i < list.CmdBuffer.Size; i++)
                {
                    var cmd = list.CmdBuffer[i];
                    var clip = cmd.ClipRect;
                    var rect = new SDL_Rect
                    {
                        x = (int)(clip.X - clipOffset.X),
                        y = (int)(clip.Y - clipOffset.Y),
                        w = (int)(clip.Z - clip.X),
                        h = (int)(clip.W - clip.Y)
                    };
                    if (rect.w <= 0 || rect.h <= 0)
                        continue;
                    SDL_SetRenderClipRect(_renderer, &rect);

                    var v = vertices + cmd.VtxOffset;
                    SDL_RenderGeometryRaw(_renderer, (SDL_Texture*)cmd.TextureId,
                        (float*)&v->pos, sizeof(ImDrawVert),
                        colors + cmd.VtxOffset, sizeof(SDL_FColor),
                        (float*)&v->uv, sizeof(ImDrawVert),
                        vertexCount - (int)cmd.VtxOffset,
                        list.IdxBuffer.Data + (int)cmd.IdxOffset * sizeof(ushort), (int)cmd.ElemCount, sizeof(ushort));
                }
            }
        }
        SDL_SetRenderClipRect(_renderer, null);
    }

    private void UpdateCursor()
    {
        // The server's cursor while streaming (CursorSync), else the one ImGui asks for
        if (OperatingSystem.IsWindows() && _currentCursor != IntPtr.Zero)
        {
            SetCursor(_currentCursor);
            return;
        }
        var shape = ImGui.GetMouseCursor();
        if (shape == _lastMouseCursor)
            return;
        _lastMouseCursor = shape;
        var old = _sdlCursor;
        _sdlCursor = SDL_CreateSystemCursor(shape switch
        {
            ImGuiMouseCursor.TextInput => SDL_SystemCursor.SDL_SYSTEM_CURSOR_TEXT,
            ImGuiMouseCursor.Hand => SDL_SystemCursor.SDL_SYSTEM_CURSOR_POINTER,
            _ => SDL_SystemCursor.SDL_SYSTEM_CURSOR_DEFAULT
        });
        SDL_SetCursor(_sdlCursor);
        if (old != null)
            SDL_DestroyCursor(old);
    }
}
