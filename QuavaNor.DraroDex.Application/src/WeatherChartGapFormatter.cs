/*
 * Turns a chart gap reason into a fixed English label, so a gap can be explained in text and not
 * only by colour.
 */
namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Formats non-color status labels for chart discontinuities.
/// </summary>
public static class WeatherChartGapFormatter
{
    public static string Describe(WeatherChartGapReason reason)
    {
        // Any reason without its own arm gets the generic "Weather data gap" label. This includes
        // enum values cast from undefined numbers.
        return reason switch
        {
            WeatherChartGapReason.Disconnected => "Connection lost",
            WeatherChartGapReason.NewDeviceSession => "Device session restarted",
            WeatherChartGapReason.InvalidOrStaleSample => "Invalid or stale weather data",
            WeatherChartGapReason.ConsumerDroppedSamples => "Chart consumer dropped data",
            WeatherChartGapReason.ObservationSourceChanged => "Observation source changed",
            WeatherChartGapReason.ObservationStreamInterrupted => "Observation stream interrupted",
            WeatherChartGapReason.TelemetrySilence => "Weather telemetry timeout",
            _ => "Weather data gap",
        };
    }
}
