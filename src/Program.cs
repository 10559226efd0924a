using ControllerHelper.Logging;
using ControllerHelper.Settings;
using ControllerHelper.Startup;

namespace ControllerHelper;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Load the persisted settings up front so the Start-with-Windows registry
        // state can be reconciled before anything else starts. If no settings file exists
        // yet (first launch), write it now with defaults before showing the form.
        var loaded = SettingsStore.TryLoad();
        var seed = loaded ?? new PortSelectionSettings();
        // Runs before logging is initialised, so any registry failure logged here goes to whatever
        // Serilog logger is current at that point.
        WindowsStartup.Reconcile(seed.StartWithWindows);
        if (loaded is null)
        {
            // A failed first save leaves no file, so the next launch takes this first-launch path
            // again.
            try { SettingsStore.Save(seed); } catch { /* non-fatal */ }
        }

        LoggingSetup.Initialize(seed.LoggingEnabled);
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
        finally
        {
            LoggingSetup.Shutdown();
        }
    }
}
