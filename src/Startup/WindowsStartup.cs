using Microsoft.Win32;
using Serilog;

namespace ControllerHelper.Startup;

/// <summary>
/// Toggles ControllerHelper's presence in the per-user HKCU Run key. Writes the current
/// executable path wrapped in quotes (so paths with spaces survive the launcher's parse).
/// HKCU doesn't need admin for this — the Run key is per-user.
/// </summary>
public static class WindowsStartup
{
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName    = "ControllerHelper";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
            // Any value under the name counts as enabled, regardless of what path it holds.
            return key?.GetValue(ValueName) is not null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "WindowsStartup.IsEnabled failed");
            return false;
        }
    }

    public static void Enable()
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, returning it
            // writable.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key is null)
            {
                Log.Warning("WindowsStartup.Enable: could not open/create Run key");
                return;
            }
            // Quote the path so an install directory containing spaces survives
            // the launcher tokenising the command on whitespace.
            var exe = Application.ExecutablePath;
            var quoted = $"\"{exe}\"";
            // Overwrites any existing value, which is how Reconcile refreshes a stale path.
            key.SetValue(ValueName, quoted, RegistryValueKind.String);
            Log.Information("WindowsStartup enabled: {Exe}", exe);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WindowsStartup.Enable failed");
        }
    }

    public static void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            if (key is null) return;
            // The existence check only keeps the log line from appearing when there was nothing to
            // remove.
            if (key.GetValue(ValueName) is not null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                Log.Information("WindowsStartup disabled");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WindowsStartup.Disable failed");
        }
    }

    /// <summary>Bring the registry state in line with the persisted setting. Called at startup.</summary>
    public static void Reconcile(bool shouldBeEnabled)
    {
        // A registry read failure reports disabled, so a true setting then goes through Enable.
        var current = IsEnabled();
        if (shouldBeEnabled && !current) Enable();
        else if (!shouldBeEnabled && current) Disable();
        else if (shouldBeEnabled) Enable(); // re-write to refresh the path if the executable moved
    }
}
