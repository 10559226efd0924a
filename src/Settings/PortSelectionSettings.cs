using System.Text.Json;
using System.Text.Json.Serialization;
using ControllerHelper.Hotkeys;
using Serilog;

namespace ControllerHelper.Settings;

/// <summary>
/// Both Name and DeviceId are stored; record equality compares both.
/// </summary>
public sealed record PortSelection(string Name, int DeviceId);

public sealed class PortSelectionSettings
{
    /// <summary>Selected controller input endpoint.</summary>
    [JsonPropertyName("uf1In")]
    public PortSelection? Uf1In { get; set; }

    [JsonPropertyName("uf1Out")]
    public PortSelection? Uf1Out { get; set; }

    /// <summary>Main-bus bridge input ports as picked by the user.</summary>
    [JsonPropertyName("bridgeIn")]
    public List<PortSelection> BridgeIn { get; set; } = new();

    /// <summary>Main-bus bridge output ports.</summary>
    [JsonPropertyName("bridgeOut")]
    public List<PortSelection> BridgeOut { get; set; } = new();

    /// <summary>Global hotkey bindings for switching the bridge on, pausing it,
    /// or toggling between the two states.</summary>
    [JsonPropertyName("hotkeyBridgeOn")]
    public HotkeyBinding HotkeyBridgeOn { get; set; } = new()
    {
        Modifiers = HotkeyBinding.ModControl | HotkeyBinding.ModAlt,
        Key       = (uint)Keys.D1,
    };

    [JsonPropertyName("hotkeyBridgePaused")]
    public HotkeyBinding HotkeyBridgePaused { get; set; } = new()
    {
        Modifiers = HotkeyBinding.ModControl | HotkeyBinding.ModAlt,
        Key       = (uint)Keys.D2,
    };

    [JsonPropertyName("hotkeyBridgeToggle")]
    public HotkeyBinding HotkeyBridgeToggle { get; set; } = new()
    {
        Modifiers = HotkeyBinding.ModControl | HotkeyBinding.ModAlt,
        Key       = (uint)Keys.B,
    };

    /// <summary>Toggle EXT PASSTHRU when leaving PLUG-IN MODE.</summary>
    [JsonPropertyName("autoTogglePassthroughOnPlugInMode")]
    public bool AutoTogglePassthroughOnPlugInMode { get; set; } = true;

    /// <summary>Desired "run at login" state. Reconciled with the HKCU Run key at startup.</summary>
    [JsonPropertyName("startWithWindows")]
    public bool StartWithWindows { get; set; } = true;

    /// <summary>Selected DAW transport profile.</summary>
    [JsonPropertyName("selectedDaw")]
    public string SelectedDaw { get; set; } = "Studio One 7";

    /// <summary>Selected controller profile.</summary>
    [JsonPropertyName("selectedController")]
    public string SelectedController { get; set; } = "SSL UF1";

    [JsonPropertyName("loggingEnabled")]
    public bool LoggingEnabled { get; set; }
}

/// <summary>
/// Persists <see cref="PortSelectionSettings"/> as JSON under
/// %LOCALAPPDATA%\ControllerHelper\settings.json. Missing or unreadable file → null.
/// </summary>
public static class SettingsStore
{
    public static string SettingsFile { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ControllerHelper", "settings.json");

    /// <summary>
    /// Property names come from the JsonPropertyName attributes, so these options only affect
    /// indentation on save.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static PortSelectionSettings? TryLoad()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return null;
            var json = File.ReadAllText(SettingsFile);
            // JSON properties absent from the file keep the initialiser defaults above; a file
            // containing only "null" returns null and is treated like a first launch.
            return JsonSerializer.Deserialize<PortSelectionSettings>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load settings from {Path} — starting with empty selections", SettingsFile);
            return null;
        }
    }

    /// <summary>
    /// Swallows and logs its own errors, so callers never see a failure.
    /// </summary>
    public static void Save(PortSelectionSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsFile)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            // Writes in place; an interrupted write can leave a truncated file that TryLoad then
            // rejects as unreadable.
            File.WriteAllText(SettingsFile, json);
            Log.Information("Saved port selections to {Path}", SettingsFile);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save settings to {Path}", SettingsFile);
        }
    }
}
