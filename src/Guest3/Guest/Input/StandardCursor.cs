using System;
using System.Runtime.InteropServices;

namespace ZalmeTro.Guest.Input;

/// <summary>
/// Standard system cursor sent by the server (ID 0-16)
/// </summary>
public enum StandardCursor : ushort
{
    Arrow, IBeam, Wait, Cross, UpArrow, SizeNWSE, SizeNESW, SizeWE, SizeNS, SizeAll,
    No, Hand, AppStarting, Help, Pin, Person, Size
}

/// <summary>
/// Maps StandardCursor to the Win32 IDC_* cursor and loads it (user32 LoadCursor)
/// </summary>
public static class StandardCursorMapper
{
    private static readonly int[] IdcValues =
    {
        32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646,
        32648, 32649, 32650, 32651, 32671, 32672, 32640
    };

    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

    public static IntPtr GetSystemCursorHandle(StandardCursor cursor)
    {
        return LoadCursor(IntPtr.Zero, (IntPtr)IdcValues[(int)cursor]);
    }
}
