using System.Text.Json.Serialization;

namespace ControllerHelper.Hotkeys;

/// <summary>
/// One global hotkey: Win32 MOD_ flags (1 Alt, 2 Control, 4 Shift, 8 Win) plus a
/// <see cref="Keys"/> value. <c>new()</c> is the empty binding, which registers nothing.
/// </summary>
public sealed class HotkeyBinding
{
    public const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8;

    [JsonPropertyName("modifiers")]
    public uint Modifiers { get; set; }

    [JsonPropertyName("key")]
    public uint Key { get; set; }

    [JsonIgnore]
    public bool IsEmpty => Key == 0;

    /// <summary>Display form, e.g. "Ctrl+Alt+1"; "(none)" for the empty binding.</summary>
    public override string ToString()
    {
        if (IsEmpty) return "(none)";
        var parts = new List<string>();
        if ((Modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((Modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((Modifiers & ModShift) != 0) parts.Add("Shift");
        if ((Modifiers & ModWin) != 0) parts.Add("Win");
        var key = (Keys)Key;
        // Keys.D0..D9 share their codes with the characters '0'..'9'.
        parts.Add(key is >= Keys.D0 and <= Keys.D9 ? ((char)key).ToString() : key.ToString());
        return string.Join("+", parts);
    }
}
