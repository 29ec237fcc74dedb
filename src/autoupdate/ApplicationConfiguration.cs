/*
 * Enables visual styles and GDI+ text rendering for the WinForms UI.
 */
using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
