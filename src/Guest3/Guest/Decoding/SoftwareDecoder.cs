using System;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// Software Decoder (CPU-only)
    /// CPU fallback when no hardware acceleration is available
    /// </summary>
    public sealed partial class SoftwareDecoder : IVideoDecoder
    {
        private unsafe AVCodecContext* _codecContext;
        private unsafe AVCodecParserContext* _parserContext;
        private unsafe AVFrame* _frame;
        private unsafe AVPacket* _packet;
        private unsafe SwsContext* _swsContext;
        private unsafe AVFrame* _bgraFrame;

        private readonly string _codecName;
        private int _width;
        private int _height;
        private int _lastSwsWidth;
        private int _lastSwsHeight;

        private int _decodeAttempts;
        private int _decodeSuccess;
        private int _decodeErrors;

        private bool _isDisposed;

        public event Action<DecodedVideoFrame> OnFrameDecoded;
        public event Action<string> OnError;
        public event Action<string> OnLog;

        public int Width => _width;
        public int Height => _height;
        public string CodecName => _codecFullName;
        public string HardwareAccel => "기본";
        public string PixelFormat => "BGRA32 (Software)";
        
        public int DecodeAttempts => _decodeAttempts;
        public int DecodeSuccess => _decodeSuccess;
        public int DecodeErrors => _decodeErrors;
        public double DecodeSuccessRate => _decodeAttempts > 0 ? (_decodeSuccess * 100.0 / _decodeAttempts) : 0;

        private string _codecFullName = "Unknown";

        public SoftwareDecoder(string codecName = "hevc")
        {
            _codecName = codecName;
            Console.WriteLine("[SOFTWARE] CPU software decoder (Priority 4 fallback)");
        }

        /// <summary>
        /// Software decoder doesn't need D3D11 device
        /// </summary>
        public void SetD3D11Device(Vortice.Direct3D11.ID3D11Device device, int width, int height)
        {
            // No-op for software decoder
        }

        /// <summary>
        /// Decode a packet (alias for DecodeFrame)
        /// </summary>
        public bool DecodePacket(byte[] data, int length, long captureUtcTicks)
        {
            return DecodeFrame(data[..length], captureUtcTicks);
        }

        public unsafe bool Initialize()
        {
            _isDisposed = false;

            try
            {
                Console.WriteLine($"🖥️ CPU → Software Decoder (CPU-only mode)");

                // Set FFmpeg DLL directory
                ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;

                // Find decoder
                var codecId = _codecName == "hevc" ? AVCodecID.AV_CODEC_ID_HEVC : AVCodecID.AV_CODEC_ID_H264;
                AVCodec* codec = ffmpeg.avcodec_find_decoder(codecId);
                
                if (codec == null)
                {
                    OnError?.Invoke($"Software codec not found: {codecId}");
                    return false;
                }

                // Create codec context
                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                
                if (_codecContext == null)
                {
                    OnError?.Invoke("Failed to allocate codec context");
                    return false;
                }

                // Enable multi-threading for software decoder
                _codecContext->hw_device_ctx = null;  // No hardware context
                _codecContext->thread_count = Environment.ProcessorCount;
                _codecContext->thread_type = ffmpeg.FF_THREAD_SLICE | ffmpeg.FF_THREAD_FRAME;

                // Open codec
                if (ffmpeg.avcodec_open2(_codecContext, codec, null) < 0)
                {
                    OnError?.Invoke("Failed to open software codec");
                    return false;
                }

                _frame = ffmpeg.av_frame_alloc();
                _packet = ffmpeg.av_packet_alloc();
                _parserContext = ffmpeg.av_parser_init((int)codec->id);
                _bgraFrame = ffmpeg.av_frame_alloc();

                if (_bgraFrame == null)
                {
                    OnError?.Invoke("Failed to allocate BGRA frame");
                    return false;
                }

                _codecFullName = _codecName == "hevc" ? "H.265 (HEVC)" : "H.264 (AVC)";

                Console.WriteLine($"✅ Software Decoder initialized: {_codecFullName}");

                return true;
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Software decoder initialization failed: {ex.Message}");
                return false;
            }
        }

        public unsafe void Flush()
        {
            if (_codecContext != null)
            {
                ffmpeg.avcodec_flush_buffers(_codecContext);
                Console.WriteLine("🔄 Software decoder flushed");
            }
        }

        public unsafe void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            if (_swsContext != null)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }

            if (_bgraFrame != null)
            {
                AVFrame* temp = _bgraFrame;
                ffmpeg.av_frame_free(&temp);
                _bgraFrame = null;
            }

            if (_frame != null)
            {
                AVFrame* temp = _frame;
                ffmpeg.av_frame_free(&temp);
                _frame = null;
            }

            if (_packet != null)
            {
                AVPacket* temp = _packet;
                ffmpeg.av_packet_free(&temp);
                _packet = null;
            }

            if (_codecContext != null)
            {
                AVCodecContext* temp = _codecContext;
                ffmpeg.avcodec_free_context(&temp);
                _codecContext = null;
            }

            if (_parserContext != null)
            {
                ffmpeg.av_parser_close(_parserContext);
                _parserContext = null;
            }

            _lastSwsWidth = 0;
            _lastSwsHeight = 0;

            Console.WriteLine("🛑 Software Decoder disposed");
        }
    }
}
