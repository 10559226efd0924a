using ControllerHelper.Logging;
using ControllerHelper.Midi;
using ControllerHelper.Routing;
using Serilog;

namespace ControllerHelper;

/// <summary>
/// Owns a live bridge: opens a single UF1 input/output, N bridge
/// inputs/outputs, and forwards every received message through a
/// <see cref="Router"/>. The router's <see cref="Router.ActiveBridgeIndex"/>
/// determines which bridge a "link down" UF1 SysEx is routed to.
/// Bridge active-detect and the S1 surface-init handshake can both switch
/// the active bridge as a side effect of incoming messages.
/// </summary>
public sealed class BridgeRunner : IDisposable
{
    private readonly Router _router;
    private readonly IMidiInputPort _uf1Input;
    private readonly IMidiOutputPort _uf1Output;
    private readonly IReadOnlyList<IMidiInputPort> _bridgeInputs;
    private readonly IReadOnlyList<IMidiOutputPort> _bridgeOutputs;
    private readonly Action<byte[]> _uf1Handler;
    private readonly Action<byte[]>[] _bridgeHandlers;
    private readonly bool _autoBankOnStart;

    /// <summary>
    /// Plain fields guarded by _lock where read on message threads; Start and Stop touch _started
    /// without the lock, so they belong on one thread.
    /// </summary>
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Armed on each Start, cleared by the first matching S1 init, so auto-bank fires at most once
    /// per Start.
    /// </summary>
    private bool _pendingAutoBank;
    private readonly object _lock = new();

    // Trailing-edge debouncer for state replay. When the active bridge
    // transitions, we don't replay immediately — we wait this many ms past
    // the last transition before doing the replay. New transitions during
    // the wait reset the timer, so a storm of UF1 transitions results in
    // exactly ONE replay to the final destination.
    private const int ReplayDebounceMs = 50;
    private readonly System.Threading.Timer _replayDebounceTimer;
    /// <summary>
    /// -1 means no replay is pending; otherwise the index of the bridge whose cached state is
    /// replayed when the timer fires.
    /// </summary>
    private int _pendingReplayIndex = -1;

    // Number of bank-left presses used to return a surface to chs 1-8;
    // generous headroom in case of mid-stream input drops or surfaces with
    // a wider virtual range.
    private const int ResetBankLeftCount = 16;

    // Last-known value of every (type, controlId) seen on each bridge.
    // See StateCache.
    private readonly StateCache _stateCache = new();

    // Wire bytes for the bank buttons: NoteOn 47/46 with velocity 0x7f on
    // press, 0x00 on release.
    private static readonly byte[] BankRightPress = { 0x90, 0x2f, 0x7f };
    private static readonly byte[] BankRightRelease = { 0x90, 0x2f, 0x00 };
    private static readonly byte[] BankLeftPress = { 0x90, 0x2e, 0x7f };
    private static readonly byte[] BankLeftRelease = { 0x90, 0x2e, 0x00 };

    public BridgeRunner(
        Router router,
        IMidiInputPort uf1Input,
        IMidiOutputPort uf1Output,
        IReadOnlyList<IMidiInputPort> bridgeInputs,
        IReadOnlyList<IMidiOutputPort> bridgeOutputs,
        bool autoBankOnStart = true)
    {
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(uf1Input);
        ArgumentNullException.ThrowIfNull(uf1Output);
        ArgumentNullException.ThrowIfNull(bridgeInputs);
        ArgumentNullException.ThrowIfNull(bridgeOutputs);
        if (bridgeInputs.Count != bridgeOutputs.Count)
        {
            throw new ArgumentException(
                $"Bridge input count ({bridgeInputs.Count}) must equal output count ({bridgeOutputs.Count}).");
        }
        if (bridgeInputs.Count != router.BridgeCount)
        {
            throw new ArgumentException(
                $"Bridge port count ({bridgeInputs.Count}) does not match router.BridgeCount ({router.BridgeCount}).");
        }

        _router = router;
        _uf1Input = uf1Input;
        _uf1Output = uf1Output;
        _bridgeInputs = bridgeInputs;
        _bridgeOutputs = bridgeOutputs;
        _autoBankOnStart = autoBankOnStart;

        // The delegate is kept in a field so Dispose can unsubscribe the exact same instance.
        _uf1Handler = OnUf1Message;
        _uf1Input.MessageReceived += _uf1Handler;

        _bridgeHandlers = new Action<byte[]>[bridgeInputs.Count];
        for (var i = 0; i < bridgeInputs.Count; i++)
        {
            // Copy the loop variable so each handler reports its own bridge index rather than one
            // shared final value.
            var captured = i;
            _bridgeHandlers[i] = bytes => OnBridgeMessage(captured, bytes);
            bridgeInputs[i].MessageReceived += _bridgeHandlers[i];
        }

        // One-shot timer; OnReplayDebounceFired either replays (when not
        // disposed) or no-ops. Created disabled — Start the timer when an
        // active switch is detected.
        _replayDebounceTimer = new System.Threading.Timer(OnReplayDebounceFired, state: null, dueTime: -1, period: -1);
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started) return;
        _started = true;
        _pendingAutoBank = _autoBankOnStart;

        _uf1Input.Start();
        foreach (var p in _bridgeInputs) p.Start();
    }

    /// <summary>Whether passthrough mode is currently active on the head bridge.</summary>
    public bool PassthroughMode => _router.PassthroughMode;

    /// <summary>
    /// Toggles whether the head hardware bridge automatically switches into
    /// passthrough mode when the UF1 user presses Plug-In and automatically
    /// resumes normal routing when the user presses V-Pot
    /// Assignment (exits plug-in mode). Manual
    /// toggles via <see cref="EnablePassthroughMode"/> /
    /// <see cref="DisablePassthroughMode"/> are unaffected — only the
    /// auto-trigger sources are gated.
    /// </summary>
    public bool AutoTogglePassthroughOnPlugInMode
    {
        get => _router.AutoTogglePassthroughOnPlugInMode;
        set
        {
            lock (_lock)
            {
                _router.AutoTogglePassthroughOnPlugInMode = value;
            }
        }
    }

    /// <summary>
    /// Sends bank-left/bank-right cycles to position each bridge on its target
    /// channel range (bridge N → chs N*8+1 .. N*8+8). Fires automatically
    /// after the S1 surface-init handshake when <c>autoBankOnStart</c> is
    /// true (the default). Can also be invoked manually if a surface drifts
    /// off its target range mid-session.
    /// Safe to call any time from any thread.
    /// </summary>
    public void TriggerAutoBankPositioning()
    {
        lock (_lock)
        {
            SendInitialBankPositions();
        }
    }

    /// <summary>
    /// Forces passthrough mode on the head bridge — used when the user enters
    /// plug-in mode and needs Fusion's CH+/CH- to reach the UF1 directly.
    /// Sends enough bank-right cycles to move Bridge 1 (the head) from
    /// chs 1-8 to the active bridge's channel range. Idempotent: does
    /// nothing if already in passthrough mode.
    /// </summary>
    public void EnablePassthroughMode()
    {
        lock (_lock)
        {
            // Without this guard a second call would bank the head right again and push it past
            // the active range.
            if (_router.PassthroughMode) return;

            var active = _router.ActiveBridgeIndex;
            Log.Information(
                "Passthrough ON — banking Bridge 1 (head) from chs 1-8 to active range (chs {Lo}..{Hi})",
                (active * 8) + 1,
                (active * 8) + 8);

            // Bridge 1 is always the head; advance it to the active
            // bridge's range.
            var head = _bridgeOutputs[0];
            // Active index 2 gives two bank-right cycles, moving the head from chs 1-8 to chs
            // 17-24; index 0 sends nothing.
            for (var i = 0; i < active; i++)
            {
                head.Send(BankRightPress);
                head.Send(BankRightRelease);
            }

            _router.PassthroughMode = true;
        }
    }

    /// <summary>
    /// Clears passthrough mode and recenters Bridge 1 (the head hardware
    /// bridge) back to chs 1-8. After this call subsequent MIDI flows through
    /// the normal <see cref="Router"/> path again. Idempotent: does nothing
    /// if passthrough mode isn't currently active.
    /// </summary>
    public void DisablePassthroughMode()
    {
        lock (_lock)
        {
            if (!_router.PassthroughMode) return;

            Log.Information("Passthrough OFF — resetting Bridge 1 (head) to chs 1-8 and resuming multi-bridge routing");

            // Cleared before the bank-left cycles are sent, all under _lock, so no message is
            // routed in passthrough once recentering starts.
            _router.PassthroughMode = false;

            var head = _bridgeOutputs[0];
            // The head's exact position is not tracked, so it is recentered with a fixed overshoot
            // of bank-left presses instead of undoing the earlier count.
            for (var i = 0; i < ResetBankLeftCount; i++)
            {
                head.Send(BankLeftPress);
                head.Send(BankLeftRelease);
            }
        }
    }

    /// <summary>
    /// Callers must hold _lock; the sends are then not interleaved with routed traffic on the same
    /// outputs.
    /// </summary>
    private void SendInitialBankPositions()
    {
        Log.Information(
            "Auto-banking {Count} bridge(s) to their target channel ranges (bridge N → chs N*8+1 .. N*8+8)",
            _bridgeOutputs.Count);
        for (var i = 0; i < _bridgeOutputs.Count; i++)
        {
            var output = _bridgeOutputs[i];
            // Reset to chs 1-8, then advance one bank per bridge index.
            for (var j = 0; j < ResetBankLeftCount; j++)
            {
                output.Send(BankLeftPress);
                output.Send(BankLeftRelease);
            }
            // Bridge index 3 gets 16 bank-left then 3 bank-right cycles, landing on chs 25-32.
            for (var j = 0; j < i; j++)
            {
                output.Send(BankRightPress);
                output.Send(BankRightRelease);
            }
            Log.Debug("    Bridge {N} positioned: {ResetCount} bank-left + {AdvanceCount} bank-right",
                i + 1, ResetBankLeftCount, i);
        }
    }

    public void Stop()
    {
        // Stop keeps port subscriptions and the replay timer, so Start can run again; only Dispose
        // releases them.
        if (!_started) return;
        _started = false;
        // Stop errors are swallowed so that one failing port does not keep the rest, or Dispose,
        // from finishing.
        try { _uf1Input.Stop(); } catch { }
        foreach (var p in _bridgeInputs)
        {
            try { p.Stop(); } catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        // Disposed before handlers are detached; a callback that runs later sees _disposed under
        // the lock and returns.
        try { _replayDebounceTimer.Dispose(); } catch { }
        _uf1Input.MessageReceived -= _uf1Handler;
        for (var i = 0; i < _bridgeInputs.Count; i++)
            _bridgeInputs[i].MessageReceived -= _bridgeHandlers[i];

        _uf1Input.Dispose();
        foreach (var p in _bridgeInputs) p.Dispose();
        // Outputs are released under the lock, so a replay or message already being routed
        // finishes its sends first.
        lock (_lock)
        {
            _uf1Output.Dispose();
            foreach (var p in _bridgeOutputs) p.Dispose();
        }
    }

    private void OnReplayDebounceFired(object? state)
    {
        lock (_lock)
        {
            // The timer callback can run after Dispose has begun, so the flag is rechecked inside
            // the lock.
            if (_disposed) return;
            if (_pendingReplayIndex < 0) return;

            var replayTarget = _pendingReplayIndex;
            // Cleared before replaying so a later transition schedules a fresh replay instead of
            // repeating this one.
            _pendingReplayIndex = -1;

            var replayed = 0;
            foreach (var msg in _stateCache.ReplayFor(replayTarget))
            {
                // Cached bridge messages are rewritten for the UF1 the same way before they are
                // sent to it.
                var rewritten = Uf1SysExRewriter.Rewrite(msg);
                Dispatch(new SendDecision(new MidiDestination.Uf1(), rewritten));
                replayed++;
            }
            if (replayed > 0)
            {
                Log.Information(
                    "Replayed {Count} cached message(s) for Bridge {N} (debounced)",
                    replayed, replayTarget + 1);
            }
        }
    }

    private void OnUf1Message(byte[] bytes) => Process(new MidiSource.Uf1(), bytes);

    private void OnBridgeMessage(int index, byte[] bytes) => Process(new MidiSource.Bridge(index), bytes);

    private void Process(MidiSource source, byte[] bytes)
    {
        // A single lock serializes UF1 input, all bridge inputs, timer replays and public calls,
        // so router and cache state are never seen half-updated.
        lock (_lock)
        {
            // Verbose per-message log — always emitted (sink threshold gates
            // it). Hex + safe decoded description, no reflection dumps.
            Log.Debug("rx {Source,-12} {Hex,-23} {Description}",
                LabelFor(source),
                MidiMessageDescriber.Hex(bytes),
                MidiMessageDescriber.Describe(bytes));

            // Detect the S1's surface-init SysEx on the head bridge. When seen,
            // schedule an auto-bank cycle for 1s later so the head surface has
            // time to initialize. The SysEx itself still goes through the
            // normal routing path below.
            if (_pendingAutoBank
                && source is MidiSource.Bridge { Index: 0 }
                && IsS1SurfaceInitSysEx(bytes))
            {
                _pendingAutoBank = false;
                Log.Information("S1 surface init detected — scheduling auto-bank in 1s");
                // The delay runs off the MIDI thread and outside the lock;
                // TriggerAutoBankPositioning takes the lock again itself once the delay ends.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    TriggerAutoBankPositioning();
                });
            }

            // Snapshot the active bridge before routing so we can detect
            // transitions caused by this message.
            var oldActive = _router.ActiveBridgeIndex;

            var result = _router.Route(source, bytes);

            // If the active bridge changed, schedule a debounced replay of
            // the cached state for the newly-active bridge. Cancel-and-restart
            // the timer so a transition storm produces exactly one replay
            // (to the final destination).
            if (result.NewActiveBridgeIndex is { } newActive && newActive != oldActive)
            {
                Log.Information(
                    "ACTIVE BRIDGE {Old} → {New}  (triggered by rx on {Source})",
                    oldActive, newActive, LabelFor(source));
                _pendingReplayIndex = newActive;
                // Change restarts the one-shot 50 ms countdown, so each new switch pushes the
                // replay back and only the last target is replayed.
                _replayDebounceTimer.Change(ReplayDebounceMs, Timeout.Infinite);
            }

            // Inbound-only StateCache update: record the bridge's current value
            // for this controlId without injecting into other bridges.
            if (source is MidiSource.Bridge bridge)
            {
                // Only bridge-to-UF1 traffic is cached; UF1 input never enters the cache.
                _stateCache.Observe(bridge.Index, bytes);
            }

            // Auto-passthrough trigger: UF1 user pressed Plug-In. Move the head
            // hardware bridge into passthrough so the DAW's CH-/CH+ reaches
            // the UF1 directly.
            if (result.AutoPassthroughTransition == PassthroughTransition.Enable)
            {
                Log.Information("Auto-passthrough triggered by Plug-In press on UF1");
                EnablePassthroughMode();
            }

            foreach (var send in result.Sends)
            {
                Dispatch(send);
            }

            // Auto-passthrough clear: UF1 user pressed V-Pot Assignment, which
            // exits plug-in mode. Clear passthrough so subsequent UF1 input
            // flows through normal routing again. Symmetric with the Enable
            // transition above.
            if (result.AutoPassthroughTransition == PassthroughTransition.Disable)
            {
                Log.Information("Auto-passthrough cleared by V-Pot Assignment press on UF1 (exiting plug-in mode)");
                DisablePassthroughMode();
            }

            if (result.Sends.Count == 0)
            {
                Log.Debug("    (no forward — message consumed or dropped)");
            }
        }
    }

    private void Dispatch(SendDecision send)
    {
        Log.Debug("tx {Dest,-12} {Hex,-23} {Description}",
            LabelFor(send.Destination),
            MidiMessageDescriber.Hex(send.Bytes),
            MidiMessageDescriber.Describe(send.Bytes));
        switch (send.Destination)
        {
            case MidiDestination.Uf1:
                _uf1Output.Send(send.Bytes);
                break;
            case MidiDestination.Bridge b:
                // Bridge indices from the router are assumed to be within 0..BridgeCount-1, which
                // the constructor ties to the port list length.
                _bridgeOutputs[b.Index].Send(send.Bytes);
                break;
        }
    }

    // S1's surface-init SysEx: F0 00 00 66 14 1A 00 F7 (byte 4 may also be
    // 0x15).
    private static bool IsS1SurfaceInitSysEx(ReadOnlySpan<byte> bytes) =>
        bytes.Length == 8 &&
        bytes[0] == 0xF0 && bytes[1] == 0x00 && bytes[2] == 0x00 && bytes[3] == 0x66 &&
        (bytes[4] == 0x14 || bytes[4] == 0x15) &&
        bytes[5] == 0x1A && bytes[6] == 0x00 && bytes[7] == 0xF7;

    private static string LabelFor(MidiSource source) => source switch
    {
        MidiSource.Uf1 => "UF1",
        MidiSource.Bridge b => $"Bridge {b.Index + 1}",
        _ => "?"
    };

    private static string LabelFor(MidiDestination dest) => dest switch
    {
        MidiDestination.Uf1 => "UF1",
        MidiDestination.Bridge b => $"Bridge {b.Index + 1}",
        _ => "?"
    };
}
