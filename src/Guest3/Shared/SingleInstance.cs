using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalmeTro.Shared;

/// <summary>
/// Named Mutex single-instance enforcement with cross-process activation.
/// Handles minimized-to-system-tray and standard window restore via OS APIs.
/// </summary>
public static class SingleInstance
{
    // SW_RESTORE and SW_SHOW are canonical Win32 constants: https://learn.microsoft.com/en-us/windows/win32/winmsg/window-features
    // SW_RESTORE=9: Restores a minimized window to its previous size and position and activates it.
    // SW_SHOW=5: Displays the window in its current size and position and activates it.
    private const int SW_RESTORE = 9;

    // SW_SHOW Activates the window and displays it in its current size and position.
    private const int SW_SHOW = 5;

    // SW_SHOWNORMAL Activates and displays a window. If the window is minimized or maximized, the system restores it to its original size and position.
    private const int SW_SHOWNORMAL = 1;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    // Event handle for signaling existing instance to show its window
    private static EventWaitHandle? _showEvent;
    private static Action? _showWindowCallback;
    private static Mutex? _mutex;

    /// <summary>
    /// Ensures only one instance of the application is running.
    /// Returns true if this is the first instance, false if another instance exists.
    /// Sets up an event listener so subsequent instances can activate this one.
    /// </summary>
    public static bool EnsureSingleInstance(string mutexName, string processName, Action? showWindowCallback = null)
    {
        // We keep a reference so the GC does not collect and abandon it.
#pragma warning disable CA1416
        var mutex = new Mutex(true, mutexName, out var createdNew);
#pragma warning restore CA1416
        if (!createdNew)
        {
            Console.WriteLine($"[SingleInstance] Another instance of {processName} is already running");
            // Signal the existing instance to show its window
            SignalExistingInstance(mutexName);
            return false;
        }

        _showWindowCallback = showWindowCallback;
        _mutex = mutex;

        // Create event to listen for signals from future launches.
        SetupEventListener(mutexName);

        // Prevent the mutex from being garbage collected while the app runs.
        // The OS automatically releases it when the process exits.
        GC.KeepAlive(mutex);
        return true;
    }

    private static void SetupEventListener(string mutexName)
    {
        var eventName = mutexName + "_ShowWindow";

        try
        {
            // Don't pass security parameter - let EventWaitHandle use defaults
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);

            // Start background listener thread
            var listenerThread = new Thread(() =>
            {
                Console.WriteLine($"[SingleInstance] Event listener started");
                while (true)
                {
                    try
                    {
                        _showEvent.WaitOne();
                        Console.WriteLine($"[SingleInstance] Received show window signal");
                        _showWindowCallback?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SingleInstance] Event listener error: {ex.Message}");
                    }
                }
            })
            {
                IsBackground = true
            };
            listenerThread.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleInstance] Failed to setup event listener: {ex.Message}");
        }
    }

    private static void SignalExistingInstance(string mutexName)
    {
        var eventName = mutexName + "_ShowWindow";

        try
        {
            // Open existing event and signal it
            using var eventHandle = EventWaitHandle.OpenExisting(eventName);
            Console.WriteLine($"[SingleInstance] Signaling existing instance to show window");
            eventHandle.Set();
            // Give the existing instance time to show its window
            Thread.Sleep(500);
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // Event doesn't exist (maybe old version), fall back to Win32
            Console.WriteLine($"[SingleInstance] Could not open event, falling back to Win32 API");
            ActivateExistingInstanceFallback(mutexName.Replace("Global\\", ""));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleInstance] Error signaling: {ex.Message}");
        }
    }

    /// <summary>
    /// Fallback activation using Win32 API
    /// </summary>
    private static void ActivateExistingInstanceFallback(string processName)
    {
        try
        {
            var currentProcess = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(processName))
            {
                if (p.Id == currentProcess.Id) continue;

                var hWnd = p.MainWindowHandle;
                if (hWnd != IntPtr.Zero)
                {
                    ShowWindow(hWnd, SW_RESTORE);
                    ShowWindow(hWnd, SW_SHOW);
                    ShowWindow(hWnd, SW_SHOWNORMAL);
                    Thread.Sleep(150);
                    SetForegroundWindow(hWnd);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleInstance] Fallback error: {ex.Message}");
        }
    }
}
