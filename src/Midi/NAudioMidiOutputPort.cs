using NAudio.Midi;

namespace ControllerHelper.Midi;

/// <summary>
/// <see cref="IMidiOutputPort"/> backed by NAudio's <see cref="MidiOut"/>. Sends both short-form
/// messages (status + 2 data bytes via the int constructor) and SysEx (array).
/// </summary>
public sealed class NAudioMidiOutputPort : IMidiOutputPort
{
    private readonly MidiOut _midiOut;
    private bool _disposed;

    public NAudioMidiOutputPort(int deviceId)
    {
        _midiOut = new MidiOut(deviceId);
    }

    public void Send(byte[] message)
    {
        // Sends after Dispose and empty messages are silently ignored.
        if (_disposed || message.Length == 0) return;
        if (message[0] == 0xF0)
            _midiOut.SendBuffer(message);
        else
        {
            // Little-endian packing matches how NAudio's input port unpacks; bytes beyond the
            // third are discarded.
            int packed = 0;
            for (int i = 0; i < message.Length && i < 3; i++)
                packed |= (message[i] & 0xFF) << (i * 8);
            _midiOut.Send(packed);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _midiOut.Dispose();
    }
}
