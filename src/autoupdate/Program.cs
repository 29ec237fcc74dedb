/*
 * Entry point that turns the command-line arguments into a target executable path and a restart
 * flag, then runs UpdaterForm with them. Empty, malformed or nonexistent-target input ends in a
 * message box and an early return, so the form only ever starts with an existing file. WinForms
 * configuration runs only after validation, so these early message boxes appear before visual
 * styles are enabled.
 */
namespace AutoUpdater;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // MessageBox ile debug göster
        var msg = $"Arguments ({args.Length}):\n";
        // Builds one indexed line per argument (e.g. two arguments give "[0] = "--restart"" and
        // "[1] = "..."") and prefixes it to the error boxes, so the caller sees exactly what was
        // received.
        for (int i = 0; i < args.Length; i++)
        {
            msg += $"  [{i}] = \"{args[i]}\"\n";
        }

        if (args.Length == 0)
        {
            System.Windows.Forms.MessageBox.Show(
                "Usage: autoupdate.exe \"C:\\path\\to\\target.exe\"\n" +
                "       autoupdate.exe --restart \"C:\\path\\to\\target.exe\"",
                "ZalmeTro Auto Updater",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Check for --restart mode
        bool restartMode = false;
        string targetExe;

        // Two shapes are accepted: "--restart" followed by a path, where anything after the path
        // is ignored, or a single argument that is not the flag; a lone "--restart" or two
        // arguments without it fall to the error branch.
        if (args.Length >= 2 && args[0] == "--restart")
        {
            restartMode = true;
            targetExe = args[1];
        }
        else if (args.Length == 1 && args[0] != "--restart")
        {
            restartMode = false;
            targetExe = args[0];
        }
        else
        {
            System.Windows.Forms.MessageBox.Show(
                msg + "\nInvalid arguments!\n\n" +
                "Usage:\n  autoupdate.exe \"C:\\path\\to\\target.exe\"\n" +
                "  autoupdate.exe --restart \"C:\\path\\to\\target.exe\"",
                "Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        // A relative path is resolved against the current working directory, which is why that
        // directory is shown in the message.
        if (!System.IO.File.Exists(targetExe))
        {
            System.Windows.Forms.MessageBox.Show(
                msg + "\nTarget executable not found:\n" + targetExe + "\n\n" +
                "Working directory: " + System.Environment.CurrentDirectory,
                "Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new UpdaterForm(targetExe, restartMode));
    }
}
