// Stand-in for the sound device Guest3 plays to (System.Media.SoundPlayer, NAudio.WinMM's WaveOutEvent), compiled only off Windows:
// the sound is read as the device would read it, and played to no device.
using NAudio.Wave;

namespace System.Media
{
    public class SoundPlayer : IDisposable
    {
        private readonly string _soundLocation;

        public SoundPlayer(string soundLocation) => _soundLocation = soundLocation;

        public void Load() => File.ReadAllBytes(_soundLocation);

        public void Play() { }

        public void Dispose() { }
    }
}

namespace NAudio.Wave
{
    public class WaveOutEvent : IWavePlayer
    {
        private IWaveProvider? _provider;
        private Thread? _thread;

        public int DesiredLatency { get; set; } = 300;
        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
        public WaveFormat OutputWaveFormat => _provider!.WaveFormat;
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

        public void Play()
        {
            var stopped = PlaybackState == PlaybackState.Stopped;
            PlaybackState = PlaybackState.Playing;
            if (!stopped) return;
            _thread = new Thread(PlaybackLoop) { IsBackground = true };
            _thread.Start();
        }

        public void Pause() => PlaybackState = PlaybackState.Paused;

        public void Stop()
        {
            if (PlaybackState == PlaybackState.Stopped) return;
            PlaybackState = PlaybackState.Stopped;
            _thread?.Join();
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => Stop();

        private void PlaybackLoop()
        {
            var buffer = new byte[_provider!.WaveFormat.AverageBytesPerSecond * DesiredLatency / 1000];
            while (PlaybackState != PlaybackState.Stopped)
            {
                if (PlaybackState == PlaybackState.Playing) _provider.Read(buffer, 0, buffer.Length);
                Thread.Sleep(DesiredLatency);
            }
        }
    }
}
