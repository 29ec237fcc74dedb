using System;
using System.Runtime.InteropServices;

namespace ZalmeTro.Guest.App;

public partial class ImGuiApp
{
    private static IntPtr _currentCursor = IntPtr.Zero;

    [DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr hCursor);

    /// <summary>
    /// Cursor the server shows (Win32 HCURSOR), applied on the window's thread each frame
    /// </summary>
    public static void SetCurrentCursor(IntPtr cursor)
    {
        _currentCursor = cursor;
    }
}
