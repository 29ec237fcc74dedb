using System.IO;
using System.Media;
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Audio
{
    public static class SoundManager
    {
        private static bool _initialized = false;
        private static SoundPlayer _clickSound;
        private static readonly object _lock = new object();

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized) return;
                try
                {
                    string clickPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", "click.wav");
                    if (File.Exists(clickPath))
                    {
                        _clickSound = new SoundPlayer(clickPath);
                        _clickSound.Load(); // Pre-load
                        _initialized = true;
                        System.Console.WriteLine($"✅ [SoundManager] Click sound loaded: {clickPath}");
                    }
                    else
                    {
                        System.Console.WriteLine($"⚠️ [SoundManager] Click sound not found: {clickPath}");
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine($"❌ [SoundManager] Failed to load click sound: {ex.Message}");
                }
            }
        }

        public static void PlayClick()
        {
            var clickSound = _clickSound;
            if (!_initialized || clickSound == null) return;
            try
            {
                // Play async to avoid blocking Rendering thread
                Task.Run(() => clickSound.Play());
            }
            catch { }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                _clickSound?.Dispose();
                _clickSound = null;
                _initialized = false;
                System.Console.WriteLine("[SoundManager] Shutdown complete");
            }
        }
    }
}
