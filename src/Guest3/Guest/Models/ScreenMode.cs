namespace ZalmeTro.Guest.Models;

/// <summary>
/// Modo de pantalla
/// </summary>
public enum ScreenMode
{
    Fullscreen,
    Windowed
}
