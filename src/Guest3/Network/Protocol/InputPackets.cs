using System.Runtime.InteropServices;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Mouse input payload (16 bytes), the fields of Win32 MOUSEINPUT that the host replays
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MouseInputPacket
{
    public int X;
    public int Y;
    public int MouseData;   // wheel delta / X button
    public uint Flags;      // MOUSEEVENTF_*
}

/// <summary>
/// Keyboard input payload (8 bytes), the fields of Win32 KEYBDINPUT that the host replays
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct KeyboardInputPacket
{
    public ushort VirtualKey;
    public ushort ScanCode;
    public uint Flags;      // KEYEVENTF_*
}
