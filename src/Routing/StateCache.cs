namespace ControllerHelper.Routing;

/// <summary>
/// Remembers the most recent channel-strip state per (bridge, parameter address) so that
/// current state can be replayed to the UF1.
///
/// Identifiers:
///   - Display : SysEx F0 00 00 66 xx 12 <offset> ..., keyed by command + offset
///   - Notes   : 0x80/0x90 <note> <vel>, keyed by note
///   - V-pot LED: 0xB0 <cc> <value>, where cc = 0x30..0x37
///   - Fader   : 0xE0|ch <lsb> <msb>, keyed by status byte
/// </summary>
public sealed class StateCache
{
    /// <summary>
    /// Key middle element is the SysEx command byte, always 0x12 here, and the last is bytes[6].
    /// </summary>
    private readonly Dictionary<(int Bridge, byte Command, byte Offset), byte[]> _display = new();
    private readonly Dictionary<(int Bridge, byte Status), byte[]> _faders = new();
    private readonly Dictionary<(int Bridge, byte Note), byte[]> _notes = new();
    private readonly Dictionary<(int Bridge, byte Controller), byte[]> _vpotLed = new();

    public void Observe(int bridgeIndex, ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return;
        // Anything MessageClassifier does not treat as channel strip is never cached.
        if (!MessageClassifier.IsChannelStrip(bytes)) return;
        byte status = bytes[0];

        // Display SysEx needs at least 8 bytes for the 0x12 branch; other Mackie SysEx commands
        // are dropped.
        if (status == 0xF0 && bytes.Length >= 7 && bytes[1] == 0x00 && bytes[2] == 0x00 && bytes[3] == 0x66)
        {
            byte cmd = bytes[5];
            if (cmd == 0x12 && bytes.Length >= 8)
            {
                byte offset = bytes[6];
                _display[(bridgeIndex, cmd, offset)] = bytes.ToArray();
            }
            return;
        }
        if ((status & 0xF0) == 0xE0 && bytes.Length >= 3)
        {
            // Keyed by the full status byte, so each pitch-bend channel keeps its own last
            // position.
            _faders[(bridgeIndex, status)] = bytes.ToArray();
            return;
        }
        int statusHigh = status & 0xF0;
        if ((statusHigh == 0x80 || statusHigh == 0x90) && bytes.Length >= 3)
        {
            // Note-off and note-on share a key, so the latest of either wins regardless of
            // channel.
            _notes[(bridgeIndex, bytes[1])] = bytes.ToArray();
            return;
        }
        if ((status & 0xF0) == 0xB0 && bytes.Length >= 3)
        {
            byte ccNum = bytes[1];
            if (ccNum >= 0x30 && ccNum <= 0x37)
                _vpotLed[(bridgeIndex, ccNum)] = bytes.ToArray();
        }
    }

    /// <summary>
    /// Order is display, notes, V-pot LEDs, then faders. Entries are the stored arrays, not copies.
    /// </summary>
    public IEnumerable<byte[]> ReplayFor(int bridgeIndex)
    {
        foreach (var ((b, _, _), msg) in _display)
            if (b == bridgeIndex) yield return msg;
        foreach (var ((b, _), msg) in _notes)
            if (b == bridgeIndex) yield return msg;
        foreach (var ((b, _), msg) in _vpotLed)
            if (b == bridgeIndex) yield return msg;
        foreach (var ((b, _), msg) in _faders)
            if (b == bridgeIndex) yield return msg;
    }
}
