using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>Presentation-only status groupings for weather request progress.</summary>
internal readonly record struct WeatherDeliveryPresentation(
    string Text,
    bool IsActive,
    bool IsPending,
    bool IsNegative,
    bool IsReady,
    bool IsUnavailable)
{
    /// <summary>
    /// Every status sets exactly one flag. Failed, ResultUnknown and Unknown all count as
    /// negative, and any other value, including an undefined enum value, falls back to Unavailable.
    /// </summary>
    public static WeatherDeliveryPresentation FromStatus(WeatherDeliveryStatus status) => status switch
    {
        WeatherDeliveryStatus.Ready => new WeatherDeliveryPresentation("Ready", false, false, false, true, false),
        WeatherDeliveryStatus.Updating => new WeatherDeliveryPresentation("Updating…", false, true, false, false, false),
        WeatherDeliveryStatus.Active => new WeatherDeliveryPresentation("Active", true, false, false, false, false),
        WeatherDeliveryStatus.Failed => new WeatherDeliveryPresentation("Failed", false, false, true, false, false),
        WeatherDeliveryStatus.ResultUnknown => new WeatherDeliveryPresentation("Result unknown", false, false, true, false, false),
        WeatherDeliveryStatus.Unknown => new WeatherDeliveryPresentation("Unknown", false, false, true, false, false),
        _ => new WeatherDeliveryPresentation("Unavailable", false, false, false, false, true)
    };
}
