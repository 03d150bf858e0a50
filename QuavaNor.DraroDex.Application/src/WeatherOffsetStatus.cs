namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Presentation-neutral indication of whether non-zero weather measurement offsets are active in the device.
/// </summary>
public enum WeatherOffsetStatus
{
    /// <summary>
    /// Unknown is the default value, so an unset status reads Unknown.
    /// </summary>
    Unknown,
    Inactive,
    Active,
}
