/*
 * Receives a remote desktop stream on the guest side. A TCP connection carries control, cursor,
 * clipboard and time-sync packets. Video arrives either as TCP Screen packets decoded on the spot,
 * or through a UDP+FEC transport whose frames are queued, pulled by a decoder thread and passed as
 * decoded frames to a converter thread that raises OnFrameReady. Initialize must run first to
 * build the decoder, the audio player and both worker threads; ConnectAsync then sets up the video
 * transport, authenticates, waits for the server's answer and starts the time-sync, watchdog and
 * statistics loops. Shared flags (_isReceiving, _decoderReinitializing, _waitingForKeyframe) gate
 * these paths, so a resolution change or hardware switch can drop stale frames until a fresh
 * keyframe arrives.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Network.Protocol;
using ZalmeTro.Guest.Input;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Rendering;

/// <summary>
/// Work reaches this instance from several threads: TCP packet callbacks, the transport's frame
/// callback, the decoder thread, the converter thread, two timers and the stats task. Counters and
/// flags are plain fields shared between them; the two queues are concurrent collections and the
/// two running flags are volatile.
/// </summary>
public sealed class RenderingPipeline : IDisposable
{
    private readonly TcpConnection _connection;
    /// <summary>
    /// Null until Initialize creates it through HardwareDecoderFactory, and replaced wholesale by
    /// SetHardwareAcceleration. Width, Height and both stats snapshots read it directly.
    /// </summary>
    private IVideoDecoder _decoder;
    private readonly UdpInputClient _udpInput;
    /// <summary>
    /// Holds a KcpFecTransport only in UDP+FEC mode. It stays null in TCP mode, where video comes
    /// in as Screen packets through HandlePacketReceived instead.
    /// </summary>
    private ZalmeTro.Guest.Network.IVideoTransport _videoTransport;
    private bool _useUdpFec = true;  // 초기값: UDP
    /// <summary>
    /// InitializeVideoTransport reads this to pick the transport, and resets it to 0 when UDP+FEC
    /// cannot start. DecodeFramePacket skips the 16-byte timing header when it equals 2.
    /// </summary>
    private int _videoProtocol = 1;  // 0=TCP, 1=UDP+FEC
    private string _codecName;
    private bool _useGpuPipe;
    /// <summary>
    /// Kept from ConnectAsync so SwitchVideoTransport can later rebuild the UDP+FEC transport
    /// against the same server.
    /// </summary>
    private string _serverHost = null;  // UDP server IP for hole punch

    /// <summary>
    /// These are static, so the last text written to the local clipboard from a server packet, and
    /// the time it was written, are shared by every pipeline instance.
    /// </summary>
    public static string LastClipboardSetText => _lastClipboardSetText;
    public static DateTime LastClipboardSetTime => _lastClipboardSetTime;
    private static string _lastClipboardSetText = "";
    private static DateTime _lastClipboardSetTime = DateTime.MinValue;
    /// <summary>
    /// Set on a resolution change or a hardware switch. While true, HandleVideoFrame discards
    /// non-keyframes and DecodeFramePacket discards everything it dequeues. It is cleared by a
    /// keyframe passing through HandleVideoFrame, or by the finally block of
    /// SetHardwareAcceleration.
    /// </summary>
    private bool _decoderReinitializing = false;  // Guest-side only flag
    /// <summary>
    /// Set together with the reinit flag on a resolution change. While true, only a frame that
    /// starts with an SPS NAL unit is let through.
    /// </summary>
    private bool _waitingForKeyframe = false;
    /// <summary>
    /// DateTime.MinValue means no resolution change is pending. HandleFrameDecoded measures
    /// recovery time from this value and then resets it.
    /// </summary>
    private DateTime _resolutionChangeStartTime = DateTime.MinValue;

    private ID3D11Device _d3d11Device;
    public TcpConnection TcpConnection => _connection;
    /// <summary>
    /// Null until SetupInputCapture runs, so the null-conditional calls silently ignore cursor
    /// packets that arrive earlier.
    /// </summary>
    private CursorSync _cursorSync;
    private ClipboardMonitor _clipboardMonitor;

    public ClipboardMonitor ClipboardMonitor => _clipboardMonitor;
    public event Action<List<string>> OnClipboardFileNotification;
    public event Action<int, long> OnClipboardPasteComplete;

    /// <summary>
    /// The main gate for the session. False makes HandlePacketReceived drop non-control packets,
    /// makes HandleFrameDecoded dispose decoded frames, ends the stats loop and keeps the watchdog
    /// quiet.
    /// </summary>
    private bool _isReceiving = false;
    /// <summary>
    /// The per-window counters (_packetsReceived, _framesDecoded, _bytesReceived,
    /// _framesInLastSecond, _bytesInLastSecond) are zeroed after each stats tick. The _total
    /// counters span the whole connection and are reset only by ConnectAsync and
    /// ReinitializeDecoderAsync.
    /// </summary>
    private int _packetsReceived = 0;
    private int _framesDecoded = 0;
    private bool _firstFrameDecoded = false;
    private long _bytesReceived = 0;
    private int _totalFramesReceived = 0;
    private int _totalFramesDecoded = 0;
    private int _totalFramesDropped = 0;
    private long _totalBytesReceived = 0;
    private int _totalPacketsReceived = 0;
    private int _framesInLastSecond = 0;
    private long _bytesInLastSecond = 0;
    private DateTime _lastStatsTime = DateTime.UtcNow;
    private DateTime _connectionStartTime = DateTime.UtcNow;
    /// <summary>
    /// The latest ServerInfo that deserialized; each new one overwrites it.
    /// </summary>
    private ServerInfo? _serverInfo = null;
    /// <summary>
    /// Counts every deserialized ServerInfo. Every hundredth one triggers a D3D11 device creation
    /// retry while no device exists.
    /// </summary>
    private int _serverInfoCount = 0;  // Debug: ServerInfo 수신 카운터
    private int _targetOutputWidth = 0;   // Client-requested output size
    private int _targetOutputHeight = 0;
    /// <summary>
    /// A copy of the TimeSync offset taken after each TimeSync response, and zeroed on connect and
    /// on disconnect. Here it is only logged; the latency math calls TimeSync directly.
    /// </summary>
    private long _serverTimeOffset = 0;  // Server time - Client time offset
    private double _currentE2ELatencyMs = 0;  // Current End-to-End latency
    /// <summary>
    /// Holds the first 8-byte header value of the latest TCP Screen packet. It is passed to the
    /// decoder with the frame so HandleFrameDecoded can measure end-to-end latency; 0 means the
    /// packet had no header.
    /// </summary>
    private long _currentCaptureUtcTicks = 0;  // captureUtcTicks for E2E latency
    private System.Threading.Timer _timeSyncTimer;  // Periodic TimeSync timer
    private readonly System.Collections.Concurrent.ConcurrentQueue<VideoFramePacket>
        _frameQueue = new(); // 스마트 드롭 지원 위해 ConcurrentQueue 유지 (쓰레드 세이프)
    /// <summary>
    /// Replaced on every ServerInfo and grown by DecodeFramePacket. It can be longer than the frame
    /// it holds, so decodes pass an explicit length rather than the array length.
    /// </summary>
    private byte[] _frameBuffer;  // Reusable frame buffer (resolution-based)

    // Latency measurement
    private double _currentServerLatencyMs = 0;     // capture → server send
    private double _currentNetworkLatencyMs = 0;    // server send → client receive
    private double _currentDecodeLatencyMs = 0;     // DecodePacket 완료까지 걸린 시간
    private double _currentRenderLatencyMs = 0;

    // Audio player
    private ZalmeTro.Guest.Audio.AudioPlayer _audioPlayer;
    
    // Decoder thread (PULL model)
    private Thread _decoderThread;
    /// <summary>
    /// Volatile so the decoder thread sees a stop request. Only Dispose clears it.
    /// </summary>
    private volatile bool _decoderThreadRunning = false;
    /// <summary>
    /// Signalled once per enqueued packet. Because it is an AutoResetEvent, several Set calls made
    /// before one wait release that wait only once, which is why DecoderThreadProc also polls.
    /// </summary>
    private AutoResetEvent _frameAvailable = new(false);
    private VideoFramePacket? _pendingIdrFrame = null;
    /// <summary>
    /// _framesIn counts packets that pass the stale check in DecodeFramePacket; _framesOut counts
    /// successful decodes. DecoderThreadProc blocks on the event only while the two are equal.
    /// </summary>
    private int _framesIn = 0;
    private int _framesOut = 0;
    /// <summary>
    /// A snapshot of _frameQueue.Count, refreshed by both the producer and the decoder thread.
    /// </summary>
    private int _queuedFrames = 0;
    
    // Converter thread (Parsec-style: offload BGRA conversion from MainWindow)
    private Thread _converterThread;
    /// <summary>
    /// Volatile so the converter thread sees the stop request that Disconnect makes.
    /// </summary>
    private volatile bool _converterThreadRunning = false;
    /// <summary>
    /// Passes decoded frames from HandleFrameDecoded to ConverterThreadProc, which raises
    /// OnFrameReady on its own thread.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentQueue<DecodedVideoFrame> _converterQueue = new();
    private AutoResetEvent _converterEvent = new(false);
    
    // Queue limits and latency dropping
    private const int MAX_QUEUE_SIZE = 3;  // Maximum frames in queue
    /// <summary>
    /// Used by DecodeFramePacket: a non-keyframe that has waited longer than this is dropped if a
    /// keyframe is also queued.
    /// </summary>
    private const long MAX_QUEUE_LATENCY_MS = 100;  // Drop frames older than 100ms
    /// <summary>
    /// Counts P-frames removed by the smart drop in HandleVideoFrame. _droppedFramesByLatency
    /// counts those removed by the queue-delay check in DecodeFramePacket.
    /// </summary>
    private int _droppedFramesByQueue = 0;
    private int _droppedFramesByLatency = 0;
    private uint _lastVideoFrameNumber = 0;  // 마지막 비디오 프레임 번호
    
    // ==================== 오래된 프레임 강제 드롭 ====================
    private const double MAX_ACCEPTABLE_LATENCY_MS = 100.0;  // 100ms 이상 오래된 프레임은 강제 드롭
    /// <summary>
    /// Counts frames dropped by the end-to-end latency check in HandleFrameDecoded.
    /// </summary>
    private int _droppedFramesOld = 0;
    private bool _previousFrameDroppedOld;  // a late frame is never dropped right after another
    
    // ==================== 디코더 오류 시 자동 IDR 요청 (Parsec 스타일) ====================
    private int _consecutiveDecodeFailures = 0;
    private const int MAX_DECODE_FAILURES = 3;
    
    /// <summary>
    /// Refreshed by each decoded frame, by each skipped frame the UDP+FEC transport reports, and by
    /// each watchdog request. CheckFrameTimeout measures elapsed time from it.
    /// </summary>
    private DateTime _lastFrameReceivedTime = DateTime.MinValue;  // Frame freeze 감지용
    private const int FRAME_WATCHDOG_TIMEOUT_MS = 60000;  // 60초 after no frames
    private System.Threading.Timer _frameWatchdogTimer;
    /// <summary>
    /// Set in ConnectAsync and cleared in Disconnect, so the timer callback does nothing between
    /// sessions.
    /// </summary>
    private bool _watchdogEnabled = false;  // Watchdog 타이머 활성화 플래그
    
    /// <summary>
    /// Only records the choice. The transport changes the next time InitializeVideoTransport runs,
    /// through ConnectAsync or SwitchVideoTransport.
    /// </summary>
    public void SetVideoProtocol(int videoProtocol)
    {
        _videoProtocol = videoProtocol;
        _useUdpFec = videoProtocol != 0;  // _useUdpFec는 하위 호환용
    }

    /// <summary>
    /// These read straight from the decoder, so they throw a null reference before Initialize has
    /// created it.
    /// </summary>
    public int Width => _decoder.Width;
    public int Height => _decoder.Height;
    public bool IsConnected => _connection.IsConnected;
    /// <summary>
    /// The same connection object as TcpConnection, exposed under a second name.
    /// </summary>
    public TcpConnection TcpClient => _connection;  // Expose TCP connection for InputForwarder

    // Frame ready event (now fires in converter thread)
    public event Action<DecodedVideoFrame> OnFrameReady;
    public event Action<string> OnError;
    public event Action<RenderingStats> OnStatsUpdated;
    public event Action<DetailedStats> OnDetailedStats;
    public event Action<ServerInfo> OnServerInfoReceived;
    public event Action OnConnected;
    public event Action OnDisconnected;

    /// <summary>
    /// Only stores settings and wires the connection events; Initialize builds the decoder, the
    /// audio player and the threads. The protocol starts as 1 (UDP+FEC) when useUdpFec is true and
    /// 0 (TCP) otherwise.
    /// </summary>
    public RenderingPipeline(string codecName = "hevc", bool useGpuPipe = false, bool useUdpFec = true)
    {
        _codecName = codecName;
        _useGpuPipe = useGpuPipe;
        _useUdpFec = useUdpFec;
        // 하위호환: useUdpFec 값으로 videoProtocol 초기화
        _videoProtocol = useUdpFec ? 1 : 0;
        
        _connection = new TcpConnection();
        _decoder = null!;  // Initialize() 후 생성됨
        _udpInput = new UdpInputClient();

        // Wire up UDP audio receiver
        _udpInput.OnAudioReceived += (audioData) =>
        {
            // Audio arrives over the UDP input client. Packets are dropped silently when the
            // player failed to initialize and is null.
            _audioPlayer?.ProcessAudioPacket(audioData);
        };
        
        // TcpConnection → RenderingPipeline 이벤트 핸들러
        _connection.OnPacketReceived += HandlePacketReceived;
        // Clearing _isReceiving on TCP loss ends the stats loop, keeps the watchdog from firing
        // and makes HandleFrameDecoded dispose further frames, all before OnDisconnected is
        // raised.
        _connection.OnDisconnected += () =>
        {
            _isReceiving = false;  // 수신 중단
            Console.WriteLine("[PIPELINE] TCP disconnected");
            
            // MainWindow에게 연결 끊김을 알림 (자동 재연결 UI 띄우기)
            OnDisconnected?.Invoke();
        };
        _connection.OnError += (err) => OnError?.Invoke($"Connection: {err}");
        _connection.OnDiagnostic += (diag) => Console.WriteLine($"[WARN] Network assembler: {diag}");
    }

    /// <summary>
    /// Must run before ConnectAsync. It chooses a D3D11 device: the caller's, or a new hardware
    /// device when the GPU pipe is requested and none exists. It then builds and initializes the
    /// decoder, tries the audio player, and starts the decoder and converter threads. It returns
    /// false if the decoder cannot initialize or anything throws; audio and device failures are
    /// only logged.
    /// </summary>
    public bool Initialize(ID3D11Device? externalDevice = null)
    {
        try
        {
            Console.WriteLine("=== Initializing Rendering Pipeline ===");

            // Use external D3D11 device if provided (Zero-Copy)
            if (externalDevice != null)
            {
                _d3d11Device = externalDevice;
                Console.WriteLine("✅ Using external D3D11 device (Zero-Copy)");
            }
            else if (_useGpuPipe && _d3d11Device == null)
            {
                // Fallback: Create own device (old path)
                try
                {
                    // Failure here does not stop initialization. _d3d11Device stays null, the
                    // factory receives null, and HandlePacketReceived retries device creation
                    // later on ServerInfo packets.
                    var result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                        null,
                        Vortice.Direct3D.DriverType.Hardware,
                        Vortice.Direct3D11.DeviceCreationFlags.None,
                        null,
                        out _d3d11Device);

                    if (result.Success && _d3d11Device != null)
                    {
                        Console.WriteLine("✅ D3D11 device created for NVDEC");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Failed to create D3D11 device: {ex.Message}");
                }
            }

            // Create decoder using factory (CPU or GPU version)
            Console.WriteLine($"[PIPELINE] Creating decoder: codec={_codecName}, useGpuPipe={_useGpuPipe}, externalDevice={(_d3d11Device != null ? "exists" : "null")}");
            // Handlers are attached before Initialize, so any error or log the decoder raises
            // during its own initialization reaches the pipeline's subscribers.
            _decoder = HardwareDecoderFactory.CreateDecoder(_codecName, _useGpuPipe, _d3d11Device);

            _decoder.OnFrameDecoded += HandleFrameDecoded;
            _decoder.OnError += (err) => OnError?.Invoke($"Decoder: {err}");
            _decoder.OnLog += (log) => Console.WriteLine(log);

            if (!_decoder.Initialize())
            {
                var msg = "Failed to initialize decoder";
                Console.WriteLine($"❌ [PIPELINE] {msg}");
                OnError?.Invoke(msg);
                return false;
            }

            // If using GPU pipeline with external device, set it AFTER Initialize
            if (_d3d11Device != null)
            {
                _decoder.SetD3D11Device(_d3d11Device);
            }

            // Initialize audio player (UDP mode - connection will happen in ConnectAsync)
            try
            {
                _audioPlayer = new ZalmeTro.Guest.Audio.AudioPlayer();
                if (_audioPlayer.Initialize())
                {
                    Console.WriteLine("✅ Audio player initialized (UDP mode)");
                }
                else
                {
                    Console.WriteLine("⚠️ Audio player initialization failed (disabled)");
                    // A null player disables audio throughout, through the null-conditional calls
                    // in the UDP audio handler, ConnectAsync, SetAudioEnabled, Disconnect and
                    // Dispose.
                    _audioPlayer = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Audio player exception: {ex.Message} (disabled)");
                _audioPlayer?.Dispose();
                _audioPlayer = null;
            }

            // Start decoder thread (PULL model)
            _decoderThreadRunning = true;
            // Both worker threads are background threads, so they do not keep the process alive.
            // The decoder thread runs at AboveNormal priority and the converter at Normal.
            _decoderThread = new Thread(DecoderThreadProc)
            {
                Name = "VideoDecoder",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _decoderThread.Start();
            Console.WriteLine("✅ Decoder thread started (Pull model)");

            // Start converter thread (Parsec-style)
            _converterThreadRunning = true;
            _converterThread = new Thread(ConverterThreadProc)
            {
                Name = "VideoConverter",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _converterThread.Start();
            Console.WriteLine("✅ Converter thread started (Parsec-style)");

            Console.WriteLine("✅ Pipeline initialized");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [PIPELINE] Initialize() exception: {ex.GetType().Name}");
            Console.WriteLine($"❌ [PIPELINE] Message: {ex.Message}");
            Console.WriteLine($"❌ [PIPELINE] StackTrace: {ex.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// The steps run in a fixed order: TCP connect under a 3 s cancellation, video transport setup,
    /// counter reset with _isReceiving raised, authentication, UDP input connect and ping, then a
    /// poll for the server's AuthResponse. Audio, time sync, the timers and the stats loop start
    /// only after Accept. Any failing step returns false with _isReceiving false.
    /// </summary>
    public async Task<bool> ConnectAsync(string host, int port, string? sessionToken = null)
    {
        Console.WriteLine($"═══════════════════════════════════════════════════");
        Console.WriteLine($"🔌 [PIPELINE] ConnectAsync to {host}:{port}");
        Console.WriteLine($"═══════════════════════════════════════════════════");

        // Reset TimeSync for new connection
        TimeSync.Reset();
        // Cleared together with TimeSync so no value from a previous server's clock is carried
        // into the new session before its first TimeSync response.
        _serverTimeOffset = 0;

        Console.WriteLine($"📡 [PIPELINE] Calling TcpConnection.ConnectAsync...");
        
        // 3-second timeout for connection
        using var cts = new System.Threading.CancellationTokenSource(3000);  // 3 seconds
        try
        {
            var connected = await _connection.ConnectAsync(host, port, cts.Token);
            if (!connected)
            {
                OnError?.Invoke("Connection failed");
                Console.WriteLine("❌ [PIPELINE] TCP connection failed");
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            OnError?.Invoke("Connection timeout (1s)");
            Console.WriteLine("⏱️ [PIPELINE] TCP connection timeout (1 second)");
            return false;
        }

        Console.WriteLine($"✅ [PIPELINE] TCP connection established");

        // Save server host for video transport init
        _serverHost = host;
        
        // Video transport based on VideoProtocol (MUST BE BEFORE Authentication to avoid losing I-frames)
        await InitializeVideoTransport(host);
        
        // Set receiving flag BEFORE authentication to avoid missing I-frame
        _isReceiving = true;
        // Resets every cumulative and per-window counter so statistics from a previous session do
        // not carry over.
        _totalFramesReceived = 0;
        _totalFramesDecoded = 0;
        _totalFramesDropped = 0;
        _totalBytesReceived = 0;
        _totalPacketsReceived = 0;
        _connectionStartTime = DateTime.UtcNow;
        _framesInLastSecond = 0;
        _bytesInLastSecond = 0;
        _packetsReceived = 0;
        _framesDecoded = 0;
        _firstFrameDecoded = false;
        _bytesReceived = 0;
        _lastStatsTime = DateTime.UtcNow;
        Console.WriteLine($"✅ [PIPELINE] _isReceiving set to true");

        // Authentication
        Console.WriteLine($"📤 [PIPELINE] Sending authentication...");
        var authenticated = await _connection.AuthenticateAsync("R_2511", sessionToken);
        if (!authenticated)
        {
            OnError?.Invoke("Authentication failed");
            Console.WriteLine("❌ [PIPELINE] Authentication failed");
            _isReceiving = false;
            return false;
        }

        Console.WriteLine($"✅ [PIPELINE] Authentication successful");

        // UDP 연결 + Hole Punch
        var udpConnected = _udpInput.Connect(host, 7553);
        // A failed UDP input connection is only logged; the connection attempt continues.
        if (!udpConnected)
        {
            Console.WriteLine($"⚠️ UDP input connection failed, continuing with TCP only");
            // Continue with TCP only
        }

        // Proactively send UDP ping to create NAT firewall hole for host->client punch-through
        Console.WriteLine("📡 Sending UDP Pings...");
        _udpInput?.SendPing();

        // Wait for server response (with timeout)
        Console.WriteLine($"⏳ Waiting for server response (max 10 seconds)...");
        var startTime = DateTime.UtcNow;
        var timeout = TimeSpan.FromSeconds(10);
        
        // Polls AuthResponseResult every 50 ms for up to 10 s, about 200 checks. The value is set
        // by the TCP connection's own packet handling, not by this loop.
        while (DateTime.UtcNow - startTime < timeout)
        {
            if (_connection.AuthResponseResult != AuthResult.None)
            {
                Console.WriteLine($"✅ Response received: {_connection.AuthResponseResult}");
                break;
            }
            
            await Task.Delay(50); // Check every 50ms
        }

        // Check result
        if (_connection.AuthResponseResult == AuthResult.None)
        {
            // Timeout or no response
            OnError?.Invoke("Connection timeout - no response from server");
            Console.WriteLine("❌ Connection timeout - no AuthResponse");
            _isReceiving = false;
            return false;
        }

        // Any result other than None and Accept counts as a rejection and ends the attempt.
        if (_connection.AuthResponseResult != AuthResult.Accept)
        {
            OnError?.Invoke($"Connection rejected: {_connection.AuthResponseResult}");
            Console.WriteLine($"❌ Connection rejected by server");
            _isReceiving = false;
            return false;
        }

        Console.WriteLine($"🎉 Connection fully established (TCP + UDP)");

        // Start audio playback
        _audioPlayer?.Start();

        // TimeSync 요청
        await SendTimeSyncAsync();

        // Start periodic TimeSync (every 60 seconds) to keep clock sync fresh
        _timeSyncTimer = new System.Threading.Timer(async _ =>
        {
            // The timer fires 60 s after connect and every 60 s after that. The catch keeps an
            // exception from escaping the async void callback.
            try { await SendTimeSyncAsync(); }
            catch (Exception ex) { Console.WriteLine($"⚠️ Periodic TimeSync failed: {ex.Message}"); }
        }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

        // Start frame freeze watchdog - MUST start BEFORE stats loop to catch first frames
        _lastFrameReceivedTime = DateTime.UtcNow;
        _watchdogEnabled = true;
        // Runs CheckFrameTimeout every second, starting one second after connect.
        // _lastFrameReceivedTime is seeded just before this, so the first 60 s window starts now.
        _frameWatchdogTimer = new System.Threading.Timer(_ => CheckFrameTimeout(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        // Start stats loop
        _ = Task.Run(UpdateStatsLoop);

        // Notify UI
        OnConnected?.Invoke();
        // Gives OnDetailedStats subscribers a zeroed snapshot at once, instead of waiting for the
        // first one-second stats tick.
        EmitInitialStats();

        Console.WriteLine("✅ Connected and authenticated - ready to receive");
        return true;
    }

    // ==================== Video Transport (TCP or UDP+FEC) ====================
    
    /// <summary>
    /// Initialize video transport based on VideoProtocol setting:
    /// 1 = UDP+FEC, any other value = TCP
    /// 
    /// MUST BE CALLED BEFORE SETTING _isReceiving = true to avoid missing I-frames
    /// </summary>
    private async Task InitializeVideoTransport(string? host)
    {
        // Clean up old transport if exists (for transport switching)
        if (_videoTransport != null)
        {
            // Unsubscribing before Dispose stops the old transport from calling HandleVideoFrame
            // during teardown.
            Console.WriteLine("[VIDEO] Disposing old transport...");
            _videoTransport.OnFrameReceived -= HandleVideoFrame;
            _videoTransport.Dispose();
            _videoTransport = null;
            await Task.Delay(200);  // 포트 릴리즈 대기
        }

        // Any value other than 1, including 2, takes the TCP branch and leaves _videoTransport
        // null. Video must then arrive as Screen packets through HandlePacketReceived.
        switch (_videoProtocol)
        {
            default:  // TCP
                Console.WriteLine("📡 [VIDEO] Using TCP transport for video...");
                Console.WriteLine("✅ [VIDEO] TCP transport ready");
                break;

            case 1:  // UDP + FEC
            {
                Console.WriteLine("📡 [VIDEO] Initializing UDP+FEC transport...");
                try
                {
                    // Frames this transport delivers are handled by HandleVideoFrame; the TCP
                    // connection passed below lets it send feedback over TCP.
                    var udpFecTransport = new KcpFecTransport(7558);
                    udpFecTransport.OnFrameReceived += HandleVideoFrame;

                    // Update watchdog timestamp even when frames are skipped (decoder waiting)
                    udpFecTransport.OnFrameSkipped += () =>
                    {
                        _lastFrameReceivedTime = DateTime.UtcNow;
                    };

                    // An empty host, which SwitchVideoTransport passes when no connection has been
                    // made, leaves the transport's server host unset.
                    if (!string.IsNullOrEmpty(host))
                    {
                        udpFecTransport.SetServerHost(host);
                        Console.WriteLine($"[UDP+FEC] Server host set to: {host}");
                    }

                    // Wire up TCP connection for video feedback & per-frame keyframe sync
                    udpFecTransport.SetTcpConnection(_connection);

                    // If the start fails, the transport is stopped and discarded and the protocol
                    // fields fall back to TCP, so later calls and the statistics see TCP mode.
                    var udpStarted = await udpFecTransport.StartAsync();
                    if (!udpStarted)
                    {
                        Console.WriteLine("⚠️ [VIDEO] UDP+FEC initialization failed!");
                        Console.WriteLine("🔄 [TCP Fallback] Switching to TCP automatically...");

                        udpFecTransport.Stop();

                        // TCP로 자동 변경
                        _videoProtocol = 0;
                        _useUdpFec = false;
                        _videoTransport = null;

                        Console.WriteLine("✅ [VIDEO] Switched to TCP transport");
                        break;
                    }

                    _videoTransport = udpFecTransport;
                    Console.WriteLine("✅ [VIDEO] UDP+FEC transport initialized (port 7558)");

                    // Wait for server to receive our ping and create ReceiveLoop
                    // The hole punch ping arrives asynchronously, so we need to ensure
                    // the server has started its ReceiveLoop before sending video frames
                    Console.WriteLine("[VIDEO] Waiting 300ms for NAT traversal ping to reach server...");
                    await Task.Delay(300);
                    Console.WriteLine("[VIDEO] NAT traversal delay complete");
                }
                catch (Exception ex)
                {
                    // An exception anywhere in setup, including from the constructor or
                    // StartAsync, takes the same fallback to TCP.
                    Console.WriteLine($"❌ [VIDEO] UDP+FEC initialization exception: {ex.Message}");
                    Console.WriteLine("🔄 [TCP Fallback] Switching to TCP automatically...");

                    // UDP+FEC 실패 → TCP로 자동 변경
                    _videoProtocol = 0;
                    _useUdpFec = false;
                    _videoTransport = null;

                    Console.WriteLine("✅ [VIDEO] Switched to TCP transport");
                }
                break;
            }
        }
    }
    
    /// <summary>
    /// Bool wrapper (하위 호환)
    /// </summary>
    public async Task SwitchVideoTransport(bool useUdpFec)
    {
        // Maps true to protocol 1 and false to protocol 0 before delegating.
        int videoProtocol = useUdpFec ? 1 : 0;
        await SwitchVideoTransport(videoProtocol);
    }

    /// <summary>
    /// Switch video transport at runtime based on VideoProtocol setting
    /// 1 = UDP+FEC, any other value = TCP
    /// </summary>
    public async Task SwitchVideoTransport(int videoProtocol)
    {
        // Both fields are set before InitializeVideoTransport reads them. If UDP+FEC fails to
        // start, that method sets them back to TCP.
        _useUdpFec = videoProtocol != 0;
        _videoProtocol = videoProtocol;
        
        Console.WriteLine($"═══════════════════════════════════════");
        Console.WriteLine($"🔄 [VIDEO] Protocol change requested");
        Console.WriteLine($"   To: {GetProtocolName(videoProtocol)} ({videoProtocol})");
        Console.WriteLine($"═══════════════════════════════════════");
        
        await InitializeVideoTransport(_serverHost ?? "");
        
        Console.WriteLine($"✅ [VIDEO] Protocol switched to {GetProtocolName(videoProtocol)}");
        Console.WriteLine($"   Ready to receive frames");
        Console.WriteLine($"═══════════════════════════════════════");
    }

    public void OnClientResolutionChanged(int newWidth, int newHeight)
    {
    }

    /// <summary>
    /// Video frame handler (called by transport layer - may be TCP or UDP)
    /// </summary>
    private void HandleVideoFrame(byte[] frameData, uint frameNumber, bool isKeyframe)
    {
        // Decoder reinitialization purely client-side: drops ALL frames until keyframe arrives
        if (_decoderReinitializing)
        {
            // A keyframe ends the reinit and also clears _waitingForKeyframe, so that frame skips
            // the SPS check below and goes straight to the queue.
            if (isKeyframe)
            {
                _decoderReinitializing = false;
                _waitingForKeyframe = false;
                Console.WriteLine($"[VIDEO]    ✅ Resuming normal frame processing");
            }
            else
            {
                // COMPLETELY IGNORE non-keyframes during decoder reinit
                return;
            }
        }

        // 해상도 변경 후 SPS(Sequence Parameter Set) KeyFrame 대기 중
        // P-Frame는 해상도 변경 전 참조하는 따라서 무시, SPS KeyFrame 도착 시 NVDEC 자동 초기화
        if (_waitingForKeyframe)
        {
            // SPS KeyFrame 감지: NAL Type7 (H.264 SPS)
            bool isSpsKeyframe = false;
            // Only the first NAL unit after a leading start code is examined: the 4-byte 00 00 00
            // 01 code here, or the 3-byte 00 00 01 code below. The low five bits of the next byte
            // give the NAL type. A header byte of 0x67 gives 7 and counts as SPS; 0x65 gives 5 and
            // does not.
            if (frameData.Length > 5 &&
                frameData[0] == 0x00 && frameData[1] == 0x00 && frameData[2] == 0x00 && frameData[3] == 0x01)
            {
                byte nalType = (byte)(frameData[4] & 0x1F);
                if (nalType == 7)  // NAL Type 7 = SPS
                {
                    isSpsKeyframe = true;
                }
            }
            // 3바이트 start code
            else if (frameData.Length > 4 &&
                     frameData[0] == 0x00 && frameData[1] == 0x00 && frameData[2] == 0x01)
            {
                byte nalType = (byte)(frameData[3] & 0x1F);
                if (nalType == 7)
                {
                    isSpsKeyframe = true;
                }
            }

            if (!isSpsKeyframe)
            {
                // P-Frame or KeyFrame without SPS: SPS KeyFrame 대기 중에 무시
                if (frameNumber % 30 == 1 || isKeyframe)
                {
                    // This log runs for frame numbers 1, 31, 61 and so on, plus every rejected
                    // keyframe, so a long wait logs roughly once per 30 frames.
                    var elapsed = DateTime.UtcNow - _resolutionChangeStartTime;
                    Console.WriteLine($"⚠️ [VIDEO] {(isKeyframe ? "KeyFrame(No SPS)" : "P-Frame")}" +
                                    $" #{frameNumber} IGNORED (waiting for SPS, waited {elapsed.TotalMilliseconds:F0}ms)");
                }
                return;  // 요청한 KeyFrame이 아닌 것은 무시
            }

            _waitingForKeyframe = false;
            Console.WriteLine($"[VIDEO]    ✅ SPS KeyFrame received, resuming display");
        }

        // Counters change only for frames that pass both gates, so frames dropped during a reinit
        // or an SPS wait are not counted as received.
        _lastVideoFrameNumber = frameNumber;
        _totalPacketsReceived++;
        _totalBytesReceived += frameData.Length;
        _bytesInLastSecond += frameData.Length;
        _packetsReceived++;
        _bytesReceived += frameData.Length;

        // 현재 큐 크기 확인
        int currentQueueSize = _frameQueue.Count;

        // 새 프레임 패킷 생성
        var packet = new VideoFramePacket
        {
            Data = frameData,
            FrameNumber = frameNumber,
            IsKeyframe = isKeyframe,
            EnqueueTimeMs = TimeSync.GetCurrentUnixMs()
        };

        // KeyFrame(IDR)은 무조건 큐 끝에 추가 (드롭 안 함)
        if (isKeyframe)
        {
            // Keyframes skip the smart drop entirely, so they never remove queued frames; the next
            // non-keyframe to arrive does that.
            _frameQueue.Enqueue(packet);
            _queuedFrames = _frameQueue.Count;
            _frameAvailable.Set();
            return;
        }
        else if (currentQueueSize > 0)
        {
            // 스마트 드롭: 뒤에 KeyFrame이 있는 오래된 P-Frame만 드롭 (참조 체인 유지), KeyFrame은 유지
            // "줄어들어야 렉이 없는 것" 해결 → 큐에 최신 KeyFrame 이후 프레임만 유지
            var items = new List<VideoFramePacket>();

            // 큐에서 모두 추출
            int droppedCount = 0;
            // Drains the whole queue into a list. Each keyframe removes every non-keyframe
            // collected so far, so the list ends up with all keyframes plus only the P-frames
            // after the last one. For example, the queue P1 K2 P3 P4 K5 P6 leaves K2 K5 P6 with
            // droppedCount 3, and appending the new frame gives K2 K5 P6 P7.
            while (_frameQueue.TryDequeue(out var queuedPacket))
            {
                if (queuedPacket.IsKeyframe)
                {
                    droppedCount += items.RemoveAll(p => !p.IsKeyframe);  // 이 KeyFrame 앞의 P-Frame은 드롭
                    items.Add(queuedPacket);  // KeyFrame은 유지
                }
                else
                {
                    items.Add(queuedPacket);  // P-Frame은 다음 KeyFrame까지 유지
                }
            }

            // 남은 프레임을 다시 큐에 추가
            foreach (var item in items)
            {
                _frameQueue.Enqueue(item);
            }

            if (droppedCount > 0)
            {
                _droppedFramesByQueue += droppedCount;
                _totalFramesDropped += droppedCount;
                
                // Logged only when the incoming frame number leaves remainder 1 modulo 30, so most
                // drops are counted without a log line.
                if (frameNumber % 30 == 1)
                {
                    Console.WriteLine($"⚠️ [VIDEO] {droppedCount} old frames DROPPED (always show latest)");
                    Console.WriteLine($"   Queue: {currentQueueSize} → {items.Count}, Latest frame: #{frameNumber}");
                }
            }
        }

        // Enqueue the new (normal) frame
        _frameQueue.Enqueue(packet);
        // Every enqueue signals the decoder thread.
        _queuedFrames = _frameQueue.Count;
        _frameAvailable.Set();
    }

    /// <summary>
    /// Sends the client's current Unix time in milliseconds as an 8-byte BitConverter payload. The
    /// reply comes back through HandlePacketReceived to HandleTimeSyncResponse.
    /// </summary>
    private async Task SendTimeSyncAsync()
    {
        try
        {
            // Client TimeSync request (unix timestamp in ms)
            var clientUnixMs = TimeSync.GetCurrentUnixMs();
            var payload = BitConverter.GetBytes(clientUnixMs);
            await _connection.SendPacketAsync(PacketType.TimeSync, payload);
            Console.WriteLine($"⏰ TimeSync sent: {clientUnixMs} ms");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ TimeSync failed: {ex.Message}");
            // Don't fail connection if TimeSync fails
        }
    }

    /// <summary>
    /// Expects at least 8 bytes, the first 8 holding the server's Unix time in milliseconds; a
    /// shorter reply is ignored and the previous offset stays. The client's receive time is read on
    /// arrival, both values go to TimeSync, and TimeSync's resulting offset is cached in
    /// _serverTimeOffset.
    /// </summary>
    private void HandleTimeSyncResponse(ReadOnlyMemory<byte> data)
    {
        try
        {
            if (data.Length < 8)
            {
                Console.WriteLine($"⚠️ TimeSync response too small");
                return;
            }

            var serverUnixMs = BitConverter.ToInt64(data.Span);   // server received TimeSync request
            var clientUnixMs = TimeSync.GetCurrentUnixMs();      // client received TimeSync response
            
            // Calculate proper NTP-style time offset: server_time = client_time + offset
            TimeSync.SetServerTimeOffset(serverUnixMs, clientUnixMs);

            _serverTimeOffset = TimeSync.GetServerTimeOffsetMs();

            Console.WriteLine($"⏰ TimeSync response received");
            Console.WriteLine($"   Server time: {serverUnixMs} ms");
            Console.WriteLine($"   Client time: {clientUnixMs} ms");
            Console.WriteLine($"   Offset: {_serverTimeOffset:F2}ms");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ TimeSync response error: {ex.Message}");
        }
    }

    /// <summary>
    /// Parses the reason and message and reports the message through OnError. It then clears
    /// _isReceiving and closes the TCP connection. If parsing fails, a generic OnError is raised
    /// instead.
    /// </summary>
    private void HandleConnectionRejected(ReadOnlyMemory<byte> data)
    {
        try
        {
            Console.WriteLine($"📦 [PIPELINE] ===== ConnectionRejected packet received! =====");
            Console.WriteLine($"📦 [PIPELINE] Data length: {data.Length} bytes");

            var (reason, message) = ConnectionRejectedPacket.Deserialize(data.Span);
            
            Console.WriteLine($"❌ [PIPELINE] Connection rejected: {reason} - {message}");
            Console.WriteLine($"❌ [PIPELINE] OnError subscribers: {OnError?.GetInvocationList().Length ?? 0}");
            
            // Notify UI
            OnError?.Invoke($"연결 거부: {message}");
            Console.WriteLine($"❌ [PIPELINE] OnError invoked!");
            
            _isReceiving = false;
            _connection?.Disconnect();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [PIPELINE] Failed to handle ConnectionRejected: {ex.Message}");
            Console.WriteLine($"❌ [PIPELINE] Stack trace: {ex.StackTrace}");
            OnError?.Invoke("연결 거부: 알 수 없는 오류");
        }
    }

    /// <summary>
    /// A thin pass-through to the TCP connection for callers that hold only the pipeline.
    /// </summary>
    public async ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload)
    {
        await _connection.SendPacketAsync(type, payload);
    }

    /// <summary>
    /// Unlike the other senders here, it rethrows after logging, so the caller sees a failed
    /// handshake.
    /// </summary>
    public async ValueTask SendHandshakeReadyAsync()
    {
        try
        {
            var readyPacket = HandshakeReadyPacket.Create();
            var payload = readyPacket.ToBytes();
            
            Console.WriteLine($"📤 [CLIENT] Sending HandshakeReady to server");
            await _connection.SendPacketAsync(PacketType.HandshakeReady, payload, 0);
            Console.WriteLine($"✅ [CLIENT] HandshakeReady sent successfully");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [CLIENT] Failed to send HandshakeReady: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Acts only when the current transport is UDP+FEC; in TCP mode it logs and returns. Send
    /// failures are logged and swallowed.
    /// </summary>
    public async ValueTask SendUdpPingAsync()
    {
        // Ping UDP+FEC server to establish NAT connection (client must initiate)
        try
        {
            if (_videoTransport is KcpFecTransport kcpFecTransport)
            {
                Console.WriteLine($"📤 [CLIENT] Sending UDP ping to server");
                await kcpFecTransport.SendPingAsync();
                Console.WriteLine($"✅ [CLIENT] UDP ping sent successfully");
            }
            else
            {
                Console.WriteLine($"⚠️ [CLIENT] Not in UDP mode, skipping ping");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [CLIENT] Failed to send UDP ping: {ex.Message}");
            // Don't throw - this is not critical
        }
    }

    /// <summary>
    /// Clear frame queue when decoder is reinitialized
    /// </summary>
    private void ClearFrameQueue()
    {
        // Dequeues until the queue is empty; the readonly queue object itself is kept.
        while (_frameQueue.TryDequeue(out _)) { }
        _queuedFrames = 0;
        Console.WriteLine("[PIPELINE] 🧹 Frame queue cleared");
    }

    /// <summary>
    /// Resolution reads "Unknown" until the decoder reports a positive width.
    /// </summary>
    private void EmitInitialStats()
    {
        var initialStats = new DetailedStats
        {
            Resolution = _decoder.Width > 0 ? $"{_decoder.Width}x{_decoder.Height}" : "Unknown",
            CurrentFps = 0,
            Codec = _decoder.CodecName,
            HardwareAccel = _decoder.HardwareAccel,
            PixelFormat = _decoder.PixelFormat,
            DecodeAttempts = _decoder.DecodeAttempts,
            DecodeSuccess = _decoder.DecodeSuccess,
            DecodeErrors = _decoder.DecodeErrors,
            DecodeSuccessRate = _decoder.DecodeSuccessRate,
            ConnectionSpeed = 0,
            TotalBytesReceived = 0,
            PacketsReceived = 0,
            TotalFrames = 0,
            DecodedFrames = 0,
            DroppedFrames = 0,
            AssemblerCompletedFrames = 0,
            AssemblerDuplicateChunks = 0,
            AssemblerOutOfRangeChunks = 0,
            AverageFps = 0,
            AverageBitrate = 0,
            ConnectionDuration = 0,
            E2ELatencyMs = 0
        };

            OnDetailedStats?.Invoke(initialStats);
    }

    /// <summary>
    /// Ends the session but leaves the decoder, the decoder thread and the video transport in
    /// place; Dispose releases those.
    /// </summary>
    public void Disconnect()
    {
        _isReceiving = false;
        _watchdogEnabled = false; // Watchdog 비활성화

        // Send ScreenEnd packet to server
        try
        {
            if (_connection != null)
            {
                Console.WriteLine($"[Pipeline] Sending ScreenEnd to server...");
                // Sends an empty ScreenMessage and blocks for at most 500 ms on it, then waits 100
                // ms more before closing the socket. A failure is only logged.
                _connection.SendPacketAsync(PacketType.ScreenMessage, ReadOnlyMemory<byte>.Empty).AsTask().Wait(500);
                Thread.Sleep(100);  // Give server time to receive
            }
        }
        catch (Exception ex)
        {
            // Normal: connection may already be closed during disconnect
            // ScreenEnd is optional - server will clean up anyway after timeout
            Console.WriteLine($"[Pipeline] ScreenEnd send failed (connection may be already closed): {ex.Message}");
        }

        // Stop converter thread
        _converterThreadRunning = false;
        // The Set wakes the converter from its 100 ms wait so it sees the cleared flag; Join then
        // gives it up to 1 s to finish.
        _converterEvent.Set();  // Wake up thread
        if (_converterThread != null && _converterThread.IsAlive)
        {
            _converterThread.Join(1000);  // Wait up to 1 second
        }

        // Stop audio player
        _audioPlayer?.Stop();

        // UDP 연결 종료
        _udpInput.Disconnect();

        _connection.Disconnect();

        // Timer 정리
        _timeSyncTimer?.Dispose();
        _timeSyncTimer = null;
        _frameWatchdogTimer?.Dispose();
        _frameWatchdogTimer = null;

        // Reset TimeSync
        TimeSync.Reset();
        _serverTimeOffset = 0;

        Console.WriteLine("🔌 [PIPELINE] Disconnected and cleaned up");
    }

    /// <summary>
    /// Called every second by the timer. Once 60000 ms pass with no decoded frame, skipped frame or
    /// earlier request, it fires an IDR request without awaiting it and restarts the clock. While
    /// the stream stays frozen, requests therefore repeat at most once every 60 s.
    /// </summary>
    private void CheckFrameTimeout()
    {
        if (!_watchdogEnabled || !_isReceiving)
        {
            return; // Watchdog 비활성화됨
        }

        var elapsed = DateTime.UtcNow - _lastFrameReceivedTime;
        
        if (elapsed.TotalMilliseconds >= FRAME_WATCHDOG_TIMEOUT_MS)
        {
            Console.WriteLine($"⚠️ [WATCHDOG] No frames for {elapsed.TotalSeconds:F1}s! Requesting reinitialization...");
            Console.WriteLine($"   Total packets received: {_totalPacketsReceived}");
            Console.WriteLine($"   Total frames decoded: {_totalFramesDecoded}");
            
            // Request decoder reinitialization
            _ = RequestServerReinitAsync();
            _lastFrameReceivedTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Both this method and RequestIdrFrameAsync catch exceptions, so the task the watchdog
    /// discards ends without surfacing an error.
    /// </summary>
    private async Task RequestServerReinitAsync()
    {
        try
        {
            // Send IDR request to server (freeze recovery)
            Console.WriteLine($"[WATCHDOG] Requesting IDR frame (will trigger encoder refresh)");
            await RequestIdrFrameAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WATCHDOG] Failed to request reinit: {ex.Message}");
        }
    }

    /// <summary>
    /// Request server to send IDR (keyframe) - used for decoder error recovery
    /// </summary>
    public async Task RequestIdrFrameAsync()
    {
        try
        {
            // Sends RequestIDR with an empty payload; ReinitializeDecoderAsync sends the same
            // packet type with the single byte 1. Errors are logged and swallowed.
            var refreshPayload = Array.Empty<byte>(); // No reinit, just keyframe
            await _connection.SendPacketAsync(PacketType.RequestIDR, refreshPayload);
            Console.WriteLine($"[IDR] Request sent to server via TCP");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[IDR] Failed to send request: {ex.Message}");
        }
    }

    /// <summary>
    /// Reinitialize decoder: request new IDR/keyframe from server
    /// Called when screen capture resumes after mode change (Screen → Block → Screen)
    /// </summary>
    public async Task ReinitializeDecoderAsync()
    {
        Console.WriteLine("🔄 [REFRESH] Requesting refresh from server...");
        
        try
        {
            // Throws when not connected and rethrows send failures after logging, unlike
            // RequestIdrFrameAsync.
            if (!_connection.IsConnected)
            {
                Console.WriteLine("❌ [REFRESH] Not connected to server!");
                throw new InvalidOperationException("Not connected to server");
            }
            
            var refreshPayload = new byte[] { 1 };
            await _connection.SendPacketAsync(PacketType.RequestIDR, refreshPayload);
            Console.WriteLine("✅ [REFRESH] RequestIDR packet sent");
            
            // Only statistics are reset. The decoder, the queue and the reinit flags are left as
            // they are.
            _totalFramesReceived = 0;
            _totalFramesDecoded = 0;
            _totalFramesDropped = 0;
            _totalBytesReceived = 0;
            _totalPacketsReceived = 0;
            _framesInLastSecond = 0;
            _bytesInLastSecond = 0;
            _packetsReceived = 0;
            _framesDecoded = 0;
            _firstFrameDecoded = false;
            _bytesReceived = 0;
            Console.WriteLine("✅ [REFRESH] Statistics reset");
            
            Console.WriteLine("✅ [REFRESH] Waiting for server to refresh...");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [REFRESH] Failed: {ex.Message}");
            Console.WriteLine($"   Stack: {ex.StackTrace}");
            throw;
        }
    }

    public void SendUdpPing()
    {
    }

    /// <summary>
    /// Switches between CPU and GPU decoding by rebuilding the decoder. It blocks the caller for
    /// 100 ms while the reinit flag stops HandleVideoFrame and DecodeFramePacket from feeding the
    /// old decoder. It then disposes the old decoder, creates and initializes a new one with the
    /// same handlers and device, and requests an IDR. The flag is cleared in finally even when the
    /// new decoder fails, and that new instance stays in _decoder.
    /// </summary>
    public void SetHardwareAcceleration(bool enabled)
    {
        if (_useGpuPipe == enabled)
        {
            return;  // No change needed
        }

        Console.WriteLine("[PIPELINE] 🛑 Requesting decoder reinitialization...");
        
        // Signal decoder reinitialization
        _decoderReinitializing = true;
        
        // Let current frame finish processing
        System.Threading.Thread.Sleep(100);
        
        try
        {
            _useGpuPipe = enabled;
            if (_decoder != null)
            {
                // Recreate the decoder for the new mode (before Initialize() the flag is all there is to change)
                _decoder.Dispose();
                _decoder = HardwareDecoderFactory.CreateDecoder(_codecName, _useGpuPipe, _d3d11Device);
                _decoder.OnFrameDecoded += HandleFrameDecoded;
                _decoder.OnError += (err) => OnError?.Invoke($"Decoder: {err}");
                _decoder.OnLog += (log) => Console.WriteLine(log);
                if (!_decoder.Initialize()) throw new InvalidOperationException("Failed to initialize decoder");
                if (_d3d11Device != null) _decoder.SetD3D11Device(_d3d11Device);
            }
            // Not awaited; RequestIdrFrameAsync logs its own failures.
            RequestIdrFrameAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PIPELINE] ❌ Reinit failed: {ex.Message}");
        }
        finally
        {
            _decoderReinitializing = false;
            Console.WriteLine("[PIPELINE] ▶️ Decoder reinitialization complete.");
        }
    }

    public void SetAudioEnabled(bool enabled)
    {
        if (enabled)
        {
            _audioPlayer?.Start();
            Console.WriteLine($"🔊 Audio enabled");
        }
        else
        {
            _audioPlayer?.Stop();
            Console.WriteLine($"🔇 Audio disabled");
        }
    }

    /// <summary>
    /// Handle incoming packets from server (TcpConnection event)
    /// </summary>
    private void HandlePacketReceived(PacketType type, ReadOnlyMemory<byte> data)
    {
        // Handle ConnectionRejected FIRST (even if not receiving, to show error to user)
        if (type == PacketType.ConnectionRejected)
        {
            Console.WriteLine($"[PIPELINE] *** Dispatching to HandleConnectionRejected ***");
            HandleConnectionRejected(data);
            return;
        }

        // Handle TimeSync response (even if not receiving)
        if (type == PacketType.TimeSync)
        {
            HandleTimeSyncResponse(data);
            return;
        }

        // Handle clipboard sync (works even when not receiving video)
        if (type == PacketType.Clipboard)
        {
            HandleClipboardPacket(data);
            return;
        }

        // Handle clipboard file notification (server clipboard changed)
        if (type == PacketType.ClipboardFileNotification)
        {
            HandleClipboardFileNotificationPacket(data);
            return;
        }

        // Handle clipboard paste files (user pressed Ctrl+V)
        if (type == PacketType.ClipboardPasteFiles)
        {
            _ = HandleClipboardPasteFilesAsync(data);
            return;
        }

        // Handle FEC stats (server parity update - works even when not receiving)
        if (type == PacketType.FecStats)
        {
            // The first 4 bytes hold the server's current parity count. It is forwarded only to a
            // UDP+FEC transport, and is ignored in TCP mode or when the payload is under 4 bytes.
            if (data.Length >= 4)
            {
                var udpFec = _videoTransport as KcpFecTransport;
                if (udpFec != null)
                {
                    int dynamicParity = BitConverter.ToInt32(data.Span);
                    udpFec.UpdateServerParity(dynamicParity);
                }
            }
            return;
        }

        // Ignore packets if not receiving
        if (!_isReceiving)
        {
            // The control packets above are handled before this gate, so everything below it,
            // including ServerInfo and Screen, is dropped while not receiving.
            Console.WriteLine($"⚠️ [PIPELINE] Packet ignored (not receiving): Type={type}");
            return;
        }
        
        // Periodic packet progress report
        if (_packetsReceived % 100 == 0 && _packetsReceived > 0)
        {
            // _packetsReceived is a per-window counter, so this fires at multiples of 100 within
            // the current stats second.
            Console.WriteLine($"📊 [PIPELINE] Received {_packetsReceived} packets so far");
        }

        // Handle different packet types
        if (type == PacketType.Audio)
        {
            // Audio is now handled via UDP
            return;
        }
        else if (type == PacketType.StandardCursor)
        {
            HandleStandardCursorPacket(data);
        }
        else if (type == PacketType.CustomCursorFull)
        {
            HandleCustomCursorFull(data);
        }
        else if (type == PacketType.CustomCursorRef)
        {
            HandleCustomCursorRef(data);
        }
        else if (type == PacketType.ServerInfo)
        {
            Console.WriteLine($"📊 [PIPELINE] ServerInfo packet received, deserializing...");
            // A packet that fails to deserialize is ignored, with no error raised.
            if (ServerInfoSerializer.TryDeserialize(data.Span, out var serverInfo))
            {
                Console.WriteLine($"═══════════════════════════════════════════════════");
                Console.WriteLine($"📊 [PIPELINE] ServerInfo: {serverInfo.Width}x{serverInfo.Height}");
                Console.WriteLine($"   Codec: {serverInfo.Codec}, Encoder: {serverInfo.EncoderType}");
                _serverInfo = serverInfo;
                _serverInfoCount++;

                // Retry D3D11 device creation every 100 ServerInfo packets while it is missing
                if (_d3d11Device == null && _serverInfoCount % 100 == 0)
                {
                    Console.WriteLine($"   🔄 [RETRY #{_serverInfoCount / 100}] D3D11Device is null, attempting to create...");
                    try
                    {
                        // The 100th, 200th and later ServerInfo packets each make one creation
                        // attempt while no device exists. A device created here reaches the
                        // decoder only through the resolution-change branch below.
                        var result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                            null,
                            Vortice.Direct3D.DriverType.Hardware,
                            Vortice.Direct3D11.DeviceCreationFlags.None,
                            null,
                            out _d3d11Device);

                        if (result.Success && _d3d11Device != null)
                        {
                            Console.WriteLine($"   ✅ D3D11Device created successfully on retry!");
                        }
                        else
                        {
                            Console.WriteLine($"   ❌ D3D11Device creation failed (will retry in 100 packets)");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"   ❌ D3D11Device creation error: {ex.Message}");
                    }
                }

                // SERVER INFO PROTOCOL: Server sends actual encoder resolution
                var serverEncoderWidth = serverInfo.Width;
                var serverEncoderHeight = serverInfo.Height;
                
                Console.WriteLine($"   Server encoder resolution: {serverEncoderWidth}x{serverEncoderHeight}");
                Console.WriteLine($"   Current decoder resolution: {_decoder.Width}x{_decoder.Height}");
                
                // If resolution changed: drop old frames, reinit decoder to new resolution
                // and wait for a new SPS keyframe before resuming display
                if (_decoder.Width != serverEncoderWidth || _decoder.Height != serverEncoderHeight)
                {
                    // For example, a decoder at 1920x1080 and a server at 2560x1440 sets both
                    // gating flags, empties the queue and resizes the decoder if a device exists.
                    Console.WriteLine($"[PIPELINE] 🔄 Resolution change detected: {_decoder.Width}x{_decoder.Height} -> {serverEncoderWidth}x{serverEncoderHeight}");
                    Console.WriteLine($"[PIPELINE] 🛑 Starting decoder reinit sequence...");

                    // STEP 1: Set flag to stop ALL frame processing immediately (both old P-frames AND new IDR)
                    _decoderReinitializing = true;
                    Console.WriteLine($"[PIPELINE]    ✓ Set reinit flag (dropping ALL frames)");

                    // STEP 2: Clear frame queue of all pending frames
                    ClearFrameQueue();
                    Console.WriteLine($"[PIPELINE]    ✓ Frame queue cleared");

                    // STEP 3: IMMEDIATELY reinit decoder (before decoder thread processes more frames)
                    if (_d3d11Device != null)
                    {
                        Console.WriteLine($"[PIPELINE]    🔧 Reinitializing decoder to {serverEncoderWidth}x{serverEncoderHeight}...");
                        // Without a D3D11 device this step is skipped: the flags and requests
                        // below still run, but the decoder keeps its old size.
                        _decoder.SetD3D11Device(_d3d11Device, serverEncoderWidth, serverEncoderHeight);
                        Console.WriteLine($"[PIPELINE]    ✓ Decoder reinitialized");
                    }

                    // STEP 4: Mark that we're waiting for a NEW I-frame from server
                    _waitingForKeyframe = true;
                    // Clearing _firstFrameDecoded makes HandleFrameDecoded log the next frame and
                    // report the recovery time measured from _resolutionChangeStartTime.
                    _firstFrameDecoded = false;
                    _pendingIdrFrame = null;  // Clear any pending frame
                    _resolutionChangeStartTime = DateTime.UtcNow;

                    Console.WriteLine($"[PIPELINE]    ⏳ Waiting for NEW I-frame from server...");

                    // STEP 5: Send Ready + RequestIDR in background
                    Console.WriteLine($"[PIPELINE] 📤 Sending DecoderReady packet...");
                    // Both sends are started without awaiting, so this handler returns before they
                    // complete.
                    _ = _connection.SendPacketAsync(PacketType.DecoderReady, ReadOnlyMemory<byte>.Empty);

                    Console.WriteLine($"[PIPELINE] 📤 Sending RequestIDR packet (force keyframe)...");
                    _ = _connection.SendPacketAsync(PacketType.RequestIDR, ReadOnlyMemory<byte>.Empty);

                    Console.WriteLine($"[PIPELINE] ✅ Decoder ready, waiting for NEW IDR frame");
                    Console.WriteLine($"[PIPELINE]    ⚠️ Dropping ALL frames until NEW IDR arrives");
                }
                else
                {
                    Console.WriteLine($"[PIPELINE] ✅ Resolution unchanged, no decoder reinit needed");
                }
                
                Console.WriteLine($"═══════════════════════════════════════════════════");

                // Allocate reusable frame buffer based on MaxFrameSize from server
                // Falls back to calculation if not provided (older server versions)
                if (serverInfo.MaxFrameSize > 0)
                {
                    // Reallocated on every ServerInfo, whether or not the size has changed.
                    _frameBuffer = new byte[serverInfo.MaxFrameSize];
                    Console.WriteLine($"[PIPELINE] ✅ Allocated reusable frame buffer: {serverInfo.MaxFrameSize / 1024}KB");
                }
                else
                {
                    // Fallback: calculate from resolution (NV12: 1.5 bytes per pixel)
                    int bufferSize = (serverInfo.Width * serverInfo.Height * 3) / 2;
                    _frameBuffer = new byte[bufferSize];
                    Console.WriteLine($"[PIPELINE] ⚠️ MaxFrameSize not provided, allocated {bufferSize / 1024}KB");
                }

                OnServerInfoReceived?.Invoke(serverInfo);
            }
        }
        else if (type == PacketType.Screen)
        {
            // TCP video path: each Screen packet is decoded right here on the packet callback. It
            // bypasses the queue, the decoder thread and the reinit and SPS gates.
            _packetsReceived++;
            _bytesReceived += data.Length;
            _totalPacketsReceived++;
            if (_totalPacketsReceived == 1)
            {
                Console.WriteLine($"🎬 [PIPELINE] First video packet received! Size={data.Length} bytes");
            }
            _totalBytesReceived += data.Length;
            _bytesInLastSecond += data.Length;
            
            // Parse packet: [8 bytes: captureTimeUsUtc][8 bytes: serverSendTimeUsUtc][H.265 Frame]
            byte[] frame;
            long receivedTime = TimeSync.GetCurrentUnixMs();
            
            // Packets of 16 bytes or more are taken to carry the two timing values, so a
            // 10,016-byte packet yields a 10,000-byte frame. Shorter packets are decoded whole,
            // with all latency figures zeroed.
            if (data.Length >= 16)
            {
                var serverCaptureTimeUsUtc = BitConverter.ToInt64(data.Span.Slice(0, 8));
                var serverSendTimeUs = BitConverter.ToInt64(data.Span.Slice(8, 8));
                _currentServerLatencyMs = TimeSync.CalculateLatencyMsFromUs(serverCaptureTimeUsUtc, serverSendTimeUs);
                // Converts the local receive time to the server's clock in milliseconds, then to
                // microseconds to match the header. Math.Abs turns a negative result into a
                // positive delay.
                var clientRecvUs = TimeSync.ClientToServerTime(receivedTime) * 1000;
                _currentNetworkLatencyMs = Math.Abs(TimeSync.CalculateLatencyMsFromUs(serverSendTimeUs, clientRecvUs));

                // Store server-captured timestamp for E2E latency calculation
                _currentCaptureUtcTicks = serverCaptureTimeUsUtc;
                frame = data.Slice(16).ToArray();
            }
            else
            {
                frame = data.ToArray();
                _currentCaptureUtcTicks = 0;
                _currentServerLatencyMs = 0;
                _currentNetworkLatencyMs = 0;
            }
            
            // Decode frame directly from TCP (no queue delay)
            var decodeStartMs = TimeSync.GetHighPrecisionUnixMs();
            // The measured decode time covers only this synchronous DecodePacket call; a failure
            // is only logged.
            var success = _decoder.DecodePacket(frame, frame.Length, _currentCaptureUtcTicks);
            var decodeEndMs = TimeSync.GetHighPrecisionUnixMs();
            _currentDecodeLatencyMs = decodeEndMs - decodeStartMs;
            
            if (!success)
            {
                Console.WriteLine($"⚠️ [TCP VIDEO] Packet #{_totalPacketsReceived} decode FAILED!");
            }
        }
        else
        {
            Console.WriteLine($"⚠️ Unexpected packet type: {type} ({data.Length} bytes)");
        }
    }

    /// <summary>
    /// Applies server clipboard text or images to the local clipboard and skips other data types.
    /// Windows Forms clipboard calls need an STA thread, so a new thread is set to STA, started and
    /// joined, which blocks the packet callback until the clipboard is set.
    /// </summary>
    private void HandleClipboardPacket(ReadOnlyMemory<byte> data)
    {
        try
        {
            var packet = ClipboardPacketSerializer.Deserialize(data.Span);
            Console.WriteLine($"[CLIPBOARD] Received {packet.DataType} from server: {packet.Data.Length} bytes");

            // Run in STA thread for .NET clipboard APIs
            var thread = new Thread(() =>
            {
                try
                {
                    switch (packet.DataType)
                    {
                        case ClipboardDataType.Text:
                            {
                                var text = System.Text.Encoding.UTF8.GetString(packet.Data);
                                // Recorded before SetText, so LastClipboardSetText and
                                // LastClipboardSetTime hold the text that came from the server.
                                _lastClipboardSetText = text;
                                _lastClipboardSetTime = DateTime.UtcNow;
                                System.Windows.Forms.Clipboard.SetText(text);
                                Console.WriteLine($"[CLIPBOARD] Text set: {text.Length} chars");
                                break;
                            }
                        case ClipboardDataType.Image:
                            {
                                // The stream stays open until after SetImage, because a GDI+ Image
                                // built from a stream needs that stream for its lifetime.
                                using var ms = new System.IO.MemoryStream(packet.Data);
                                using var image = System.Drawing.Image.FromStream(ms);
                                System.Windows.Forms.Clipboard.SetImage(image);
                                Console.WriteLine($"[CLIPBOARD] Image set: {packet.Data.Length} bytes");
                                break;
                            }
                        default:
                            Console.WriteLine($"[CLIPBOARD] Skipped data type: {packet.DataType}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CLIPBOARD] Error setting clipboard: {ex.Message}");
                }
            });

            thread.TrySetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CLIPBOARD] Error handling packet: {ex.Message}");
        }
    }

    /// <summary>
    /// A file count of zero means the server clipboard no longer holds files and is reported as an
    /// empty list; otherwise the names are passed on as received.
    /// </summary>
    private void HandleClipboardFileNotificationPacket(ReadOnlyMemory<byte> data)
    {
        try
        {
            var packet = ClipboardFileNotificationPacket.Deserialize(data.ToArray());
            
            if (packet.FileCount == 0)
            {
                Console.WriteLine("[CLIPBOARD] Server clipboard cleared (text/image copied)");
                OnClipboardFileNotification?.Invoke(new List<string>());
            }
            else
            {
                Console.WriteLine($"[CLIPBOARD] Server has {packet.FileCount} files in clipboard");
                foreach (var name in packet.FileNames)
                {
                    Console.WriteLine($"  - {name}");
                }
                OnClipboardFileNotification?.Invoke(packet.FileNames);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CLIPBOARD] Error handling file notification: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes files sent by the server under the requested destination. Each entry's relative path
    /// is combined with the destination and resolved; an entry whose full path does not begin with
    /// the destination folder plus a separator throws, and the per-file catch logs it. Directories
    /// are created but not counted; for files, the parent folder is created and the bytes written,
    /// adding to the file and byte counts.
    /// </summary>
    private async Task HandleClipboardPasteFilesAsync(ReadOnlyMemory<byte> data)
    {
        try
        {
            var packet = ClipboardPastePacket.Deserialize(data.ToArray());
            
            if (packet.Files.Count == 0)
            {
                Console.WriteLine("[CLIPBOARD] Server clipboard is empty");
                // Returns without raising OnClipboardPasteComplete when the list is empty.
                return;
            }

            Console.WriteLine($"[CLIPBOARD] Received {packet.Files.Count} files from server, saving to: {packet.DestinationPath}");

            int savedCount = 0;
            long savedBytes = 0;
            // Trimming the ending separator and then appending one gives a single form, so C:\Dest
            // and C:\Dest\ both become C:\Dest\, and a sibling path such as C:\Dest2\a fails the
            // StartsWith check.
            var destinationFolder = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(packet.DestinationPath)) + System.IO.Path.DirectorySeparatorChar;

            foreach (var file in packet.Files)
            {
                try
                {
                    var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(packet.DestinationPath, file.RelativePath));
                    if (!fullPath.StartsWith(destinationFolder))
                        throw new InvalidOperationException("outside the destination folder");

                    if (file.IsDirectory)
                    {
                        System.IO.Directory.CreateDirectory(fullPath);
                        Console.WriteLine($"[CLIPBOARD] Created directory: {fullPath}");
                        continue;
                    }

                    var dir = System.IO.Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    await System.IO.File.WriteAllBytesAsync(fullPath, file.Content);
                    savedBytes += file.Content.Length;
                    savedCount++;
                    Console.WriteLine($"[CLIPBOARD] Saved file: {fullPath} ({file.Content.Length} bytes)");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CLIPBOARD] Failed to save {file.RelativePath}: {ex.Message}");
                }
            }

            Console.WriteLine($"[CLIPBOARD] Paste complete: {savedCount} files, {savedBytes} bytes");
            // Counts only files that were written; failed entries and directories are left out.
            OnClipboardPasteComplete?.Invoke(savedCount, savedBytes);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CLIPBOARD] Error handling paste files: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the first two bytes as an unsigned short and casts the value to StandardCursor;
    /// shorter payloads are ignored.
    /// </summary>
    private void HandleStandardCursorPacket(ReadOnlyMemory<byte> data)
    {
        if (data.Length < 2)
        {
            return;
        }

        var cursorType = BitConverter.ToUInt16(data.Span);
        _cursorSync?.SetStandardCursor((StandardCursor)cursorType);
    }

    /// <summary>
    /// Layout: a 32-byte hash; then width, height, hotspot X, hotspot Y and image length as 4-byte
    /// ints; then the image bytes. That makes 52 bytes the smallest header. For example, an
    /// imageLength of 4096 needs at least 4148 bytes, or the packet is ignored.
    /// </summary>
    private void HandleCustomCursorFull(ReadOnlyMemory<byte> data)
    {
        try
        {
            var span = data.Span;
            int offset = 0;

            // Parse structure
            if (span.Length < 52) // Minimum size
            {
                return;
            }

            // Bitmap hash (32 bytes)
            var hashHex = Convert.ToHexString(span.Slice(offset, 32).ToArray());
            offset += 32;

            // CursorInfo
            var width = BitConverter.ToInt32(span.Slice(offset, 4));
            offset += 4;
            var height = BitConverter.ToInt32(span.Slice(offset, 4));
            offset += 4;
            var hotspotX = BitConverter.ToInt32(span.Slice(offset, 4));
            offset += 4;
            var hotspotY = BitConverter.ToInt32(span.Slice(offset, 4));
            offset += 4;
            var imageLength = BitConverter.ToInt32(span.Slice(offset, 4));
            offset += 4;

            if (span.Length < offset + imageLength)
            {
                return;
            }

            var imageData = span.Slice(offset, imageLength).ToArray();

            var cursorInfo = new CursorInfo
            {
                Width = width,
                Height = height,
                HotspotX = hotspotX,
                HotspotY = hotspotY,
                ImageData = imageData
            };

            // The hash string is built the same way as in HandleCustomCursorRef, so both handlers
            // refer to a cursor by the same 64-character hex key.
            _cursorSync?.SetCustomCursorFull(hashHex, cursorInfo);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error handling CustomCursorFull: {ex.Message}");
        }
    }

    /// <summary>
    /// Carries only the 32-byte hash of a cursor sent earlier through CustomCursorFull; shorter
    /// payloads are ignored.
    /// </summary>
    private void HandleCustomCursorRef(ReadOnlyMemory<byte> data)
    {
        try
        {
            var span = data.Span;
            if (span.Length < 32)
            {
                return;
            }

            var hashHex = Convert.ToHexString(span.Slice(0, 32).ToArray());
            _cursorSync?.SetCustomCursorRef(hashHex);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error handling CustomCursorRef: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles each frame from the decoder's OnFrameDecoded event; frames arriving while not
    /// receiving are disposed. Otherwise it updates the counters and the watchdog time, measures
    /// end-to-end latency, and either drops the frame or queues it for the converter thread. Frames
    /// passed on go to the OnFrameReady subscriber; dropped frames are disposed here.
    /// </summary>
    private void HandleFrameDecoded(DecodedVideoFrame frame)
    {
        if (!_isReceiving)
        {
            frame.Dispose();
            return;
        }

        if (!_firstFrameDecoded)
        {
            Console.WriteLine($"🎬 [PIPELINE] First frame decoded! {frame.Width}x{frame.Height}, DataSize={frame.Data?.Length ?? 0}");
            _firstFrameDecoded = true;

            // Measure total recovery time from resolution change to first frame
            if (_resolutionChangeStartTime != DateTime.MinValue)
            {
                // For example, a resolution change at t and the first new frame at t+420 ms logs
                // 420 ms. The start time is then reset, so later first frames do not report it.
                var recoveryMs = (DateTime.UtcNow - _resolutionChangeStartTime).TotalMilliseconds;
                Console.WriteLine($"   ⏱️ Total resolution change recovery time: {recoveryMs:F2}ms");
                _resolutionChangeStartTime = DateTime.MinValue; // Reset
            }
        }

        _lastFrameReceivedTime = DateTime.UtcNow;  // Frame window timeout

        _framesDecoded++;
        _totalFramesReceived++;
        _totalFramesDecoded++;
        _framesInLastSecond++;

        // ==================== E2E 지연 계산 ====================
        // 서버에서 캡처한 시점(captureUtcTicks) → 클라이언트에 프레임 도착한 시점
        double e2eMs = 0;
        // A zero capture value means the frame carried no timing header, so latency is not
        // measured and the latency drop cannot apply.
        if (frame.CaptureUtcTicks > 0)
        {
            // 클라이언트 현재 시각 (마이크로초)
            var clientNowUs = TimeSync.ClientToServerTime(TimeSync.GetCurrentUnixMs()) * 1000;
            // 지연 = 클라이언트 도착 시점 - 서버 캡처 시점
            e2eMs = TimeSync.CalculateLatencyMsFromUs(frame.CaptureUtcTicks, clientNowUs);

        // Held for the stats loop. When a frame has no capture time, the last measured value is
        // kept.
        _currentE2ELatencyMs = e2eMs;

            // Drop frames with latency too high while newer frames are waiting, never two in a row (a steady high latency still shows video)
            if (e2eMs > MAX_ACCEPTABLE_LATENCY_MS && !_frameQueue.IsEmpty && !_previousFrameDroppedOld)
            {
                // Example: with a packet still queued, frames arrive at 130 ms and then 125 ms
                // E2E. The first is dropped; the second is shown because the flag is set, and the
                // flag clears once that frame is handed on. In TCP mode nothing is queued, so this
                // drop never applies.
                _previousFrameDroppedOld = true;
                _droppedFramesOld++;
                _totalFramesDropped++;
                // Logs the first four drops and then every thirtieth.
                if ((_droppedFramesOld % 30) == 0 || _droppedFramesOld < 5)
                {
                    Console.WriteLine($"⚠️ Dropping old frame: E2E={e2eMs:F1}ms > {MAX_ACCEPTABLE_LATENCY_MS}ms (Total dropped: {_droppedFramesOld})");
                }
                frame.Dispose();
                return;
            }
            
            // Latency report: every 300 frames (~5s at 60fps)
            if (LogSampler.EveryN(_totalFramesDecoded, 300))
            {
                Console.WriteLine($"지연: {e2eMs:F2}ms (e:{_currentServerLatencyMs:F2}ms n:{_currentNetworkLatencyMs:F2}ms d:{_currentDecodeLatencyMs:F2}ms)");
            }
        }

        // ==================== Pull-first: enqueue to converter thread ====================
        // This moves CPU-heavy BGRA conversion off the UI thread (Parsec-style)
        _previousFrameDroppedOld = false;
        _converterQueue.Enqueue(frame);
        _converterEvent.Set();
    }

    /// <summary>
    /// Converter thread: dequeues DecodedVideoFrame, fires OnFrameReady for MainWindow.pull
    /// Parsec-style: video conversion happens in parallel with decoding, not on UI thread
    /// </summary>
    private void ConverterThreadProc()
    {
        Console.WriteLine("🎨 [CONVERTER] Thread started (Parsec-style offload)");
        
        while (_converterThreadRunning)
        {
            try
            {
                // Wait for frame or timeout (100ms max)
                _converterEvent.WaitOne(100);
                
                if (!_converterThreadRunning)
                {
                    break;
                }

                // Takes one frame per wake. If several frames were queued behind a single Set, the
                // rest wait for the next Set or for the 100 ms timeout.
                if (!_converterQueue.TryDequeue(out var frame))
                {
                    continue;
                }

                // Fire event to MainWindow (which will Enqueue the frame)
                OnFrameReady?.Invoke(frame);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ [CONVERTER] Thread exception: {ex.Message}");
            }
        }

        Console.WriteLine("🛑 [CONVERTER] Thread stopped");
    }

    /// <summary>
    /// Runs as a detached task for each ConnectAsync, until _isReceiving goes false. About once a
    /// second it derives rates from the per-window counters, raises OnStatsUpdated and
    /// OnDetailedStats, then zeroes the window counters; connection-wide totals are left alone.
    /// </summary>
    private async Task UpdateStatsLoop()
    {
        _connectionStartTime = DateTime.UtcNow;
        _lastStatsTime = DateTime.UtcNow;

        while (_isReceiving)
        {
            await Task.Delay(1000); // Update every second

            var now = DateTime.UtcNow;
            // Uses the measured elapsed time rather than a fixed second, so a late tick does not
            // inflate the rates. For example, 60 packets and 500,000 bytes over 1.002 s give about
            // 59.9 fps and 3,992,015 bps.
            var elapsed = (now - _lastStatsTime).TotalSeconds;

            if (elapsed > 0)
            {
                var stats = new RenderingStats
                {
                    ReceiveFps = _packetsReceived / elapsed,
                    DecodeFps = _framesDecoded / elapsed,
                    Bitrate = (long)((_bytesReceived * 8) / elapsed),
                    TotalPackets = _packetsReceived,
                    TotalFrames = _framesDecoded,
                    TotalBytes = _bytesReceived
                };

                OnStatsUpdated?.Invoke(stats);

                // ===== Detailed stats =====
                // ConnectionDuration는 원본 스케일(초) 사용
                var totalConnectionDuration = (now - _connectionStartTime).TotalSeconds;

                var avgFps = totalConnectionDuration > 0 ? _totalFramesDecoded / totalConnectionDuration : 0;

                // Avg bitrate over 1-second windows
                var avgBitrate = elapsed > 0 ? (long)((_bytesInLastSecond * 8) / elapsed) : 0L;

                // Current FPS from stats loop
                var currentFps = elapsed > 0 ? _framesInLastSecond / elapsed : 0.0;

                // Query TCP assembler stats for drop estimation
                var assemblerStats = _connection.GetAssemblerStats();
                // TCP drops = duplicate chunks + out-of-range chunks
                var tcpDropCount = assemblerStats.DuplicateChunks + assemblerStats.OutOfRangeChunks;
                // The sum is a long and is clamped to int.MaxValue before it is added to
                // DroppedFrames.
                var tcpDropped = tcpDropCount > int.MaxValue ? int.MaxValue : (int)tcpDropCount;

                // FEC stats from the video transport
                var udpStats = _videoTransport?.GetStats();
                var fecTotal = udpStats?.PacketsReceived ?? 0;
                var fecLost = udpStats?.PacketsLost ?? 0;
                var fecRecovered = udpStats?.FecRecovered ?? 0;
                // Percentages
                var fecLossRate = fecTotal > 0 ? ((double)fecLost / fecTotal) * 100.0 : 0;
                // For example, 1000 received, 20 lost and 15 recovered give a 2% loss rate and a
                // 75% recovery rate. A zero denominator yields 0 instead of a division.
                var fecRecoveryRate = fecLost > 0 ? ((double)fecRecovered / fecLost) * 100.0 : 0;

                // FecParityPackets reports 2 when there is no UDP transport.
                var detailedStats = new DetailedStats
                {
                    Resolution = _decoder.Width > 0 ? $"{_decoder.Width}x{_decoder.Height}" : "Unknown",
                    CurrentFps = currentFps,
                    Codec = _decoder.CodecName,
                    HardwareAccel = _decoder.HardwareAccel,
                    PixelFormat = _decoder.PixelFormat,
                    DecodeAttempts = _decoder.DecodeAttempts,
                    DecodeSuccess = _decoder.DecodeSuccess,
                    DecodeErrors = _decoder.DecodeErrors,
                    DecodeSuccessRate = _decoder.DecodeSuccessRate,
                    ConnectionSpeed = avgBitrate,
                    TotalBytesReceived = _totalBytesReceived,
                    PacketsReceived = _totalPacketsReceived,
                    TotalFrames = _totalFramesReceived,
                    DecodedFrames = _totalFramesDecoded,
                    DroppedFrames = _totalFramesDropped + tcpDropped,
                    AssemblerCompletedFrames = assemblerStats.CompletedFrames,
                    AssemblerDuplicateChunks = assemblerStats.DuplicateChunks,
                    AssemblerOutOfRangeChunks = assemblerStats.OutOfRangeChunks,
                    AverageFps = avgFps,
                    AverageBitrate = avgBitrate,
                    ConnectionDuration = totalConnectionDuration,
                    E2ELatencyMs = _currentE2ELatencyMs,
                    ServerLatencyMs = _currentServerLatencyMs,
                    NetworkLatencyMs = _currentNetworkLatencyMs,
                    DecodeLatencyMs = _currentDecodeLatencyMs,
                    RenderLatencyMs = _currentRenderLatencyMs,
                    FecParityPackets = udpStats?.FecParityPackets ?? 2,
                    FecTotalPackets = fecTotal,
                    FecLostPackets = fecLost,
                    FecPacketLossRate = fecLossRate,
                    FecRecoveredFrames = fecRecovered,
                    FecRecoveryRate = fecRecoveryRate
                };

                OnDetailedStats?.Invoke(detailedStats);

                _lastStatsTime = now;
                _packetsReceived = 0;
                _framesDecoded = 0;
                _bytesReceived = 0;
                
                // Reset second-based stats
                _framesInLastSecond = 0;
                _bytesInLastSecond = 0;
            }
        }
    }

    // ==================== Decoder Thread (PULL MODEL) ====================

    /// <summary>
    /// Decoder thread: polls frame queue and decodes frames as availability
    /// This is the PULL half of PUSH+PULL architecture
    /// </summary>
    private void DecoderThreadProc()
    {
        Console.WriteLine("🎬 [DECODER] Thread started (Pull model)");

        // Pull loop. While _framesIn equals _framesOut, it waits on the event for up to 100 ms and
        // takes one packet. When they differ, it polls the queue without waiting and sleeps 1 ms
        // when the queue is empty. The loop ends when Dispose clears _decoderThreadRunning;
        // exceptions are logged and the loop continues.
        while (_decoderThreadRunning)
        {
            try
            {
                // Wait for frame availability (with 100ms timeout for clean shutdown)
                if (_framesIn == _framesOut)
                { 
                    _frameAvailable.WaitOne(100);
                    
                    if (!_decoderThreadRunning)
                    {
                        break;  // Exit loop immediately
                    }

                    // Try to take a frame from the queue
                    if (!_frameQueue.TryDequeue(out var packet))
                        continue;  // No frame available, poll again

                    DecodeFramePacket(packet);
                }
                else
                {
                    // More frames in queue, try to take and decode
                    if (_frameQueue.TryDequeue(out var packet))
                    {
                        DecodeFramePacket(packet);
                    }
                    else
                    {
                        // Queue empty despite _framesIn != _framesOut (rare race)
                        Thread.Sleep(1);
                    }
                }

                // Keep queue stats updated
                _queuedFrames = _frameQueue.Count;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ [DECODER] Thread exception: {ex.Message}");
            }
        }

        Console.WriteLine("🛑 [DECODER] Thread stopped");
    }

    /// <summary>
    /// Decode a single frame packet from queue
    /// </summary>
    private void DecodeFramePacket(VideoFramePacket packet)
    {
        // ALL frames are dropped during decoder reinit
        if (_decoderReinitializing)
        {
            return;
        }

        try
        {
            // 큐 대기시간 계산
            var arrivalTime = TimeSync.GetCurrentUnixMs();
            // Both times come from TimeSync.GetCurrentUnixMs, so this is the wait in milliseconds.
            // For example, a packet enqueued at 1000 and taken at 1150 waited 150 > 100, so a
            // P-frame is dropped if any keyframe is still queued.
            var queueDelayMs = arrivalTime - packet.EnqueueTimeMs;  // 큐 대기시간
            
            // Drop stale non-key frames that a queued keyframe makes unneeded
            if (queueDelayMs > MAX_QUEUE_LATENCY_MS && !packet.IsKeyframe && _frameQueue.Any(p => p.IsKeyframe))
            {
                _droppedFramesByLatency++;
                _totalFramesDropped++;
                return;
            }

            // Counted before decoding, so a failed decode leaves _framesIn ahead of _framesOut.
            _framesIn++;

            // Parse timestamp header from data
            long captureUtcTicks = 0;
            byte[] frame;
            int frameLength = 0;  // Valid data length in frame buffer
            
            // Parse 16-byte timing prefix (not present in BUD mode)
            if (_videoProtocol != 2 && packet.Data.Length >= 16)
            {
                // The two 8-byte header values are read the same way as in the TCP Screen path of
                // HandlePacketReceived.
                var serverCaptureTimeUsUtc = BitConverter.ToInt64(packet.Data, 0);         // captureUtcTicks
                var serverSendTimeUs = BitConverter.ToInt64(packet.Data, 8);
                captureUtcTicks = serverCaptureTimeUsUtc;
                _currentServerLatencyMs = TimeSync.CalculateLatencyMsFromUs(serverCaptureTimeUsUtc, serverSendTimeUs);
                var clientRecvUs = TimeSync.ClientToServerTime(arrivalTime) * 1000;  // 클라이언트 수신 (마이크로초)
                _currentNetworkLatencyMs = Math.Abs(TimeSync.CalculateLatencyMsFromUs(serverSendTimeUs, clientRecvUs));
                
                // Extract valid portion after timing header
                int validDataLength = packet.Data.Length - 16;
                
                // Copy up to valid data length into the frame buffer
                if (_frameBuffer != null && _frameBuffer.Length >= validDataLength)
                {
                    // The shared buffer may be longer than this frame, so frameLength, not the
                    // buffer length, tells the decoder how many bytes are valid.
                    Buffer.BlockCopy(packet.Data, 16, _frameBuffer, 0, validDataLength);
                    frame = _frameBuffer;
                    frameLength = validDataLength;
                }
                else
                {
                    // Allocate an exact-size buffer for this frame
                    frame = new byte[validDataLength];
                    Buffer.BlockCopy(packet.Data, 16, frame, 0, validDataLength);
                    frameLength = validDataLength;
                    
                    // Expand reusable buffer to reduce future allocations
                    if (validDataLength > (_frameBuffer?.Length ?? 0))
                    {
                        // For example, a 600 KB frame with a 512 KB buffer is decoded from a fresh
                        // 600 KB array, and _frameBuffer is replaced by another 600 KB array for
                        // the frames that follow.
                        _frameBuffer = new byte[validDataLength];
                        Console.WriteLine($"[PIPELINE] 🔄 Expanded frame buffer to {validDataLength / 1024}KB");
                    }
                }
            }
            else
            {
                // In BUD mode (protocol 2), or for packets under 16 bytes, the whole payload is
                // decoded and the capture time stays 0, so HandleFrameDecoded measures no latency
                // for the frame.
                frame = packet.Data;
                frameLength = packet.Data.Length;
                _currentServerLatencyMs = 0;
                _currentNetworkLatencyMs = 0;
            }

            // Decode frame
            var decodeStartMs = TimeSync.GetHighPrecisionUnixMs();
            var success = _decoder.DecodePacket(frame, frameLength, captureUtcTicks);
            var decodeEndMs = TimeSync.GetHighPrecisionUnixMs();
            _currentDecodeLatencyMs = decodeEndMs - decodeStartMs;

            if (success)
            {
                _framesOut++;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [DECODER] Decode packet error: {ex.Message}");
        }
    }

    /// <summary>
    /// Cursor packets take effect only after this runs with the render window's handle. It also
    /// starts the clipboard monitor, which is given the same TCP connection.
    /// </summary>
    public void SetupInputCapture(IntPtr windowHandle)
    {
        _cursorSync = new CursorSync(windowHandle);
        _clipboardMonitor = new ClipboardMonitor(windowHandle, _connection);
            
        _clipboardMonitor.Start();
        Console.WriteLine("[PIPELINE] Clipboard monitor started");
    }

    /// <summary>
    /// Input goes out over the UDP input client, not over TCP.
    /// </summary>
    public void SendMouseInput(MouseInputPacket packet)
    {
        _udpInput.SendMouseInput(packet);
    }

    public void SendKeyboardInput(KeyboardInputPacket packet)
    {
        _udpInput.SendKeyboardInput(packet);
    }

    public void SetTargetOutputSize(int width, int height)
    {
        _targetOutputWidth = width;
        _targetOutputHeight = height;
    }

    /// <summary>
    /// Clears the decoder thread flag first, then runs Disconnect, which stops the converter thread
    /// and the timers; disposing the timers again here is harmless because the fields are already
    /// null. The decoder thread is not joined; it leaves its loop at the next flag check.
    /// </summary>
    public void Dispose()
    {
        _isReceiving = false;
        _decoderThreadRunning = false;

        Disconnect();
        
        // Stop timers
        _timeSyncTimer?.Dispose();
        _timeSyncTimer = null;
        _frameWatchdogTimer?.Dispose();
        _frameWatchdogTimer = null;

        _connection?.Dispose();
        _udpInput?.Dispose();
        _clipboardMonitor?.Dispose();
        _decoder?.Dispose();

        // Dispose video transport
        _videoTransport?.Dispose();

        // Dispose audio player
        _audioPlayer?.Dispose();
    }

    /// <summary>
    /// Maps a protocol number to a display name for logs; any other value reads "Unknown".
    /// </summary>
    internal static string GetProtocolName(int proto)
    {
        switch (proto)
        {
            case 0:
                return "TCP";
            case 1:
                return "UDP+FEC";
            case 2:
                return "BUD+UDP";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Queue entry for the pull path: the raw transport bytes, including any 16-byte timing header,
    /// plus the enqueue time that DecodeFramePacket uses to measure queue delay.
    /// </summary>
    private struct VideoFramePacket
    {
        public byte[] Data;
        public uint FrameNumber;
        public bool IsKeyframe;
        public long EnqueueTimeMs;
    }
}
