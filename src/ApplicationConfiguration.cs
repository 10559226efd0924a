using System.Windows.Forms;

// Application-wide Windows Forms setup, run before the first form is created:
// enables visual styles, text-rendering compatibility mode and system-aware
// high-DPI handling.

// ReSharper disable once CheckNamespace
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form or control is created; the text-rendering default cannot be changed
    /// once a window exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
