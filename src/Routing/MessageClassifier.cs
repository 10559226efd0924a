/*
 * Sorts a raw MIDI message by its status byte and, for notes, controllers and SysEx, by its data
 * bytes. IsChannelStrip and IsHeadOnly are separate checks. Some messages, such as program change
 * or pitch bend on 0xE9–0xEF, pass neither, and an empty span fails both.
 */
namespace ControllerHelper.Routing;

/// <summary>Sorts control-surface MIDI messages into channel-strip traffic and
/// traffic that belongs to the head section only.</summary>
public static class MessageClassifier
{
    const byte SysExStart  = 0xF0;
    const byte LcdCommand  = 0x12;
    const byte MasterFader = 0xE8;

    public static bool IsChannelStrip(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return false;
        var status = bytes[0];
        if (status == SysExStart)
            return IsControllerSysEx(bytes) && bytes[5] == LcdCommand;

        switch (status & 0xF0)
        {
            // Pitch bend on the first eight channels counts as strip traffic; 0xE8 is left out
            // here and claimed by IsHeadOnly.
            case 0xE0: return status <= 0xE7;
            case 0xD0: return true;
            case 0x80:
            case 0x90: return bytes.Length >= 2 && IsStripNote(bytes[1]);
            case 0xB0: return bytes.Length >= 2 && IsStripController(bytes[1]);
            default:   return false;
        }
    }

    public static bool IsHeadOnly(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return false;
        var status = bytes[0];
        if (status == SysExStart)
            return IsControllerSysEx(bytes) && bytes[5] != LcdCommand;
        if (status == MasterFader) return true;

        switch (status & 0xF0)
        {
            case 0x80:
            case 0x90: return bytes.Length >= 2 && !IsStripNote(bytes[1]);
            case 0xB0: return bytes.Length >= 2 && !IsStripController(bytes[1]);
            default:   return false;
        }
    }

    /// <summary>
    /// The six-byte minimum lets callers read bytes[5] without going out of range; e.g. F0 00 00 66
    /// xx 12 passes as an LCD command.
    /// </summary>
    static bool IsControllerSysEx(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 6 && bytes[1] == 0x00 && bytes[2] == 0x00 && bytes[3] == 0x66;

    /// <summary>
    /// Note 0x30, for example, falls in neither range, so it is head-only.
    /// </summary>
    static bool IsStripNote(byte note)
        => note <= 0x27 || (note >= 0x68 && note <= 0x6F);

    static bool IsStripController(byte controller)
        => (controller >= 0x10 && controller <= 0x17) || (controller >= 0x30 && controller <= 0x37);
}
