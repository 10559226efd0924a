/*
 * Tests the routing layer as plain objects: Router, MessageClassifier, StateCache and
 * Uf1SysExRewriter. Router.Route takes a source and raw bytes and returns RoutingDecisions: the
 * sends with their destinations, an optional new active bridge index and a passthrough transition.
 * A router keeps its active index, held modifiers and mode between calls. Each test's sequence of
 * Route calls is therefore part of what it checks.
 */
using ControllerHelper.Routing;

namespace ControllerHelper.Tests;

public class RouterTests
{
    static readonly MidiSource Uf1 = new MidiSource.Uf1();
    static MidiSource Bridge(int i) => new MidiSource.Bridge(i);

    /// <summary>
    /// Gives the index of the one bridge among the sends, or null when none goes to a bridge.
    /// SingleOrDefault throws if there are two.
    /// </summary>
    static int? TargetBridge(RoutingDecisions d) =>
        d.Sends.Select(s => s.Destination).OfType<MidiDestination.Bridge>().SingleOrDefault()?.Index;

    [Fact]
    public void BankButtons_StepAndClamp_SwallowTheRelease_AndForwardWithAModifierHeld()
    {
        // Three bridges, with the active index starting at 0.
        var router = new Router(3);
        // Note 46 steps down and 47 steps up. A step past either end gives no new index: at 0
        // here, and at 2 of 3 further on.
        Assert.Null(router.Route(Uf1, [0x90, 46, 0x7F]).NewActiveBridgeIndex);
        Assert.Equal(1, router.Route(Uf1, [0x90, 47, 0x7F]).NewActiveBridgeIndex);
        // The release of a bank button (velocity 0) is swallowed with no sends.
        Assert.Empty(router.Route(Uf1, [0x90, 47, 0x00]).Sends);
        Assert.Equal(2, router.Route(Uf1, [0x90, 47, 0x7F]).NewActiveBridgeIndex);
        Assert.Null(router.Route(Uf1, [0x90, 47, 0x7F]).NewActiveBridgeIndex);
        Assert.Equal(2, router.ActiveBridgeIndex);

        // While note 70 is held, note 46 is forwarded to bridge 0 instead of changing banks, and
        // the active index stays 2.
        router.Route(Uf1, [0x90, 70, 0x7F]);
        var held = router.Route(Uf1, [0x90, 46, 0x7F]);
        Assert.Equal(0, TargetBridge(held));
        Assert.Equal(2, router.ActiveBridgeIndex);
        // Releasing 70 ends the hold, so the next 46 steps from 2 to 1.
        router.Route(Uf1, [0x90, 70, 0x00]);
        Assert.Equal(1, router.Route(Uf1, [0x90, 46, 0x7F]).NewActiveBridgeIndex);
    }

    [Fact]
    public void ControllerTraffic_StripGoesToTheActiveBridge_HeadOnlyToTheFirst()
    {
        var router = new Router(2, initialActiveIndex: 1);
        // The pitch bend on 0xE0 goes to active bridge 1. 0xE8 and note 0x5E are head-only and go
        // to bridge 0 whatever the active index is.
        Assert.Equal(1, TargetBridge(router.Route(Uf1, [0xE0, 0x00, 0x40])));
        Assert.Equal(0, TargetBridge(router.Route(Uf1, [0xE8, 0x00, 0x40])));
        Assert.Equal(0, TargetBridge(router.Route(Uf1, [0x90, 0x5E, 0x7F])));
    }

    [Fact]
    public void BridgeTraffic_FromTheActiveOrSelFromAnother_ReachesTheController()
    {
        var router = new Router(3);
        // SysEx from the active bridge goes to the controller with byte 4 changed from 0x15 to
        // 0x14.
        var fromActive = router.Route(Bridge(0), [0xF0, 0x00, 0x00, 0x66, 0x15, 0x12, 0x00, 0x41, 0xF7]);
        Assert.Equal(0x14, fromActive.Sends.Single().Bytes[4]);
        Assert.IsType<MidiDestination.Uf1>(fromActive.Sends.Single().Destination);

        // Strip and head-only traffic from a bridge that is not active is dropped. The same
        // head-only note from bridge 0 gets through.
        Assert.Empty(router.Route(Bridge(2), [0xE0, 0x00, 0x40]).Sends);
        Assert.Empty(router.Route(Bridge(2), [0x90, 0x5E, 0x7F]).Sends);
        Assert.Single(router.Route(Bridge(0), [0x90, 0x5E, 0x7F]).Sends);

        // Note 26 from bridge 2 makes bridge 2 active and is still forwarded.
        var sel = router.Route(Bridge(2), [0x90, 26, 0x7F]);
        Assert.Equal(2, sel.NewActiveBridgeIndex);
        Assert.Single(sel.Sends);
        // With three bridges, index 3 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => router.Route(Bridge(3), [0xE0, 0, 0]));
    }

    [Fact]
    public void Passthrough_UsesBridgeOneOnly_AndFiltersSurfaceControlsUnlessAModifierIsHeld()
    {
        // In passthrough mode controller traffic goes to bridge 0 even though bridge 2 is active.
        var router = new Router(3, initialActiveIndex: 2) { PassthroughMode = true };
        Assert.Equal(0, TargetBridge(router.Route(Uf1, [0xB0, 0x10, 0x01])));
        // Pitch bend, note 24 and bank button 47 are filtered. Note 26 from bridge 2 neither
        // switches banks nor is sent.
        Assert.Empty(router.Route(Uf1, [0xE0, 0x00, 0x40]).Sends);
        Assert.Empty(router.Route(Uf1, [0x90, 24, 0x7F]).Sends);
        Assert.Empty(router.Route(Uf1, [0x90, 47, 0x7F]).Sends);
        Assert.Empty(router.Route(Bridge(2), [0x90, 26, 0x7F]).Sends);
        // Bridge 0 traffic still reaches the controller.
        Assert.Single(router.Route(Bridge(0), [0xE0, 0x00, 0x40]).Sends);

        // Holding note 73 lets the pitch bend through to bridge 0.
        router.Route(Uf1, [0x90, 73, 0x7F]);
        Assert.Equal(0, TargetBridge(router.Route(Uf1, [0xE0, 0x00, 0x40])));

        router.AutoTogglePassthroughOnPlugInMode = false;
        router.Route(Uf1, [0x90, 73, 0x00]);
        // After 73 is released with auto-toggle off, bank button 47 reaches bridge 0 instead of
        // being filtered.
        Assert.Equal(0, TargetBridge(router.Route(Uf1, [0x90, 47, 0x7F])));
    }

    [Fact]
    public void PlugInAndVPotPresses_RequestTransitions_OnlyWhenTheyChangeTheMode()
    {
        var router = new Router(2);
        // Pressing note 43 outside passthrough asks for Enable. Note 40 and the release of 43 ask
        // for nothing.
        Assert.Equal(PassthroughTransition.Enable, router.Route(Uf1, [0x90, 43, 0x7F]).AutoPassthroughTransition);
        Assert.Equal(PassthroughTransition.None, router.Route(Uf1, [0x90, 40, 0x7F]).AutoPassthroughTransition);
        Assert.Equal(PassthroughTransition.None, router.Route(Uf1, [0x90, 43, 0x00]).AutoPassthroughTransition);

        router.PassthroughMode = true;
        // Once passthrough is on, 43 asks for nothing, since the mode would not change, and note
        // 45 asks for Disable.
        Assert.Equal(PassthroughTransition.None, router.Route(Uf1, [0x90, 43, 0x7F]).AutoPassthroughTransition);
        Assert.Equal(PassthroughTransition.Disable, router.Route(Uf1, [0x90, 45, 0x7F]).AutoPassthroughTransition);

        router.AutoTogglePassthroughOnPlugInMode = false;
        // With auto-toggle off, note 45 no longer asks for a transition.
        Assert.Equal(PassthroughTransition.None, router.Route(Uf1, [0x90, 45, 0x7F]).AutoPassthroughTransition);
    }
}

public class MessageRulesTests
{
    /// <summary>
    /// The rows show 0xE3 as strip and 0xE8 as head-only. SysEx with 0x12 at byte 5 is strip and
    /// with 0x1A head-only. Universal SysEx, a lone status byte and empty input are neither.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xE3, 0x00, 0x40 }, true, false)]
    [InlineData(new byte[] { 0xE8, 0x00, 0x40 }, false, true)]
    [InlineData(new byte[] { 0xD0, 0x15 }, true, false)]
    [InlineData(new byte[] { 0x90, 0x27, 0x7F }, true, false)]
    [InlineData(new byte[] { 0x80, 0x6A, 0x00 }, true, false)]
    [InlineData(new byte[] { 0x90, 0x5E, 0x7F }, false, true)]
    [InlineData(new byte[] { 0xB0, 0x33, 0x01 }, true, false)]
    [InlineData(new byte[] { 0xB0, 0x40, 0x01 }, false, true)]
    [InlineData(new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0x00, 0xF7 }, true, false)]
    [InlineData(new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x14, 0x1A, 0x00, 0xF7 }, false, true)]
    [InlineData(new byte[] { 0xF0, 0x7E, 0x00, 0x06, 0x01, 0xF7 }, false, false)]
    [InlineData(new byte[] { 0x90 }, false, false)]
    [InlineData(new byte[0], false, false)]
    public void MessageClassifier_SortsStripFromHeadOnly(byte[] bytes, bool strip, bool headOnly)
    {
        Assert.Equal(strip, MessageClassifier.IsChannelStrip(bytes));
        Assert.Equal(headOnly, MessageClassifier.IsHeadOnly(bytes));
    }

    [Fact]
    public void StateCache_ReplaysTheLatestStripStateOfOneBridge_InItsOrder()
    {
        // Later values replace earlier ones: the second pitch bend replaces the first, and the
        // note-off replaces the note-on for note 0x08. The replay leaves out CC 0x10, head-only
        // note 0x5E and bridge 0's entry. It gives SysEx first, then note, CC and pitch bend.
        var cache = new StateCache();
        cache.Observe(1, [0xE0, 0x00, 0x10]);
        cache.Observe(1, [0xE0, 0x00, 0x20]);
        cache.Observe(1, [0xB0, 0x30, 0x05]);
        cache.Observe(1, [0xB0, 0x10, 0x41]);
        cache.Observe(1, [0x90, 0x08, 0x7F]);
        cache.Observe(1, [0x80, 0x08, 0x00]);
        cache.Observe(1, [0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0x07, 0x41, 0xF7]);
        cache.Observe(1, [0x90, 0x5E, 0x7F]);
        cache.Observe(0, [0xE1, 0x00, 0x30]);

        Assert.Equal(new[]
        {
            new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0x07, 0x41, 0xF7 },
            new byte[] { 0x80, 0x08, 0x00 },
            new byte[] { 0xB0, 0x30, 0x05 },
            new byte[] { 0xE0, 0x00, 0x20 },
        }, cache.ReplayFor(1));
    }

    [Fact]
    public void Uf1SysExRewriter_ChangesOnlyTheModelByteOfTheHeader()
    {
        // Only byte 4 changes, and only behind the 0xF0 0x00 0x00 0x66 header. A 0x67 at byte 3 or
        // a non-SysEx message passes through unchanged.
        Assert.Equal(new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0xF7 },
            Uf1SysExRewriter.Rewrite(new byte[] { 0xF0, 0x00, 0x00, 0x66, 0x15, 0x12, 0xF7 }));
        Assert.Equal(new byte[] { 0xF0, 0x00, 0x00, 0x67, 0x15, 0x12, 0xF7 },
            Uf1SysExRewriter.Rewrite(new byte[] { 0xF0, 0x00, 0x00, 0x67, 0x15, 0x12, 0xF7 }));
        Assert.Equal(new byte[] { 0x90, 0x15, 0x7F }, Uf1SysExRewriter.Rewrite(new byte[] { 0x90, 0x15, 0x7F }));
    }
}
