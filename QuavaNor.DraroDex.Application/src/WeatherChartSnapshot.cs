/*
 * Declares the immutable records the weather chart exchanges. Each point holds nullable readings
 * and an optional gap reason. A snapshot holds those points with a capacity and a dropped-input
 * count. The options hold the accumulator settings.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaNor.DraroDex.Application;

public sealed partial record WeatherChartPoint(
    DateTimeOffset Timestamp,
    double? TemperatureCelsius,
    double? HumidityPercent,
    double? DewPointCelsius,
    long DeviceSessionId,
    long ObservationSequence,
    WeatherChartGapReason? GapReason = null);

public sealed record WeatherChartSnapshot(
    ImmutableArray<WeatherChartPoint> Points,
    WeatherChartPoint? Latest,
    int Capacity,
    long DroppedInputCount);

public sealed record WeatherChartAccumulatorOptions
{
    /// <summary>
    /// Default cadence of 15 seconds per point.
    /// </summary>
    public TimeSpan BucketDuration { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 5,760 points times 15 seconds covers one day.
    /// </summary>
    public int Capacity { get; init; } = 5_760;

    /// <summary>
    /// The default silence timeout spans three default 15-second buckets.
    /// </summary>
    public TimeSpan SilenceTimeout { get; init; } = TimeSpan.FromSeconds(45);
}
