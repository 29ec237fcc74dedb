/*
 * A borderless window that either updates or restarts a target executable, chosen by the flag
 * passed to its constructor. OnLoad waits briefly, then awaits PerformRestart or PerformUpdate on
 * the UI thread. Restart closes running processes named like the target, prompting the user if any
 * survive, extracts a data.zip found beside the executable, and relaunches it. Update reads
 * new.upt from the same folder, closes the target, downloads each listed file into the application
 * folder and relaunches. Both paths report progress through the two labels and the progress bar
 * and finish with Application.Exit, either directly or through ShowError.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;

namespace AutoUpdater;

public class UpdaterForm : Form
{
    private readonly ProgressBar _progressBar;
    private readonly Label _statusLabel;
    private readonly Label _fileLabel;
    private readonly string _targetExePath;
    /// <summary>
    /// Used as the new process's working directory, as the folder searched for new.upt and
    /// data.zip, and as the replacement for {app} in update paths.
    /// </summary>
    private readonly string _targetExeDir;
    private readonly bool _restartMode;

    public UpdaterForm(string targetExePath, bool restartMode = false)
    {
        _targetExePath = targetExePath;
        // Falls back to the updater's own base directory when GetDirectoryName returns null.
        _targetExeDir = Path.GetDirectoryName(targetExePath) ?? AppDomain.CurrentDomain.BaseDirectory;
        _restartMode = restartMode;
        Text = restartMode ? "Restarting..." : "Updating...";
        Size = new Size(600, 280);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(250, 250, 250);
        DoubleBuffered = true;

        // Draw border
        Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(220, 220, 220), 1);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        var headerPanel = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(600, 60),
            BackColor = Color.FromArgb(70, 130, 180)
        };

        var titleLabel = new Label
        {
            Text = restartMode ? "🔄 Restarting Application" : "⬇ Updating Application",
            Location = new Point(25, 15),
            Size = new Size(550, 30),
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };
        headerPanel.Controls.Add(titleLabel);

        _statusLabel = new Label
        {
            Text = restartMode ? "Preparing to restart..." : "Preparing update...",
            Location = new Point(25, 80),
            Size = new Size(550, 35),
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            ForeColor = Color.FromArgb(60, 60, 60),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _fileLabel = new Label
        {
            Text = "Please wait...",
            Location = new Point(25, 120),
            Size = new Size(550, 25),
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(120, 120, 120),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(25, 160),
            Size = new Size(550, 35),
            Style = ProgressBarStyle.Continuous,
            Value = 0
        };
        _progressBar.ForeColor = Color.FromArgb(70, 130, 180);

        var infoLabel = new Label
        {
            Text = "This will only take a moment...",
            Location = new Point(25, 210),
            Size = new Size(550, 25),
            Font = new Font("Segoe UI", 8, FontStyle.Italic),
            ForeColor = Color.FromArgb(150, 150, 150),
            TextAlign = ContentAlignment.MiddleCenter
        };

        Controls.Add(headerPanel);
        Controls.Add(_statusLabel);
        Controls.Add(_fileLabel);
        Controls.Add(_progressBar);
        Controls.Add(infoLabel);

        // Fade-in: opacity rises by 0.05 every 20 ms, so it takes about 20 ticks, roughly 400 ms,
        // to reach 1, after which the timer stops itself.
        Opacity = 0;
        var fadeTimer = new System.Windows.Forms.Timer { Interval = 20 };
        fadeTimer.Tick += (s, e) =>
        {
            if (Opacity < 1)
                Opacity += 0.05;
            else
                fadeTimer.Stop();
        };
        fadeTimer.Start();
    }

    /// <summary>
    /// Runs as async void, so any exception not caught inside would go unhandled; both Perform
    /// methods catch everything themselves. The half-second delay lets the form appear and start
    /// fading in before the work begins.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await Task.Delay(500);

        if (_restartMode)
        {
            await PerformRestart();
        }
        else
        {
            await PerformUpdate();
        }
    }

    /// <summary>
    /// Closes the target with CloseProcessCompletely; if processes survive, the user either
    /// cancels, which exits without relaunching, or forces a retry through CloseProcess, whose
    /// rethrown errors land in the catch below and go to ShowError.
    /// </summary>
    private async Task PerformRestart()
    {
        try
        {
            UpdateStatus("🔄 Closing application...");
            UpdateFile("Gracefully shutting down all processes");
            _progressBar.Style = ProgressBarStyle.Marquee;

            // Lowercased because CloseProcess compares it against each process's lowercased
            // ProcessName.
            string processName = Path.GetFileNameWithoutExtension(_targetExePath).ToLower();

            bool closed = await CloseProcessCompletely(processName);

            if (!closed)
            {
                var result = MessageBox.Show(
                    $"⚠️ Unable to close {processName}.\n\nThe application may be busy or unresponsive.\nDo you want to force restart?",
                    "Restart Warning",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.No)
                {
                    UpdateStatus("❌ Restart cancelled by user");
                    await Task.Delay(1000);
                    Application.Exit();
                    return;
                }

                UpdateStatus("⚡ Force closing application...");
                await CloseProcess(processName);
                await Task.Delay(500);
            }

            // Check if data.zip exists and extract it, now that the application is closed
            string dataZipPath = Path.Combine(_targetExeDir, "data.zip");
            // ExtractToDirectoryAsync is called with overwrite set to true, so existing files are
            // replaced. If extraction fails, a warning shows for 1.5 s and the restart continues;
            // the delete is then skipped and data.zip stays in place.
            if (File.Exists(dataZipPath))
            {
                UpdateStatus("📦 Extracting update package...");
                UpdateFile("Found data.zip - extracting files");
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = 10;

                try
                {
                    // Extract data.zip
                    await ZipFile.ExtractToDirectoryAsync(dataZipPath, _targetExeDir, true);

                    UpdateFile("Extraction completed successfully");
                    _progressBar.Value = 30;
                    await Task.Delay(500);

                    // Delete data.zip after successful extraction
                    File.Delete(dataZipPath);
                    UpdateFile("Cleanup: data.zip removed");
                    _progressBar.Value = 40;
                    await Task.Delay(500);
                }
                catch (Exception ex)
                {
                    UpdateFile($"Warning: Failed to extract data.zip - {ex.Message}");
                    await Task.Delay(1500);
                }
            }

            UpdateStatus("✅ Application closed successfully");
            UpdateFile("Cleaning up resources and file handles...");
            // Switches back to Continuous because the bar is still in Marquee mode when no
            // data.zip was found.
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = 33;
            await Task.Delay(1000);

            UpdateFile("Preparing to restart...");
            _progressBar.Value = 66;
            await Task.Delay(800);

            UpdateStatus("🚀 Starting application...");
            UpdateFile("Launching new instance...");
            _progressBar.Value = 90;
            await Task.Delay(500);

            // Start application
            var process = new Process();
            process.StartInfo.FileName = _targetExePath;
            process.StartInfo.WorkingDirectory = _targetExeDir;
            process.Start();

            UpdateStatus("✨ Restart completed successfully!");
            UpdateFile("Application is now running");
            _progressBar.Value = 100;
            await Task.Delay(800);
            await FadeOut();
            Application.Exit();
        }
        catch (Exception ex)
        {
            ShowError($"❌ Restart failed: {ex.Message}\n\nPlease try restarting manually.");
        }
    }

    private async Task PerformUpdate()
    {
        try
        {
            string uptFile = Path.Combine(_targetExeDir, "new.upt");

            if (!File.Exists(uptFile))
            {
                ShowError("Update file (new.upt) not found!");
                return;
            }

            // Read update file
            var lines = await File.ReadAllLinesAsync(uptFile);

            if (lines.Length < 2)
            {
                ShowError("Invalid update file format!");
                return;
            }

            string newVersion = lines[0].Trim();
            int fileCount = int.Parse(lines[1].Trim());

            UpdateStatus($"⬇ Updating to version {newVersion}...");
            UpdateFile($"Preparing to download {fileCount} file(s)");

            // Close application
            string processName = Path.GetFileNameWithoutExtension(_targetExePath).ToLower();
            UpdateFile("Closing application...");
            // Unlike the restart path, this never prompts: CloseProcess waits up to 3 s for a
            // graceful close and then kills the process.
            await CloseProcess(processName);

            // Process files
            string appDir = Path.GetFullPath(_targetExeDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            for (int i = 0; i < fileCount; i++)
            {
                int baseIndex = 2 + (i * 3);
                // Stops early when the file holds fewer entries than the count claims. With a
                // count of 3 and only 7 lines, i=1 gives baseIndex 5 and 7 >= 7, so only one file
                // is downloaded.
                if (baseIndex + 2 >= lines.Length) break;

                string url = lines[baseIndex].Trim();
                string path = lines[baseIndex + 1].Trim();
                string fileName = lines[baseIndex + 2].Trim();

                // Replace {app} with target exe directory
                path = path.Replace("{app}", _targetExeDir);

                // Plain concatenation, so the URL line must already end where the file name
                // begins, e.g. with a trailing slash.
                string fullUrl = url + fileName;
                string localPath = Path.GetFullPath(Path.Combine(path, fileName));
                // GetFullPath resolves ".." segments before this ordinal, case-sensitive prefix
                // check. Throwing aborts the whole update through the catch, and files already
                // downloaded in earlier iterations stay replaced.
                if (!localPath.StartsWith(appDir, StringComparison.Ordinal))
                    throw new InvalidDataException($"{localPath} is outside the application folder");

                UpdateStatus($"📦 Downloading file {i + 1} of {fileCount}");
                UpdateFile($"Downloading {fileName}...");
                // Shows the percentage reached before each file: with 4 files it reads 0, 25, 50,
                // 75, then 100 after the loop. A count of zero or less skips the loop, so there is
                // no division by zero.
                _progressBar.Value = (i * 100) / fileCount;

                // Download
                await DownloadFile(fullUrl, localPath);
            }

            _progressBar.Value = 100;
            UpdateStatus("✨ Update completed successfully!");
            UpdateFile("Launching updated application...");
            await Task.Delay(800);

            // Start application
            var process = new Process();
            process.StartInfo.FileName = _targetExePath;
            process.StartInfo.WorkingDirectory = _targetExeDir;
            process.Start();
            UpdateFile("Application is now running");

            await Task.Delay(800);
            await FadeOut();
            Application.Exit();
        }
        catch (Exception ex)
        {
            ShowError($"Update failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Works in three stages: CloseMainWindow on instances that have a window, a 2 s wait, then
    /// Kill on the survivors with up to 3 s each to exit, and a final check after 1 s. Processes
    /// without a main window are only ever killed. Kill failures are shown but not thrown. Returns
    /// true only when no process with the name remains, and false lets the caller decide.
    /// </summary>
    private async Task<bool> CloseProcessCompletely(string processName)
    {
        UpdateStatus($"Closing {processName}...");
        var processes = System.Diagnostics.Process.GetProcessesByName(processName);

        if (processes.Length == 0)
        {
            return true; // Already closed
        }

        // Try graceful close first
        foreach (var process in processes)
        {
            try
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    UpdateFile($"Closing window (PID: {process.Id})...");
                    process.CloseMainWindow();
                }
            }
            catch { }
        }

        await Task.Delay(2000); // Wait 2 seconds for graceful shutdown

        // Check if still running
        var stillRunning = System.Diagnostics.Process.GetProcessesByName(processName);
        if (stillRunning.Length == 0)
        {
            UpdateFile("Application closed gracefully");
            return true;
        }

        // Force kill remaining processes
        UpdateFile($"Force closing {stillRunning.Length} process(es)...");
        foreach (var process in stillRunning)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    await Task.Run(() => process.WaitForExit(3000));
                }
            }
            catch (Exception ex)
            {
                UpdateFile($"Failed to kill process {process.Id}: {ex.Message}");
            }
        }

        await Task.Delay(1000);

        // Final check
        var finalCheck = System.Diagnostics.Process.GetProcessesByName(processName);
        if (finalCheck.Length == 0)
        {
            UpdateFile("Application closed successfully");
            return true;
        }
        else
        {
            UpdateFile($"Warning: {finalCheck.Length} process(es) still running");
            return false;
        }
    }

    /// <summary>
    /// For each matching process, asks a windowed instance to close and waits up to 3 s, then kills
    /// it if it is still alive and waits up to 2 s. An exception is swallowed if the process has
    /// exited by then; otherwise it is rethrown to the caller's catch.
    /// </summary>
    private async Task CloseProcess(string processName)
    {
        UpdateStatus($"Closing {processName}...");
        var processes = System.Diagnostics.Process.GetProcessesByName(processName);

        foreach (var process in processes)
        {
            if (process.ProcessName.ToLower() == processName)
            {
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        process.CloseMainWindow();
                        await Task.Run(() => process.WaitForExit(3000));
                    }
                    if (!process.HasExited)
                    {
                        process.Kill();
                        await Task.Run(() => process.WaitForExit(2000));
                    }
                }
                catch
                {
                    if (!process.HasExited) throw;
                }
            }
        }

        await Task.Delay(500);
    }

    /// <summary>
    /// Uses a new HttpClient per call with a 5-minute timeout. ResponseHeadersRead lets the body be
    /// streamed to disk instead of buffered first. EnsureSuccessStatusCode throws on a non-success
    /// status, which aborts the update before the existing file is touched.
    /// </summary>
    private async Task DownloadFile(string url, string localPath)
    {
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromMinutes(5);

        var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // For example, app.dll is written as app.dll.tmp; FileMode.Create truncates any leftover
        // temp file of that name.
        string tempFile = localPath + ".tmp";
        using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await response.Content.CopyToAsync(fileStream);
        }

        // File.Move without an overwrite flag throws if the destination exists, so the old file is
        // deleted first.
        if (File.Exists(localPath))
        {
            File.Delete(localPath);
        }
        File.Move(tempFile, localPath);
    }

    /// <summary>
    /// Marshals the write onto the label's thread through Invoke when called from another thread;
    /// otherwise it sets the text directly. UpdateFile below follows the same pattern.
    /// </summary>
    private void UpdateStatus(string text)
    {
        if (_statusLabel.InvokeRequired)
            _statusLabel.Invoke(() => _statusLabel.Text = text);
        else
            _statusLabel.Text = text;
    }

    private void UpdateFile(string text)
    {
        if (_fileLabel.InvokeRequired)
            _fileLabel.Invoke(() => _fileLabel.Text = text);
        else
            _fileLabel.Text = text;
    }

    /// <summary>
    /// The message box is modal, so exit happens only after the user dismisses it; any failure
    /// therefore ends the updater without relaunching the target.
    /// </summary>
    private void ShowError(string message)
    {
        MessageBox.Show(message, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Application.Exit();
    }

    /// <summary>
    /// Lowers opacity by 0.05 every 20 ms, about 20 ticks from fully opaque. The 400 ms delay
    /// roughly matches that, so the caller's Application.Exit comes when the window is nearly
    /// transparent.
    /// </summary>
    private async Task FadeOut()
    {
        var fadeTimer = new System.Windows.Forms.Timer { Interval = 20 };
        fadeTimer.Tick += (s, e) =>
        {
            if (Opacity > 0)
                Opacity -= 0.05;
            else
                fadeTimer.Stop();
        };
        fadeTimer.Start();
        await Task.Delay(400);
    }
}
