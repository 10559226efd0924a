namespace ControllerHelper.Midi;

/// <summary>Lightweight description of an enumerated MIDI device. Used by the device picker UI.</summary>
public sealed record MidiPortInfo(int DeviceId, string Name)
{
    /// <summary>
    /// Used as the display text when instances are placed in list controls.
    /// </summary>
    public override string ToString() => Name;
}
