using System;

namespace ZalmeTro.Guest.UI;

/// <summary>
/// Progress of a clipboard transfer to the server
/// </summary>
public class TransferProgressForm
{
    public void Complete()
    {
        Console.WriteLine("[TRANSFER] Complete");
    }

    public void SetError(string message)
    {
        Console.WriteLine($"[TRANSFER] Error: {message}");
    }
}
