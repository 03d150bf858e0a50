namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Presentation-neutral automatic UTC session vocabulary. XAML may format this state,
/// but this project remains free of UI and charting dependencies.
/// </summary>
public enum UtcSynchronizationSessionStatus
{
    /// <summary>
    /// NotSynchronized is the default value, so an unset status reads NotSynchronized.
    /// </summary>
    NotSynchronized,
    Waiting,
    WaitingForGps,
    Synchronizing,
    Synchronized,
    Failed,
}
