namespace ZalmeTro.Guest.Models;

/// <summary>
/// Configuración de display del Guest
/// </summary>
public sealed class DisplayConfig
{
    /// <summary>
    /// Modo de pantalla (Fullscreen/Windowed)
    /// </summary>
    public ScreenMode Mode { get; set; }

    /// <summary>
    /// VSync habilitado
    /// </summary>
    public bool VSync { get; set; } = true;

    /// <summary>
    /// Tipo de decodificador a usar
    /// </summary>
    public DecoderType Decoder { get; set; }

    /// <summary>
    /// Mostrar cursor del mouse
    /// </summary>
    public bool ShowCursor { get; set; } = true;

    /// <summary>
    /// Mostrar estadísticas de red en pantalla
    /// </summary>
    public bool ShowStats { get; set; } = true;
}
