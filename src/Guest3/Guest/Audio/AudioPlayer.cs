using System;
using NAudio.Wave;
using Concentus.Structs;  // Opus decoder

namespace ZalmeTro.Guest.Audio
{
    /// <summary>
    /// Audio playback using NAudio + Opus decoder
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private IWavePlayer _waveOut;
        private BufferedWaveProvider _waveProvider;
        private OpusDecoder _decoder;
        private bool _isPlaying;

        private readonly int _sampleRate = 48000;
        private readonly int _channels = 2;
        private readonly int _frameSize = 960;  // 20ms @ 48kHz

        public event Action<string> OnError;

        public bool IsPlaying => _isPlaying;

        /// <summary>
        /// Initialize audio player and Opus decoder
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Create Opus decoder
                _decoder = new OpusDecoder(_sampleRate, _channels);

                // Create wave format (PCM 16-bit)
                var waveFormat = new WaveFormat(_sampleRate, 16, _channels);

                // Buffered provider with ~2 second buffer
                _waveProvider = new BufferedWaveProvider(waveFormat)
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true
                };

                // Create output device
                _waveOut = new WaveOutEvent
                {
                    DesiredLatency = 100  // 100ms latency
                };

                // Two seconds of 48 kHz 16-bit stereo is 384000 bytes. Once that is full, new
                // samples are discarded instead of throwing.
                _waveOut.Init(_waveProvider);

                Console.WriteLine($"[AUDIO] Player initialized: {_sampleRate}Hz, {_channels}ch");
                return true;
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Audio player initialization failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Start playback
        /// </summary>
        public void Start()
        {
            // Calling this before Initialize, or while already playing, does nothing.
            if (_isPlaying || _waveOut == null)
                return;

            try
            {
                _waveOut.Play();
                _isPlaying = true;
                Console.WriteLine("[AUDIO] Started playing");
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Failed to start audio playback: {ex.Message}");
            }
        }

        /// <summary>
        /// Stop playback
        /// </summary>
        public void Stop()
        {
            if (!_isPlaying || _waveOut == null)
                return;

            try
            {
                _waveOut.Stop();
                // Clearing here stops a later Start from replaying audio queued before the stop.
                _waveProvider?.ClearBuffer();
                _isPlaying = false;
                Console.WriteLine("[AUDIO] Stopped playing");
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Failed to stop audio playback: {ex.Message}");
            }
        }

        /// <summary>
        /// Process Opus audio packet from network
        /// </summary>
        public void ProcessAudioPacket(byte[] opusData)
        {
            // Packets are dropped before Initialize has run, after Dispose, and when empty.
            if (_decoder == null || _waveProvider == null || opusData.Length == 0)
                return;

            try
            {
                // Decode Opus to PCM
                short[] pcmData = new short[_frameSize * _channels];
                // Capacity is one 20 ms frame per channel, 960 × 2 = 1920 shorts. The return value
                // counts samples per channel, not interleaved shorts.
                int decodedSamples = _decoder.Decode(opusData, 0, opusData.Length, pcmData, 0, _frameSize, false);

                if (decodedSamples > 0)
                {
                    // Convert short[] to byte[]
                    byte[] pcmBytes = new byte[decodedSamples * _channels * 2];
                    Buffer.BlockCopy(pcmData, 0, pcmBytes, 0, pcmBytes.Length);

                    // Add to buffer
                    _waveProvider.AddSamples(pcmBytes, 0, pcmBytes.Length);
                }
            }
            catch (Exception ex)
            {
                // Decode failures are only logged, not raised through OnError, so one bad packet
                // loses just its own frame.
                Console.WriteLine($"[AUDIO] Decode error: {ex.Message}");
            }
        }

        /// <summary>
        /// Get buffered duration
        /// </summary>
        public TimeSpan GetBufferedDuration()
        {
            // Returns zero before Initialize and after Dispose.
            return _waveProvider?.BufferedDuration ?? TimeSpan.Zero;
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Stop does nothing unless playing. The output device is disposed either way.
            Stop();

            _waveOut?.Dispose();
            _waveOut = null;

            _waveProvider = null;
            _decoder = null;

            Console.WriteLine("[AUDIO] Disposed");
        }
    }
}
