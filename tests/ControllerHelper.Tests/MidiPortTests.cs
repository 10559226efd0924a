/*
 * Checks the NAudio port classes against the per-test port folders made by Ports. Input bytes
 * appended to a port's "in" file come back as separate messages through MessageReceived. Output
 * sends land in the port's "out" file. The constructor runs FreshStart before each test.
 */
using ControllerHelper.Midi;
using static ControllerHelper.Tests.TestSupport;

namespace ControllerHelper.Tests;

public class MidiPortTests
{
    public MidiPortTests() => FreshStart();

    [Fact]
    public void ProgramPorts_ReceiveAppendedMessages_AndSendShortAndSysEx()
    {
        var ports = Ports("Alpha", "Beta");
        var discovery = new NAudioMidiPortDiscovery();
        Assert.Equal(new[] { new MidiPortInfo(0, "Alpha"), new MidiPortInfo(1, "Beta") }, discovery.ListInputPorts());
        Assert.Equal(2, discovery.ListOutputPorts().Count);

        var received = new List<byte[]>();
        using (var input = new NAudioMidiInputPort(1))
        {
            input.MessageReceived += m => { lock (received) received.Add(m); };
            input.Start();
            // One append carries three messages back to back: a note-on, a SysEx and a two-byte
            // program change. The input port has to split them at each status byte.
            Append(ports, "Beta", 0x90, 0x3C, 0x7F, 0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0x00, 0x41, 0xF7, 0xC0, 0x05);
            // The handler and this check both lock the list, so it may be filled from another
            // thread. WaitFor gives up after 5 s.
            Assert.True(WaitFor(() => { lock (received) return received.Count == 3; }));
        }
        Assert.Equal(new[]
        {
            new byte[] { 0x90, 0x3C, 0x7F },
            new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0x00, 0x41, 0xF7 },
            new byte[] { 0xC0, 0x05 },
        }, received);

        using (var output = new NAudioMidiOutputPort(0))
        {
            output.Send([0xB0, 0x10, 0x01]);
            output.Send([0xF0, 0x7E, 0x00, 0xF7]);
        }
        // The short and the SysEx send are written to the file one after the other, with nothing
        // between them.
        Assert.Equal(new byte[] { 0xB0, 0x10, 0x01, 0xF0, 0x7E, 0x00, 0xF7 }, Output(ports, "Alpha"));
    }
}
