/*
 * A TextWriter that handles each WriteLine(string) under one lock. It writes a timestamped line to
 * an appended log file, echoes the plain text to the console writer captured at construction, and
 * hands the text to an optional callback.
 */
using System;
using System.IO;

namespace ZalmeTro.Guest.Logging;

public class Logger : TextWriter
{
    private readonly StreamWriter _fileWriter;
    private readonly TextWriter _originalConsole;
    private readonly Action<string>? _logCallback;
    private readonly object _lock = new();
    private bool _isEnabled = true;

    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

    public Logger(string logFilePath, Action<string>? logCallback = null)
    {
        var directory = Path.GetDirectoryName(logFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        // Console.Out as it is now. If this instance is later installed as Console.Out, echoes go
        // to the previous writer and not back into this one.
        _originalConsole = Console.Out;
        // AutoFlush puts each line on disk as soon as it is written.
        _fileWriter = new StreamWriter(logFilePath, append: true) { AutoFlush = true };
        _logCallback = logCallback;
    }
    
    public void SetEnabled(bool enabled)
    {
        _isEnabled = enabled;
    }

    public override void WriteLine(string? value)
    {
        // Null or empty lines are dropped, and so is every line while the logger is disabled.
        if (string.IsNullOrEmpty(value) || !_isEnabled) return;

        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var timestampedMessage = $"[{timestamp}] {value}";

        lock (_lock)
        {
            try
            {
                // An exception from the file, the console or the callback is swallowed by the
                // empty catch. Any outputs after the failing one are skipped for that line.
                _fileWriter.WriteLine(timestampedMessage);
                _originalConsole.WriteLine(value);
                _logCallback?.Invoke(value);
            }
            catch { }
        }
    }

    /// <summary>
    /// Write without a newline is dropped, so only WriteLine text reaches the outputs.
    /// </summary>
    public override void Write(string? value) { }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _fileWriter?.Dispose();
        base.Dispose(disposing);
    }
}
