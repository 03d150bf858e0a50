using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Each value names why the retained weather timeline shows a break between samples.
/// </summary>
public enum WeatherChartGapReason
{
    Disconnected,
    NewDeviceSession,
    InvalidOrStaleSample,
    ConsumerDroppedSamples,
    ObservationSourceChanged,
    ObservationStreamInterrupted,
    TelemetrySilence,
}

/// <summary>
/// Owns the retained weather timeline and all acquisition/source admission. Callers
/// only present immutable snapshots to charting.
/// </summary>
public interface IWeatherChartSession
{
    WeatherChartSnapshot Snapshot { get; }

    event EventHandler<WeatherChartSessionChangedEventArgs>? Changed;

    void Clear();
}
