namespace ControllerHelper.Midi;

/// <summary>A MIDI output endpoint that sends one complete message (short or SysEx) per call.</summary>
public interface IMidiOutputPort : IDisposable
{
    void Send(byte[] message);
}
