namespace ControllerHelper.Midi;

/// <summary>Lists the MIDI devices currently present, for the port pickers.</summary>
public interface IMidiPortDiscovery
{
    IReadOnlyList<MidiPortInfo> ListInputPorts();

    IReadOnlyList<MidiPortInfo> ListOutputPorts();
}
