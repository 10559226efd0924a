namespace ControllerHelper.Routing;

/// <summary>
/// The bridge-routing brain. Pure logic: bytes in, decisions out. No MIDI port knowledge,
/// no Serilog, no I/O. Construct once with the bridge count + initial active index,
/// then call <see cref="Route"/> for each MIDI message.
///
/// Routing modes (mutually exclusive):
///   - PASSTHROUGH MODE (<see cref="PassthroughMode"/> = true): every UF1→bridge message goes to
///     bridge[0] only; only bridge[0]'s messages reach the UF1, with the SysEx header rewrite.
///     Can be toggled automatically by UF1 note pulses.
///   - NORMAL MODE: bank buttons switch the active bridge. Messages route to the active
///     bridge UNLESS the message is "head-only" (channel-independent state) — those route to
///     bridge[0] regardless. A SEL note-on from a non-active bridge switches the active
///     bridge to it.
/// </summary>
public sealed class Router
{
    /// <summary>
    /// Modifier notes 70..73 currently pressed. A note-on adds, velocity 0 removes; a plain 0x80
    /// note-off never clears an entry.
    /// </summary>
    private readonly HashSet<byte> _heldModifiers = [];

    public int BridgeCount { get; }

    public int ActiveBridgeIndex { get; private set; }

    /// <summary>If true, Router runs in passthrough mode.</summary>
    public bool PassthroughMode { get; set; }

    /// <summary>
    /// If true, UF1 note-on pulses in the 40..45 range request passthrough transitions
    /// (43 enables, the others disable), and while in passthrough, bank-shift, SEL and
    /// channel-strip traffic from the UF1 is dropped unless a modifier is held.
    /// </summary>
    public bool AutoTogglePassthroughOnPlugInMode { get; set; } = true;

    /// <summary>
    /// Both arguments are validated so ActiveBridgeIndex always stays within 0..BridgeCount-1.
    /// </summary>
    public Router(int bridgeCount, int initialActiveIndex = 0)
    {
        if (bridgeCount < 1) throw new ArgumentOutOfRangeException(nameof(bridgeCount), "Need at least one bridge.");
        if (initialActiveIndex < 0 || initialActiveIndex >= bridgeCount) throw new ArgumentOutOfRangeException(nameof(initialActiveIndex));
        BridgeCount = bridgeCount;
        ActiveBridgeIndex = initialActiveIndex;
    }

    public RoutingDecisions Route(MidiSource source, ReadOnlySpan<byte> bytes) => source switch
    {
        MidiSource.Uf1 => FromUf1(bytes),
        MidiSource.Bridge b => FromBridge(b.Index, bytes),
        _ => throw new ArgumentException($"Unknown MIDI source: {source}", nameof(source))
    };

    private RoutingDecisions FromUf1(ReadOnlySpan<byte> bytes)
    {
        // Runs before every other check so a modifier press or release already counts for the same
        // message's filtering.
        UpdateModifierState(bytes);

        // Computed before the passthrough branch reads PassthroughMode, so the transition reflects
        // the mode as it was on entry; the caller applies it.
        var autoPassthrough = DetectAutoPassthroughTransition(bytes);

        if (PassthroughMode)
        {
            // With auto-toggle on, drop bank-shift, SEL and channel-strip traffic unless a
            // modifier is held; everything else goes to bridge[0].
            if (AutoTogglePassthroughOnPlugInMode &&
                (IsBankShiftNote(bytes) || IsUf1AutoSelNote(bytes) || IsChannelStripControl(bytes)) &&
                _heldModifiers.Count == 0)
            {
                // Filtered drops report no transition, so a 40..45 pulse that is also dropped here
                // cannot toggle the mode.
                return new RoutingDecisions([], NewActiveBridgeIndex: null, AutoPassthroughTransition: PassthroughTransition.None);
            }
            return new RoutingDecisions(
                [new SendDecision(new MidiDestination.Bridge(0), bytes.ToArray())],
                NewActiveBridgeIndex: null,
                AutoPassthroughTransition: autoPassthrough);
        }

        // With a modifier held, bank notes skip this branch and are forwarded like any other
        // message.
        if (IsBankShiftNote(bytes) && _heldModifiers.Count == 0)
        {
            int? newActive = null;
            // Velocity 0 is the release; only the press moves the bank, and the release is still
            // swallowed.
            if (bytes[2] != 0)
            {
                // Note 46 steps down, 47 steps up. Example with 3 bridges at index 2: note 47
                // clamps to 2, so nothing changes and NewActiveBridgeIndex stays null.
                int delta = bytes[1] == 46 ? -1 : +1;
                int next = Math.Clamp(ActiveBridgeIndex + delta, 0, BridgeCount - 1);
                if (next != ActiveBridgeIndex)
                {
                    ActiveBridgeIndex = next;
                    newActive = next;
                }
            }
            return new RoutingDecisions([], newActive, autoPassthrough);
        }

        // Head-only messages always go to bridge[0] even while another bridge is active.
        int target = MessageClassifier.IsHeadOnly(bytes) ? 0 : ActiveBridgeIndex;
        return new RoutingDecisions(
            [new SendDecision(new MidiDestination.Bridge(target), bytes.ToArray())],
            NewActiveBridgeIndex: null,
            AutoPassthroughTransition: autoPassthrough);
    }

    private PassthroughTransition DetectAutoPassthroughTransition(ReadOnlySpan<byte> bytes)
    {
        if (!AutoTogglePassthroughOnPlugInMode) return PassthroughTransition.None;
        // Short messages are ignored before bytes[1] and bytes[2] are indexed.
        if (bytes.Length < 3) return PassthroughTransition.None;
        if (bytes[0] != 0x90) return PassthroughTransition.None;
        if (bytes[2] == 0) return PassthroughTransition.None;
        byte n = bytes[1];
        // Auto-pulse window — notes 40..45.
        if (n < 40 || n > 45) return PassthroughTransition.None;
        // Note 43 enables only when off; 40..42, 44 and 45 disable only when on, so repeated
        // pulses yield None.
        if (n == 43)
            return PassthroughMode ? PassthroughTransition.None : PassthroughTransition.Enable;
        // Any other pulse in the 40..45 window disables passthrough.
        return PassthroughMode ? PassthroughTransition.Disable : PassthroughTransition.None;
    }

    private RoutingDecisions FromBridge(int sourceIndex, ReadOnlySpan<byte> bytes)
    {
        // Bridge indexes come from the caller, unlike UF1 traffic, so range is checked here.
        if (sourceIndex < 0 || sourceIndex >= BridgeCount)
            throw new ArgumentOutOfRangeException(nameof(sourceIndex));

        // Passthrough mode: bridge[0] is the single data path. Traffic from the other bridges
        // is dropped so they don't fight bridge[0] for the UF1.
        if (PassthroughMode)
        {
            if (sourceIndex == 0)
                return new RoutingDecisions(
                    [new SendDecision(new MidiDestination.Uf1(), Uf1SysExRewriter.Rewrite(bytes))],
                    NewActiveBridgeIndex: null);
            return new RoutingDecisions([], NewActiveBridgeIndex: null);
        }

        if (MessageClassifier.IsHeadOnly(bytes))
        {
            // Head-only messages are taken from bridge[0] only; duplicates from the other
            // bridges are ignored so the UF1 doesn't see repeated chatter.
            return sourceIndex == 0
                ? new RoutingDecisions([new SendDecision(new MidiDestination.Uf1(), Uf1SysExRewriter.Rewrite(bytes))], NewActiveBridgeIndex: null)
                : new RoutingDecisions([], NewActiveBridgeIndex: null);
        }

        // Checked before the SEL test, so a SEL note from the active bridge is forwarded without
        // reporting a switch.
        if (sourceIndex == ActiveBridgeIndex)
        {
            return new RoutingDecisions(
                [new SendDecision(new MidiDestination.Uf1(), Uf1SysExRewriter.Rewrite(bytes))],
                NewActiveBridgeIndex: null);
        }

        if (IsSelNoteOn(bytes))
        {
            // Mutates state and reports the new index so the caller can react, for example by
            // replaying cached state.
            ActiveBridgeIndex = sourceIndex;
            return new RoutingDecisions(
                [new SendDecision(new MidiDestination.Uf1(), Uf1SysExRewriter.Rewrite(bytes))],
                NewActiveBridgeIndex: sourceIndex);
        }

        return new RoutingDecisions([], NewActiveBridgeIndex: null);
    }

    private static bool IsSelNoteOn(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 3
        && bytes[0] == 0x90
        && bytes[1] >= 24 && bytes[1] <= 31
        && bytes[2] != 0;

    /// <summary>
    /// Velocity is not checked, so both press and release match.
    /// </summary>
    private static bool IsBankShiftNote(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 3
        && bytes[0] == 0x90
        && (bytes[1] == 46 || bytes[1] == 47);

    private static bool IsUf1AutoSelNote(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 3
        && bytes[0] == 0x90
        && bytes[1] >= 24 && bytes[1] <= 31;

    private static bool IsChannelStripControl(ReadOnlySpan<byte> bytes)
    {
        // Status alone identifies pitch-bend, so a one-byte message is enough here.
        if (bytes.Length < 1) return false;
        // Pitch-bend on channels 0..7 = fader moves.
        if (bytes[0] >= 0xE0 && bytes[0] <= 0xE7) return true;
        // Note-on 0..23 = the per-channel strip buttons.
        if (bytes.Length >= 3 && bytes[0] == 0x90 && bytes[1] <= 23) return true;
        return false;
    }

    /// <summary>
    /// Only exact status 0x90 counts, so modifier notes on other channels are ignored.
    /// </summary>
    private void UpdateModifierState(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 3) return;
        if (bytes[0] != 0x90) return;
        byte n = bytes[1];
        if (n < 70 || n > 73) return;
        if (bytes[2] != 0) _heldModifiers.Add(n); else _heldModifiers.Remove(n);
    }
}
