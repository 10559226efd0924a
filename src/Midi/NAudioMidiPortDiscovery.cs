/*
 * Builds the MIDI input and output device lists from NAudio's static device counts, pairing each
 * zero-based index with its product name; that index is the device id the NAudio port classes
 * later open.
 */
using NAudio.Midi;

namespace ControllerHelper.Midi;

/// <summary>Enumerates MIDI devices via NAudio's static device-info accessors.</summary>
public sealed class NAudioMidiPortDiscovery : IMidiPortDiscovery
{
    public IReadOnlyList<MidiPortInfo> ListInputPorts()
    {
        int count = MidiIn.NumberOfDevices;
        var result = new List<MidiPortInfo>(count);
        // Input and output indices are numbered separately, so one index can name different
        // devices in the two lists.
        for (int i = 0; i < count; i++)
            result.Add(new MidiPortInfo(i, MidiIn.DeviceInfo(i).ProductName));
        return result;
    }

    public IReadOnlyList<MidiPortInfo> ListOutputPorts()
    {
        int count = MidiOut.NumberOfDevices;
        var result = new List<MidiPortInfo>(count);
        for (int i = 0; i < count; i++)
            result.Add(new MidiPortInfo(i, MidiOut.DeviceInfo(i).ProductName));
        return result;
    }
}
