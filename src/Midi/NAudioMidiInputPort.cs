using NAudio.Midi;

namespace ControllerHelper.Midi;

/// <summary>
/// <see cref="IMidiInputPort"/> backed by NAudio's <see cref="MidiIn"/>. Receives both short
/// messages (raw ints with status + 2 data bytes) and long messages (SysEx). For short messages
/// we synthesize a byte[] from the raw int the same way as the sends path.
/// </summary>
public sealed class NAudioMidiInputPort : IMidiInputPort
{
    // Large enough for the longest display SysEx the surface emits.
    private const int SysexBufferSize = 1024;
    /// <summary>
    /// Buffer count limits how many SysEx messages can be pending at once.
    /// </summary>
    private const int SysexBufferCount = 4;

    private readonly MidiIn _midiIn;
    private bool _disposed;

    public event Action<byte[]>? MessageReceived;

    public NAudioMidiInputPort(int deviceId)
    {
        // Throws if the device id is invalid or the device is already open.
        _midiIn = new MidiIn(deviceId);
        _midiIn.MessageReceived += OnShortMessage;
        _midiIn.SysexMessageReceived += OnSysexMessage;
        // CreateSysexBuffers must run before Start() and after event subscription
        _midiIn.CreateSysexBuffers(SysexBufferSize, SysexBufferCount);
    }

    public void Start() => _midiIn.Start();
    public void Stop() => _midiIn.Stop();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribe before Dispose so no callback reaches this object during teardown.
        try { _midiIn.Stop(); } catch { /* may already be stopped */ }
        _midiIn.MessageReceived -= OnShortMessage;
        _midiIn.SysexMessageReceived -= OnSysexMessage;
        _midiIn.Dispose();
    }

    private void OnShortMessage(object? sender, MidiInMessageEventArgs e)
    {
        var raw = e.RawMessage;
        // Status sits in the low byte, then data1 and data2. Example: 0x7F3C90 gives 90 3C 7F.
        byte status = (byte)(raw & 0xFF);
        int len = ShortMessageLength(status);
        // Data bytes without status and SysEx yield no event.
        if (len == 0) return;
        var bytes = new byte[len];
        bytes[0] = status;
        if (len >= 2) bytes[1] = (byte)((raw >> 8) & 0xFF);
        if (len >= 3) bytes[2] = (byte)((raw >> 16) & 0xFF);
        MessageReceived?.Invoke(bytes);
    }

    private void OnSysexMessage(object? sender, MidiInSysexMessageEventArgs e)
    {
        // Clone before forwarding so buffer reuse can't mutate a byte[] a subscriber still holds.
        var copy = (byte[])e.SysexBytes.Clone();
        // Raised on the driver callback thread, not the UI thread.
        MessageReceived?.Invoke(copy);
    }

    private static int ShortMessageLength(byte status)
    {
        // Running-status data bytes are not reconstructed and are dropped.
        if (status < 0x80) return 0;
        return (status & 0xF0) switch
        {
            0x80 or 0x90 or 0xA0 or 0xB0 or 0xE0 => 3,
            0xC0 or 0xD0 => 2,
            _ => status switch
            {
                0xF0 => 0, // SysEx — arrives via SysexMessageReceived, not here
                0xF1 or 0xF3 => 2,
                0xF2 => 3,
                _ => 1
            }
        };
    }
}
