using ControllerHelper.Midi;
using ControllerHelper.Routing;

namespace ControllerHelper.Tests;

public class BridgeRunnerTests
{
    sealed class FakeIn : IMidiInputPort
    {
        public event Action<byte[]>? MessageReceived;
        public void Receive(params byte[] bytes) => MessageReceived?.Invoke(bytes);
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }

    sealed class FakeOut : IMidiOutputPort
    {
        public readonly List<byte[]> Sent = new();
        public void Send(byte[] message) { lock (Sent) Sent.Add(message); }
        public List<byte[]> Take() { lock (Sent) { var all = Sent.ToList(); Sent.Clear(); return all; } }
        public void Dispose() { }
    }

    readonly FakeIn _uf1In = new();
    readonly FakeOut _uf1Out = new();
    readonly FakeIn[] _bridgeIns = { new(), new(), new() };
    readonly FakeOut[] _bridgeOuts = { new(), new(), new() };

    BridgeRunner Start(bool autoBank = true)
    {
        var runner = new BridgeRunner(new Router(3), _uf1In, _uf1Out, _bridgeIns, _bridgeOuts, autoBank);
        runner.Start();
        return runner;
    }

    static int Count(IEnumerable<byte[]> sent, byte note, byte velocity) =>
        sent.Count(m => m.SequenceEqual(new byte[] { 0x90, note, velocity }));

    [Fact]
    public void ActiveBridgeSwitches_ReplayOnlyTheFinalBridgesCachedState_Once()
    {
        using var runner = Start();
        _bridgeIns[1].Receive(0xE0, 0x00, 0x11);
        _bridgeIns[2].Receive(0xE0, 0x00, 0x22);

        _uf1In.Receive(0x90, 47, 0x7F);
        _uf1In.Receive(0x90, 47, 0x7F);
        Thread.Sleep(300);

        var replayed = _uf1Out.Take();
        Assert.Equal(new[] { new byte[] { 0xE0, 0x00, 0x22 } }, replayed);
    }

    [Fact]
    public void Passthrough_BanksTheHeadToTheActiveRange_AndBackWithSixteenLeftPresses()
    {
        using var runner = Start();
        _uf1In.Receive(0x90, 47, 0x7F);
        _uf1In.Receive(0x90, 47, 0x7F);
        _bridgeOuts[0].Take();

        runner.EnablePassthroughMode();
        runner.EnablePassthroughMode();
        var on = _bridgeOuts[0].Take();
        Assert.Equal(2, Count(on, 47, 0x7F));
        Assert.Equal(4, on.Count);

        _uf1In.Receive(0xB0, 0x10, 0x01);
        Assert.Single(_bridgeOuts[0].Take());
        Assert.Empty(_bridgeOuts[2].Take());

        _uf1In.Receive(0x90, 40, 0x7F);
        Assert.False(runner.PassthroughMode);
        var off = _bridgeOuts[0].Take();
        Assert.Equal(16, Count(off, 46, 0x7F));
        Assert.Equal(16, Count(off, 46, 0x00));
    }

    [Fact]
    public void SurfaceInitFromBridgeOne_BanksEveryBridgeToItsRange_OncePerStart()
    {
        using var runner = Start();
        var init = new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x15, 0x1A, 0x00, 0xF7 };
        _bridgeIns[1].Receive(init);
        _bridgeIns[0].Receive(init);
        _bridgeIns[0].Receive(init);
        Thread.Sleep(1500);

        for (int i = 0; i < 3; i++)
        {
            var sent = _bridgeOuts[i].Take();
            Assert.Equal(16, Count(sent, 46, 0x7F));
            Assert.Equal(i, Count(sent, 47, 0x7F));
        }
        Assert.Equal(2, _uf1Out.Take().Count);
    }
}
