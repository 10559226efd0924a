namespace ControllerHelper.Midi;

/// <summary>
/// A MIDI input endpoint. Every received message, short or SysEx, arrives as one complete byte[]
/// on the driver's thread.
/// </summary>
public interface IMidiInputPort : IDisposable
{
    event Action<byte[]>? MessageReceived;

    /// <summary>Begins delivering <see cref="MessageReceived"/> events.</summary>
    void Start();

    void Stop();
}
