using System.Diagnostics;

namespace ZalmeTro.Tests;

// Runs the real autoupdate.exe under Mono on an Xvfb display of the tests' own.
public sealed class Desktop : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static readonly string AutoUpdateExe = Path.Combine(Root, "src/autoupdate/bin/Debug/net48/autoupdate.exe");

    readonly Process _xvfb;
    public string Display { get; }

    public Desktop()
    {
        int n = 90;
        while (File.Exists($"/tmp/.X{n}-lock")) n++;
        Display = ":" + n;
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"{Display} -screen 0 1024x768x24") { RedirectStandardError = true })!;
        Thread.Sleep(1000);
    }

    public Process StartAutoUpdate(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(AutoUpdateExe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["DISPLAY"] = Display;
        return Process.Start(info)!;
    }

    // Title of a top-level window on this display, found with xdotool.
    public bool WaitForWindow(string title, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            var info = new ProcessStartInfo("xdotool", $"search --name \"{title}\"") { RedirectStandardOutput = true };
            info.Environment["DISPLAY"] = Display;
            using var search = Process.Start(info)!;
            var found = search.StandardOutput.ReadToEnd();
            search.WaitForExit();
            if (found.Trim().Length > 0) return true;
            Thread.Sleep(300);
        }
        return false;
    }

    public static string MakeTarget(string dir)
    {
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, "target");
        File.WriteAllText(target, "#!/bin/sh\necho started >> \"$(dirname \"$0\")/started.txt\"\n");
        File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return target;
    }

    public static bool WaitForFile(string path, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end && !File.Exists(path)) Thread.Sleep(200);
        return File.Exists(path);
    }

    public void Dispose()
    {
        try { _xvfb.Kill(); } catch { }
    }
}
