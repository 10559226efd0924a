namespace ControllerHelper.Logging;

/// <summary>
/// Short text forms of a MIDI message for the troubleshooting log. Never throws, whatever the
/// input.
/// </summary>
public static class MidiMessageDescriber
{
    /// <summary>Space-separated upper-case hex, e.g. "90 2F 7F".</summary>
    public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');

    public static string Describe(byte[] bytes)
    {
        if (bytes.Length == 0) return "(empty)";
        byte status = bytes[0];
        if (status == 0xF0) return $"SysEx, {bytes.Length} bytes";
        int channel = (status & 0x0F) + 1;
        return (status & 0xF0) switch
        {
            0x80 when bytes.Length >= 3 => $"Note Off ch {channel} note {bytes[1]} vel {bytes[2]}",
            0x90 when bytes.Length >= 3 => $"Note On ch {channel} note {bytes[1]} vel {bytes[2]}",
            0xB0 when bytes.Length >= 3 => $"Control Change ch {channel} cc {bytes[1]} value {bytes[2]}",
            0xE0 when bytes.Length >= 3 => $"Pitch Bend ch {channel} value {bytes[1] | (bytes[2] << 7)}",
            0xD0 when bytes.Length >= 2 => $"Channel Pressure ch {channel} value {bytes[1]}",
            _ => $"Other, status 0x{status:X2}, {bytes.Length} bytes"
        };
    }
}
