namespace ControllerHelper.Routing;

/// <summary>Where a MIDI packet enters the routing layer.</summary>
public abstract record MidiSource
{
    /// <summary>
    /// The private constructor allows only the nested records as cases, so a match on Uf1 and
    /// Bridge covers every source.
    /// </summary>
    private MidiSource() { }

    /// <summary>Windows MIDI endpoint named for the controller.</summary>
    public sealed record Uf1 : MidiSource;

    /// <summary>A bridge port, identified by its index.</summary>
    public sealed record Bridge(int Index) : MidiSource;
}
