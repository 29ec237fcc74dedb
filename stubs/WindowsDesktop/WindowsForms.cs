// Stand-in for the three Windows-desktop calls Guest3 makes (System.Windows.Forms), compiled only off Windows:
// a process-local clipboard and a message box printed to the console.
using System.Drawing;

namespace System.Windows.Forms;

public static class Clipboard
{
    private static readonly object _lock = new();
    private static string? _text;
    private static Image? _image;

    public static void SetText(string text)
    {
        lock (_lock) { _text = text; _image = null; }
    }

    public static void SetImage(Image image)
    {
        lock (_lock) { _image = (Image)image.Clone(); _text = null; }
    }

    public static bool ContainsText()
    {
        lock (_lock) return !string.IsNullOrEmpty(_text);
    }

    public static string GetText()
    {
        lock (_lock) return _text ?? "";
    }
}

public enum MessageBoxButtons { OK }

public enum MessageBoxIcon { Warning }

public static class MessageBox
{
    public static void Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Console.WriteLine($"[MessageBox] {icon}: {caption} - {text}");
    }
}
