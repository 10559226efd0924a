namespace ControllerHelper.Routing;

/// <summary>
/// Single decision the port wrapper must execute. A <see cref="RoutingDecisions"/> may contain
/// zero (filtered), one (regular), or multiple (state replay) of these records.
/// </summary>
public sealed record SendDecision(MidiDestination Destination, byte[] Bytes);

/// <summary>
/// Outputs of one <see cref="Router.Route"/> call: every output the port wrapper must perform
/// (zero, one, or many) and any side-effect mutations driven by the bytes.
/// </summary>
public sealed record RoutingDecisions(
    IReadOnlyList<SendDecision> Sends,
    int? NewActiveBridgeIndex,
    PassthroughTransition AutoPassthroughTransition = PassthroughTransition.None);
