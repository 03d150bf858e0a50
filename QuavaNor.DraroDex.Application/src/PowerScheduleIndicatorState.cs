namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Presentation-neutral indicator vocabulary; XAML binds it to theme tokens without reinterpreting units.
/// </summary>
public enum PowerScheduleIndicatorState
{
    /// <summary>
    /// Unavailable is the default value, so an unset indicator reads Unavailable.
    /// </summary>
    Unavailable,
    Off,
    On,
    Waiting,
    Fault,
}
