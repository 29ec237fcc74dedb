namespace ZalmeTro.Network.Protocol;

/// <summary>
/// TCP packet types (carried in ZalmeTroPacketHeader.Type)
/// </summary>
public enum PacketType : ushort
{
    Screen = 0x10,                    // [capture µs i64][send µs i64][frame]
    ScreenMessage = 0x11,             // ScreenEnd (guest → server)
    ServerInfo = 0x12,
    TimeSync = 0x13,                  // 8 bytes Unix ms
    HandshakeReady = 0x14,
    DecoderReady = 0x15,
    Audio = 0x16,
    StandardCursor = 0x17,
    CustomCursorFull = 0x18,
    CustomCursorRef = 0x19,
    Clipboard = 0x1A,
    ClipboardFileNotification = 0x1B,
    ClipboardPasteFiles = 0x1C,
    ConnectionRejected = 0x1D,
    AuthResponse = 0x1E,              // server → guest: REJECT / ACCEPT
    StartAuth = 0x1F,                 // guest → server: auth token, server → guest: Ack1 ("1")
    RequestIDR = 0x20,
    FecStats = 0x21
}
