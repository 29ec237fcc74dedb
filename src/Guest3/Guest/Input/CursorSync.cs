/*
 * Turns cursor updates from the remote side into native Windows cursor handles and passes them to
 * ImGuiApp.SetCurrentCursor. Standard cursors come from StandardCursorMapper as system handles.
 * Custom cursors arrive as encoded image bytes keyed by a hash, and CreateCursorFromBitmap turns
 * them into cursors with the requested hotspot. Those handles go into a hash-keyed cache of up to
 * 300 entries, so later SetCustomCursorRef calls can reuse them without resending the image.
 * _currentCursor and _isCustomCursor record the handle in use, so ClearCache and Dispose know
 * which handles this instance created and must destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Input;

/// <summary>
/// Información de cursor personalizado
/// </summary>
public class CursorInfo
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int HotspotX { get; init; }
    public required int HotspotY { get; init; }
    public required byte[] ImageData { get; init; }
}

/// <summary>
/// Gestiona la sincronización del cursor Windows en el Guest
/// Aplica cursores remotos usando Windows API nativa
/// </summary>
public class CursorSync : IDisposable
{
    private readonly IntPtr _hwnd;

    /// <summary>
    /// Handle last passed to ImGuiApp. _isCustomCursor tells whether it was created here, and so
    /// must be destroyed here, or is a system handle from StandardCursorMapper.
    /// </summary>
    private IntPtr _currentCursor = IntPtr.Zero;
    private bool _isCustomCursor = false;
    
    /// <summary>
    /// Cap on cached custom cursors. Once it is reached, SetCustomCursorFull destroys and removes
    /// one entry before adding the new one.
    /// </summary>
    private const int MAX_CURSOR_CACHE = 300;
    /// <summary>
    /// Maps the sender's cursor hash to a cursor handle owned by this instance. Each handle is
    /// destroyed with DestroyCursor on eviction or in ClearCache.
    /// </summary>
    private Dictionary<string, IntPtr> _cursorCache = new Dictionary<string, IntPtr>();

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref ICONINFO icon);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO pIconInfo);

    [DllImport("user32.dll")]
    private static extern bool DestroyCursor(IntPtr hCursor);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);
    
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public CursorSync(IntPtr hwnd)
    {
        _hwnd = hwnd;
    }

    /// <summary>
    /// Limpia el cache de cursores (llamar al desconectar)
    /// </summary>
    public void ClearCache()
    {
        // Destruir todos los cursores cacheados
        foreach (var cursor in _cursorCache.Values)
        {
            // The handle in use is skipped here and handled once below, only when it is a custom
            // cursor, so it is not destroyed twice.
            if (cursor != IntPtr.Zero && cursor != _currentCursor)
            {
                DestroyCursor(cursor);
            }
        }
        _cursorCache.Clear();
        
        if (_currentCursor != IntPtr.Zero && _isCustomCursor)
        {
            DestroyCursor(_currentCursor);
            _currentCursor = IntPtr.Zero;
            _isCustomCursor = false;
        }
        
        Console.WriteLine($"[CursorSync] Cache cleared");
    }

    /// <summary>
    /// Aplica un cursor estándar del sistema
    /// </summary>
    public void SetStandardCursor(StandardCursor cursor)
    {
        try
        {
            // Mapear StandardCursor a IDC and cargar cursor del sistema
            var systemCursorHandle = StandardCursorMapper.GetSystemCursorHandle(cursor);
            
            // A zero handle means the system cursor could not be loaded, and the current cursor is
            // left as it was.
            if (systemCursorHandle != IntPtr.Zero)
            {
                // System handles are not created here, so _isCustomCursor is cleared to keep
                // ClearCache from destroying this one.
                _currentCursor = systemCursorHandle;
                _isCustomCursor = false;
                
                ZalmeTro.Guest.App.ImGuiApp.SetCurrentCursor(systemCursorHandle);
            }
            else
            {
                Console.WriteLine($"[CursorSync] WARNING: LoadCursor failed for {cursor}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CursorSync] Failed to set standard cursor: {ex.Message}");
        }
    }

    /// <summary>
    /// Aplica un cursor personalizado con imageData completo
    /// </summary>
    public void SetCustomCursorFull(string hash, CursorInfo cursorInfo)
    {
        try
        {
            // Si ya está en cache, usar directamente
            if (_cursorCache.TryGetValue(hash, out var cachedCursor))
            {
                // A hash already seen skips decoding entirely, and cursorInfo.ImageData is not
                // read in that case.
                _currentCursor = cachedCursor;
                _isCustomCursor = true;
                ZalmeTro.Guest.App.ImGuiApp.SetCurrentCursor(cachedCursor);
                return;
            }

            // Crear cursor desde bitmap
            using (var ms = new MemoryStream(cursorInfo.ImageData))
            using (var bitmap = new Bitmap(ms))
            {
                // ImageData must be in a format Bitmap can decode. A decoding failure throws, is
                // logged by the catch below, and leaves the cursor unchanged.
                IntPtr cursorHandle = CreateCursorFromBitmap(bitmap, cursorInfo.HotspotX, cursorInfo.HotspotY);
                
                // On a zero handle nothing is cached and the previous cursor stays active.
                if (cursorHandle != IntPtr.Zero)
                {
                    // Limpiar cache si está lleno (evitar memory leaks)
                    if (_cursorCache.Count >= MAX_CURSOR_CACHE)
                    {
                        // Takes the first key the dictionary enumerates and destroys its handle,
                        // so the count stays at most 300 after the new entry is added.
                        var oldestKey = _cursorCache.Keys.First();
                        DestroyCursor(_cursorCache[oldestKey]);
                        _cursorCache.Remove(oldestKey);
                    }
                    
                    _cursorCache[hash] = cursorHandle;
                    _currentCursor = cursorHandle;
                    _isCustomCursor = true;
                    
                    ZalmeTro.Guest.App.ImGuiApp.SetCurrentCursor(cursorHandle);
                    
                    // Only the first five creations are logged, to keep console output short.
                    if (_cursorCache.Count <= 5)
                    {
                        Console.WriteLine($"[CursorSync] Custom cursor created: {hash.Substring(0, 8)}... ({cursorInfo.Width}x{cursorInfo.Height})");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CursorSync] Failed to set custom cursor: {ex.Message}");
        }
    }

    /// <summary>
    /// Aplica un cursor personalizado por referencia (ya cacheado)
    /// </summary>
    public void SetCustomCursorRef(string hash)
    {
        try
        {
            if (_cursorCache.TryGetValue(hash, out var cachedCursor))
            {
                _currentCursor = cachedCursor;
                _isCustomCursor = true;
                ZalmeTro.Guest.App.ImGuiApp.SetCurrentCursor(cachedCursor);
            }
            else
            {
                // A miss leaves the current cursor unchanged. A hash becomes known only after
                // SetCustomCursorFull has cached it.
                Console.WriteLine($"[CursorSync] Cache MISS: {hash.Substring(0, 8)}...");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CursorSync] Failed to set ref cursor: {ex.Message}");
        }
    }

    /// <summary>
    /// Crea un cursor HICON desde un bitmap
    /// </summary>
    private IntPtr CreateCursorFromBitmap(Bitmap bitmap, int hotspotX, int hotspotY)
    {
        IntPtr hIcon = IntPtr.Zero;
        
        try
        {
            // IMPORTANTE: Windows icons DEBEN tener PixelFormat.Format32bppArgb
            // Convertir el bitmap si no está en el formato correcto
            Bitmap argbBitmap;
            // Non-ARGB images are redrawn onto a transparent 32bpp ARGB canvas so alpha survives
            // in the icon. ARGB input is cloned, so the using below disposes only the copy and
            // never the caller's bitmap.
            if (bitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
            {
                argbBitmap = new Bitmap(bitmap.Width, bitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(argbBitmap))
                {
                    g.Clear(Color.Transparent);
                    g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                }
            }
            else
            {
                argbBitmap = (Bitmap)bitmap.Clone();
            }
            
            using (argbBitmap)
            {
                // Obtener HICON del bitmap
                hIcon = argbBitmap.GetHicon();
                // GetHicon yields an icon without the wanted hotspot. It is only an intermediate
                // handle.
                if (hIcon == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }

                // Obtener info del icon
                if (!GetIconInfo(hIcon, out ICONINFO iconInfo))
                {
                    // GetIconInfo failed, so only the intermediate icon needs releasing.
                    DestroyIcon(hIcon);
                    return IntPtr.Zero;
                }

                try
                {
                    // Modificar hotspot
                    iconInfo.fIcon = false; // Es cursor, no icono
                    // The ICONINFO filled by GetIconInfo holds fresh copies of the mask and color
                    // bitmaps. With fIcon false and the hotspot set, CreateIconIndirect builds a
                    // new cursor from them. For example, a hotspot of (0,0) puts the click point
                    // on the top-left pixel.
                    iconInfo.xHotspot = hotspotX;
                    iconInfo.yHotspot = hotspotY;

                    // Crear cursor con el hotspot correcto
                    return CreateIconIndirect(ref iconInfo);
                }
                finally
                {
                    // Liberar bitmaps temporales de iconInfo
                    if (iconInfo.hbmMask != IntPtr.Zero)
                        DeleteObject(iconInfo.hbmMask);
                    // This finally runs after CreateIconIndirect has returned, so the new cursor
                    // already has its own bitmaps. The mask, the color bitmap and the intermediate
                    // icon can all be freed here.
                    if (iconInfo.hbmColor != IntPtr.Zero)
                        DeleteObject(iconInfo.hbmColor);
                    // Liberar el HICON original
                    if (hIcon != IntPtr.Zero)
                        DestroyIcon(hIcon);
                    // Zeroing hIcon keeps the catch below from destroying it a second time.
                    hIcon = IntPtr.Zero;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CursorSync] Failed to create cursor: {ex.Message}");
            // Any exception yields a zero handle, which callers treat as no cursor created.
            if (hIcon != IntPtr.Zero)
                DestroyIcon(hIcon);
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Releases the cursors created here through ClearCache. The window handle is not released,
    /// because this class does not create it.
    /// </summary>
    public void Dispose()
    {
        // Limpiar cache de cursores
        ClearCache();
    }

    // Windows API structures
    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        /// <summary>
        /// Sequential layout must follow the native ICONINFO field order used by GetIconInfo and
        /// CreateIconIndirect. The bool field marshals as a 4-byte Win32 BOOL.
        /// </summary>
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }
}
