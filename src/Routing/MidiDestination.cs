namespace ControllerHelper.Routing;

/// <summary>Where a packet is sent by the routing layer.</summary>
public abstract record MidiDestination
{
    /// <summary>
    /// As with MidiSource, the private constructor keeps the destination cases limited to Uf1 and
    /// Bridge.
    /// </summary>
    private MidiDestination() { }

    /// <summary>The Windows MIDI endpoint the controller corresponds to.</summary>
    public sealed record Uf1 : MidiDestination;

    /// <summary>A bridge port, identified by its index.</summary>
    public sealed record Bridge(int Index) : MidiDestination;
}
