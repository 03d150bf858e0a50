/*
 * Tests WeatherChartAccumulator, which turns observations into averaged time buckets and gap
 * points, and WeatherChartPresentationProjector, which smooths humidity for display. The
 * accumulator uses 10-second buckets and a capacity of four points. Sample builds each observation
 * from the shared fixtures at T0 plus the given number of seconds.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using static QuavaNor.DraroDex.Tests.ApplicationJobs.TelemetryFixtures;

namespace QuavaNor.DraroDex.Tests.ApplicationJobs;

public sealed class WeatherChartTests
{
    private readonly WeatherChartAccumulator _accumulator = new(new WeatherChartAccumulatorOptions
    {
        BucketDuration = TimeSpan.FromSeconds(10),
        Capacity = 4,
    });

    private bool Sample(double seconds, double temperature, double humidity, long session = 1, ulong? uptimeMs = null,
        DataQuality quality = DataQuality.Fresh, bool beginsNewSession = false) =>
        _accumulator.Process(Observation(Weather(temperature, humidity: humidity), T0.AddSeconds(seconds), session,
            weatherQuality: quality, uptimeMs: uptimeMs, beginsNewSession: beginsNewSession));

    [Fact]
    public void Samples_are_averaged_per_bucket_at_the_midpoint_of_their_times()
    {
        Sample(0, 20, 50);
        Sample(5, 22, 60);
        // The sample at 10 s starts the next bucket, so the closed point averages only the first
        // two: 21 °C and 55 %, timed at their midpoint of 2.5 s. The newer sample shows only as
        // Latest until Flush closes its bucket.
        Sample(10, 30, 70);

        var snapshot = _accumulator.GetSnapshot();
        var point = Assert.Single(snapshot.Points);
        Assert.Equal(T0.AddSeconds(2.5), point.Timestamp);
        Assert.Equal(21, point.TemperatureCelsius);
        Assert.Equal(55, point.HumidityPercent);
        Assert.Equal((DewPointCalculator.Calculate(20, 50)!.Value + DewPointCalculator.Calculate(22, 60)!.Value) / 2,
            point.DewPointCelsius!.Value, 9);
        Assert.Equal(30, snapshot.Latest?.TemperatureCelsius);

        Assert.True(_accumulator.Flush());
        Assert.Equal(2, _accumulator.GetSnapshot().Points.Length);
    }

    [Fact]
    public void Gaps_mark_lost_sessions_new_sessions_and_bad_samples_once_each()
    {
        // A lost session before any data adds nothing.
        Assert.False(_accumulator.Process(Observation(null, T0, source: ObservationSource.SessionLost)));
        Sample(0, 20, 50, uptimeMs: 10_000);
        Assert.False(Sample(1, 21, 50, uptimeMs: 10_000)); // the same device sample (uptime minus age) again
        // The first loss after data adds a Disconnected gap, and the repeat at 3 s adds none.
        Assert.True(_accumulator.Process(Observation(null, T0.AddSeconds(2), source: ObservationSource.SessionLost)));
        Assert.False(_accumulator.Process(Observation(null, T0.AddSeconds(3), source: ObservationSource.SessionLost)));
        // The new session after the gap opens a point of its own, and the stale sample adds an
        // InvalidOrStaleSample gap. Session 3's sample stays in the open bucket and is seen only
        // through Latest. The two new sessions add no further gaps.
        Sample(4, 21, 55, session: 2, beginsNewSession: true);
        Sample(5, 21, 55, session: 2, quality: DataQuality.Stale);
        Sample(6, 22, 56, session: 3, beginsNewSession: true);

        var points = _accumulator.GetSnapshot().Points;
        Assert.Equal(
            [null, WeatherChartGapReason.Disconnected, null, WeatherChartGapReason.InvalidOrStaleSample],
            points.Select(point => point.GapReason));
        Assert.Equal(20, points[0].TemperatureCelsius);
        Assert.Equal(21, points[2].TemperatureCelsius);
        Assert.True(points[3].IsGap);
        Assert.Equal(22, _accumulator.GetSnapshot().Latest?.TemperatureCelsius);
    }

    [Fact]
    public void Presentation_smooths_humidity_and_restarts_after_a_gap()
    {
        WeatherChartPoint Point(double seconds, double humidity) => new(T0.AddSeconds(seconds), 20, humidity, 9, 1, 1);
        var projected = WeatherChartPresentationProjector.Project(
        [
            Point(0, 50), Point(15, 60),
            new WeatherChartPoint(T0.AddSeconds(20), null, null, null, 1, 2, WeatherChartGapReason.TelemetrySilence),
            Point(30, 80),
        ], humiditySmoothingAlpha: 0.5);

        // With alpha 0.5 the second value is 0.5 × 60 + 0.5 × 50 = 55. The gap carries no
        // humidity, and the point after it restarts from its raw 80 instead of blending with 55.
        Assert.Equal([50, 55, null, 80], projected.Select(point => point.HumidityPercent));
        Assert.True(projected[2].IsGap);
        Assert.Equal("Weather telemetry timeout", WeatherChartGapFormatter.Describe(projected[2].GapReason!.Value));
    }
}
