namespace ZalmeTro.Guest.Models;

/// <summary>
/// Tipo de decodificador
/// </summary>
public enum DecoderType
{
    Software,
    Hardware
}
