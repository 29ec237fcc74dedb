using System.Net;
using System.IO.Compression;

namespace ZalmeTro.Tests;

public class AutoUpdateTests : IClassFixture<Desktop>
{
    readonly Desktop _desktop;
    readonly string _dir = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));

    public AutoUpdateTests(Desktop desktop) => _desktop = desktop;

    [Fact]
    public void Update_DownloadsEveryListedFile_AndRestartsTarget()
    {
        var target = Desktop.MakeTarget(Path.Combine(_dir, "app"));
        using var server = Serve(out int port);
        var otherDir = Path.Combine(_dir, "app", "data");
        File.WriteAllLines(Path.Combine(_dir, "app", "new.upt"), new[]
        {
            "1.2.3", "2",
            $"http://127.0.0.1:{port}/files/", "{app}/lib", "one.dll",
            $"http://127.0.0.1:{port}/other/", "{app}/data", "two.txt",
        });

        using var updater = _desktop.StartAutoUpdate(target);
        Assert.True(Desktop.WaitForFile(Path.Combine(_dir, "app", "started.txt"), TimeSpan.FromSeconds(60)));
        Assert.Equal("content of /files/one.dll", File.ReadAllText(Path.Combine(_dir, "app", "lib", "one.dll")));
        Assert.Equal("content of /other/two.txt", File.ReadAllText(Path.Combine(otherDir, "two.txt")));
        Assert.True(updater.WaitForExit(15000));
    }

    [Fact]
    public void Update_WithFolderOutsideApp_ShowsError_AndWritesNothingThere()
    {
        var target = Desktop.MakeTarget(Path.Combine(_dir, "app"));
        using var server = Serve(out int port);
        File.WriteAllLines(Path.Combine(_dir, "app", "new.upt"), new[] { "1.2.3", "1", $"http://127.0.0.1:{port}/", "{app}/../elsewhere", "two.txt" });

        using var updater = _desktop.StartAutoUpdate(target);
        try
        {
            Assert.True(_desktop.WaitForWindow("Update Error", TimeSpan.FromSeconds(60)));
            Assert.False(Directory.Exists(Path.Combine(_dir, "elsewhere")));
        }
        finally
        {
            updater.Kill();
        }
    }

    [Fact]
    public void Restart_ExtractsDataZipOverExistingFiles_RemovesIt_AndRestartsTarget()
    {
        var target = Desktop.MakeTarget(Path.Combine(_dir, "app"));
        var appDir = Path.Combine(_dir, "app");
        File.WriteAllText(Path.Combine(appDir, "a.txt"), "old");
        using (var zip = ZipFile.Open(Path.Combine(appDir, "data.zip"), ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("a.txt").Open())) w.Write("new");
            using (var w = new StreamWriter(zip.CreateEntry("sub/b.txt").Open())) w.Write("bee");
        }

        using var updater = _desktop.StartAutoUpdate("--restart", target);
        Assert.True(Desktop.WaitForFile(Path.Combine(appDir, "started.txt"), TimeSpan.FromSeconds(60)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "a.txt")));
        Assert.Equal("bee", File.ReadAllText(Path.Combine(appDir, "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(appDir, "data.zip")));
        Assert.True(updater.WaitForExit(15000));
    }

    [Fact]
    public void Update_WithShortUpt_ShowsError_AndWritesNothing()
    {
        var target = Desktop.MakeTarget(Path.Combine(_dir, "app"));
        File.WriteAllLines(Path.Combine(_dir, "app", "new.upt"), new[] { "1.2.3" });

        using var updater = _desktop.StartAutoUpdate(target);
        try
        {
            Assert.True(_desktop.WaitForWindow("Update Error", TimeSpan.FromSeconds(60)));
            Assert.Equal(new[] { "new.upt", "target" }, Directory.GetFiles(Path.Combine(_dir, "app")).Select(Path.GetFileName).Order());
        }
        finally
        {
            updater.Kill();
        }
    }

    [Fact]
    public void MissingTarget_ShowsError_AndStartsNoForm()
    {
        using var updater = _desktop.StartAutoUpdate(Path.Combine(_dir, "nothing-here"));
        try
        {
            Assert.True(_desktop.WaitForWindow("Error", TimeSpan.FromSeconds(60)));
            Assert.False(_desktop.WaitForWindow("Updating", TimeSpan.FromSeconds(1)));
            Assert.False(Directory.Exists(_dir));
        }
        finally
        {
            updater.Kill();
        }
    }

    // Answers every GET with "content of <path>".
    static HttpListener Serve(out int port)
    {
        port = FreePort();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                var body = System.Text.Encoding.UTF8.GetBytes("content of " + ctx.Request.Url!.AbsolutePath);
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        return server;
    }

    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
