/*
 * Draws a centered ImGui login form every frame and fills it on entry from a credentials file
 * protected per Windows user. Pressing the button, or Enter while the window has focus, starts
 * LoginAsync without awaiting it. The _isLoggingIn flag disables the button until that attempt
 * fails. A successful web login saves or deletes the stored credentials according to the checkbox,
 * then connects a GatewayManager, starts update monitoring and switches to LobbyScene with the
 * user, token and gateway. Cancel switches to MainScene instead, and any error text is drawn in
 * red on the following frames.
 */
using ImGuiNET;
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Scenes
{
    /// <summary>
    /// 로그인 씬
    /// </summary>
    public class LoginScene : IScene
    {
        /// <summary>
        /// Passed on to whichever scene this one switches to.
        /// </summary>
        private readonly SceneManager _sceneManager;
        private readonly ImGuiApp _app;
        /// <summary>
        /// Bound by ref to the input boxes, so typing edits these fields directly; LoadCredentials
        /// may prefill them on entry.
        /// </summary>
        private string _userId = "";
        private string _password = "";
        /// <summary>
        /// Set by a successful load; after a successful login it decides whether the credentials
        /// file is rewritten or deleted.
        /// </summary>
        private bool _rememberMe;
        /// <summary>
        /// An empty value means no error line is drawn.
        /// </summary>
        private string _errorMessage = "";
        /// <summary>
        /// Set before LoginAsync's first await and cleared only on failure paths; after success it
        /// stays true because the scene is left.
        /// </summary>
        private bool _isLoggingIn;
        private WebApiClient _apiClient;

        // 자격증명 저장 파일 경로
        private const string CredentialsFile = "credentials.dat";

        // ============================================================
        // IScene 구현
        // ============================================================
        public string Name => "LoginScene";
        public bool RequiresContinuousRendering => true;

        // ============================================================
        // 생성자
        // ============================================================
        public LoginScene(SceneManager sceneManager, ImGuiApp app)
        {
            _sceneManager = sceneManager;
            _app = app;
            
            // API 클라이언트 초기화
            _apiClient = new WebApiClient("http://pc.service.example");
        }

        // ============================================================
        // 씬 라이프사이클
        // ============================================================
        public void OnEnter()
        {
            Console.WriteLine("🎬 [LoginScene] Entered");
            // Runs on every entry, but the fields are overwritten only when the file exists and
            // decodes into two parts.
            LoadCredentials();
        }

        public void OnRender(float deltaTime)
        {
            var io = ImGui.GetIO();

            // 윈도우 중앙 배치
            ImGui.SetNextWindowPos(new Vector2(io.DisplaySize.X * 0.5f, io.DisplaySize.Y * 0.5f), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
            ImGui.SetNextWindowSize(new Vector2(400, 300));

            ImGui.Begin("ZalmeTro Login", ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse);

            // 제목
            ImGui.Spacing();
            ImGui.Text("로그인");
            ImGui.Separator();
            ImGui.Spacing();

            // ID 입력
            ImGui.Text("ID:");
            // A width of -1 stretches the input to the window's right edge.
            ImGui.SetNextItemWidth(-1);
            // 100 is the input's maximum buffer size.
            ImGui.InputText("##id", ref _userId, 100);
            ImGui.Spacing();

            // 패스워드 입력
            ImGui.Text("Password:");
            ImGui.SetNextItemWidth(-1);
            ImGui.InputText("##password", ref _password, 100, ImGuiInputTextFlags.Password);
            ImGui.Spacing();

            // 아이디/비밀번호 저장 체크박스
            ImGui.Checkbox("아이디/비밀번호 저장", ref _rememberMe);
            ImGui.Spacing();

            // 에러 메시지
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 0, 0, 1));
                ImGui.TextWrapped(_errorMessage);
                ImGui.PopStyleColor();
                ImGui.Spacing();
            }

            // 로그인 버튼
            ImGui.SetNextItemWidth(-1);
            // While an attempt is pending, a disabled button replaces the clickable one, so
            // further clicks or Enter presses cannot start a second login.
            if (_isLoggingIn)
            {
                ImGui.BeginDisabled();
                ImGui.Button("로그인 중...", new Vector2(-1, 40));
                ImGui.EndDisabled();
            }
            else
            {
                // An async method runs synchronously up to its first await, so LoginAsync sets
                // _isLoggingIn before returning. A held Enter key therefore starts at most one
                // attempt.
                if (ImGui.Button("로그인", new Vector2(-1, 40)) || 
                    (ImGui.IsKeyPressed(ImGuiKey.Enter) && ImGui.IsWindowFocused()))
                {
                    Audio.SoundManager.PlayClick();
                    // The returned task is discarded; LoginAsync catches exceptions from its
                    // awaited steps itself.
                    _ = LoginAsync();
                }
                // Refers to the last submitted item, which is the login button.
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
                }
            }

            ImGui.Spacing();

            // 취소 버튼
            ImGui.SetNextItemWidth(-1);
            if (ImGui.Button("취소", new Vector2(-1, 30)))
            {
                Audio.SoundManager.PlayClick();
                var mainScene = new MainScene(_sceneManager, _app, null);
                _sceneManager.SwitchTo(mainScene);
            }
            if (ImGui.IsItemHovered())
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }

            ImGui.End();
        }

        // ============================================================
        // 로그인 처리
        // ============================================================
        private async System.Threading.Tasks.Task LoginAsync()
        {
            // Whitespace-only input counts as empty. This return leaves _isLoggingIn false, so the
            // user can retry at once.
            if (string.IsNullOrWhiteSpace(_userId) || string.IsNullOrWhiteSpace(_password))
            {
                _errorMessage = "ID와 비밀번호를 입력하세요.";
                return;
            }

            _isLoggingIn = true;
            // Clears any earlier error while the new attempt runs.
            _errorMessage = "";

            try
            {
                Console.WriteLine($"[Login] Attempting login: {_userId}");

                // 1. Web API 로그인
                var response = await _apiClient.LoginAsync(_userId, _password);

                // A null response and a response with Success false both end here; the server's
                // message is shown if one exists, otherwise a generic one.
                if (response == null || !response.Success)
                {
                    _errorMessage = response?.Message ?? "로그인에 실패했습니다.";
                    _isLoggingIn = false;
                    return;
                }

                Console.WriteLine("[Login] Login successful");

                // 2. 자격증명 저장 (로그인 성공 후)
                if (_rememberMe)
                {
                    SaveCredentials();
                }
                else
                {
                    DeleteCredentials();
                }

                // 3. Gateway 연결 및 등록
                Console.WriteLine($"[Login] Connecting to Gateway...");
                
                var gatewayManager = new GatewayManager();
                var gatewayEndpoint = "gateway.service.example";
                var gatewayPort = 17885;

                var connected = await gatewayManager.ConnectAndRegisterAsync(
                    gatewayEndpoint, 
                    gatewayPort, 
                    _userId
                );

                if (!connected)
                {
                    _errorMessage = "게이트웨이 연결에 실패했습니다.";
                    _isLoggingIn = false;
                    // The manager is not handed to the lobby on this path, so it is disposed here.
                    gatewayManager.Dispose();
                    return;
                }

                Console.WriteLine($"[Login] Gateway connected, UniqueId: {gatewayManager.UniqueId}");

                // 4. 자동 업데이트 모니터링 시작
                Guest3.Program.StartUpdateMonitor(gatewayManager);

                // 5. 로비로 이동
                var lobbyScene = new LobbyScene(
                    _sceneManager,
                    _app,
                    response.User,
                    response.Token,
                    gatewayManager
                );
                // The gateway manager now belongs to LobbyScene; this scene keeps no reference to
                // it.
                _sceneManager.SwitchTo(lobbyScene);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Login] Failed: {ex.Message}");
                // Catches failures from the web call, the gateway connection or the scene setup,
                // and re-enables the button.
                _errorMessage = $"로그인 실패: {ex.Message}";
                _isLoggingIn = false;
            }
        }

        // ============================================================
        // 자격증명 저장/로드 (DPAPI, Base64)
        // ============================================================
        private void SaveCredentials()
        {
            try
            {
                // LoadCredentials splits at the first '|', so the password may itself contain '|'.
                // For example, "kim|a|b" loads as the ID "kim" and the password "a|b".
                var data = $"{_userId}|{_password}";
                // With CurrentUser scope, only the same Windows user account can unprotect the
                // bytes. Base64 turns them into text for the file.
                var encoded = Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser));
                // The relative path resolves against the process's current working directory.
                File.WriteAllText(CredentialsFile, encoded);
                Console.WriteLine("[LoginScene] Credentials saved");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoginScene] Failed to save credentials: {ex.Message}");
            }
        }

        private void LoadCredentials()
        {
            try
            {
                if (File.Exists(CredentialsFile))
                {
                    var encoded = File.ReadAllText(CredentialsFile);
                    // Reverses SaveCredentials. A bad Base64 string or a failed Unprotect throws
                    // into the catch below and leaves the fields unchanged.
                    var data = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, DataProtectionScope.CurrentUser));
                    var parts = data.Split('|', 2);
                    // Data without a separator is ignored, and the form stays as it was.
                    if (parts.Length == 2)
                    {
                        _userId = parts[0];
                        _password = parts[1];
                        _rememberMe = true;
                        Console.WriteLine("[LoginScene] Credentials loaded");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoginScene] Failed to load credentials: {ex.Message}");
            }
        }

        private void DeleteCredentials()
        {
            try
            {
                // When no file exists there is nothing to do, so no message is logged.
                if (File.Exists(CredentialsFile))
                {
                    File.Delete(CredentialsFile);
                    Console.WriteLine("[LoginScene] Credentials deleted");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoginScene] Failed to delete credentials: {ex.Message}");
            }
        }

        public void OnExit()
        {
            Console.WriteLine("👋 [LoginScene] Exited");
        }

        public void Dispose()
        {
            // Only the API client is disposed here; the gateway manager from a successful login is
            // owned by LobbyScene.
            _apiClient?.Dispose();
        }
    }
}
