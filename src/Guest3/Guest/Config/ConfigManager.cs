using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalmeTro.Guest.Config
{
    /// <summary>
    /// Configuration file manager (ini format)
    /// </summary>
    public class ConfigManager
    {
        private readonly string _filePath;
        private Dictionary<string, Dictionary<string, string>> _data;

        public ConfigManager(string fileName = "Guest3.ini")
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _filePath = Path.Combine(baseDir, fileName);
            // Section and key lookups ignore case, so "settings" and "Settings" share one entry.
            _data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            SetDefaults();
        }

        private void SetDefaults()
        {
            // Settings section defaults
            SetInt("Settings", "Quality", 2);  // 2 = Mid
            // FrameSpeed is an index, not a frame rate: 3 stands for 60 fps.
            SetInt("Settings", "FrameSpeed", 3);  // 3 = 60fps
            SetInt("Settings", "Protocol", 0);  // 0 = UDP
            SetBool("Settings", "GraphicsAccel", true);
            SetBool("Settings", "Sound", true);
            SetBool("Settings", "ShowCursor", true);
            SetBool("Settings", "ConfineMouse", false);
            SetBool("Settings", "FpsMouseMode", false);
            
            // UI section defaults
            SetBool("UI", "ShowStats", true);
            // -1 is the marker for automatic sizing.
            SetFloat("UI", "TopPanelPercent", -1f);  // -1 = auto
        }

        /// <summary>
        /// Load configuration from file
        /// </summary>
        public void Load()
        {
            // Defaults are reapplied first, so keys missing from the file keep their default
            // values and file entries overwrite them. Other keys already set in memory survive a
            // reload.
            SetDefaults();

            if (!File.Exists(_filePath))
            {
                Console.WriteLine($"[Config] File not found: {_filePath}, using defaults");
                // A missing file is created with only the values currently in memory.
                Save();  // Create default file
                return;
            }

            try
            {
                // Keys that appear before any header land in the "" section. Save writes that
                // section as "[]", which parses back to "".
                string currentSection = "";
                var lines = File.ReadAllLines(_filePath);

                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();

                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                        continue;

                    // Section header
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        if (!_data.ContainsKey(currentSection))
                            _data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        continue;
                    }

                    // Key-value pair
                    int eqIndex = line.IndexOf('=');
                    // The key must be non-empty: lines with no '=' or starting with '=' are
                    // ignored. Only the first '=' splits the line, so values may contain '='.
                    if (eqIndex > 0)
                    {
                        string key = line.Substring(0, eqIndex).Trim();
                        string value = line.Substring(eqIndex + 1).Trim();

                        if (!_data.ContainsKey(currentSection))
                            _data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        _data[currentSection][key] = value;
                    }
                }

                Console.WriteLine($"✅ [Config] Loaded from {_filePath}");
            }
            catch (Exception ex)
            {
                // If reading fails partway, the lines already parsed stay applied on top of the
                // defaults.
                Console.WriteLine($"❌ [Config] Failed to load: {ex.Message}");
            }
        }

        /// <summary>
        /// Save configuration to file
        /// </summary>
        public void Save()
        {
            try
            {
                using (var writer = new StreamWriter(_filePath, false, Encoding.UTF8))
                {
                    writer.WriteLine("; Guest3 Configuration File");
                    writer.WriteLine($"; Auto-generated on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    writer.WriteLine();

                    foreach (var section in _data)
                    {
                        writer.WriteLine($"[{section.Key}]");
                        foreach (var kv in section.Value)
                        {
                            writer.WriteLine($"{kv.Key}={kv.Value}");
                        }
                        writer.WriteLine();
                    }
                }

                Console.WriteLine($"✅ [Config] Saved to {_filePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ [Config] Failed to save: {ex.Message}");
            }
        }

        // Getters
        public string GetString(string section, string key, string defaultValue = "")
        {
            if (_data.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var value))
                return value;
            return defaultValue;
        }

        public int GetInt(string section, string key, int defaultValue = 0)
        {
            // Uses the current culture. A missing or non-numeric value returns defaultValue.
            return int.TryParse(GetString(section, key), out int result) ? result : defaultValue;
        }

        public float GetFloat(string section, string key, float defaultValue = 0f)
        {
            // Invariant culture matches SetFloat, so "0.5" round-trips even where the locale uses
            // a comma decimal separator.
            return float.TryParse(GetString(section, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }

        public bool GetBool(string section, string key, bool defaultValue = false)
        {
            // Accepts true/1/yes and false/0/no in any case. Anything else, including a missing
            // key, gives defaultValue.
            string val = GetString(section, key).ToLower();
            if (val == "true" || val == "1" || val == "yes") return true;
            if (val == "false" || val == "0" || val == "no") return false;
            return defaultValue;
        }

        // Setters
        public void SetString(string section, string key, string value)
        {
            if (!_data.ContainsKey(section))
                _data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _data[section][key] = value;
        }

        public void SetInt(string section, string key, int value)
        {
            SetString(section, key, value.ToString());
        }

        public void SetFloat(string section, string key, float value)
        {
            SetString(section, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void SetBool(string section, string key, bool value)
        {
            SetString(section, key, value ? "true" : "false");
        }
    }
}
