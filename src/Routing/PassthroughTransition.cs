namespace ControllerHelper.Routing;

/// <summary>
/// Passthrough-mode change requested by a UF1 message; <see cref="Router"/> reports it and the
/// caller applies it.
/// </summary>
public enum PassthroughTransition
{
    None,
    Enable,
    Disable
}
