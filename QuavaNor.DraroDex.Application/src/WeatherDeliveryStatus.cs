namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Presentation-neutral weather observation delivery vocabulary.
/// </summary>
public enum WeatherDeliveryStatus
{
    /// <summary>
    /// Unavailable is the default value, so an unset status reads Unavailable.
    /// </summary>
    Unavailable,
    Ready,
    Updating,
    Active,
    Failed,
    ResultUnknown,
    Unknown,
}
