/*
 * Turns accumulator points into chart points, smoothing only humidity with an exponential moving
 * average that restarts at every gap, and computes dew point from temperature and relative
 * humidity with the Magnus formula.
 */
namespace QuavaNor.DraroDex.Application;

using System.Collections.Immutable;

/// <summary>
/// Client-selected smoothing for charts that plot points as a continuous series.
/// </summary>
public sealed record WeatherChartPresentationPoint(
    DateTimeOffset Timestamp,
    double? TemperatureCelsius,
    double? HumidityPercent,
    double? DewPointCelsius,
    WeatherChartGapReason? GapReason)
{
    public bool IsGap => GapReason is not null;
}

public static class WeatherChartPresentationProjector
{
    public static ImmutableArray<WeatherChartPresentationPoint> Project(
        IEnumerable<WeatherChartPoint> points,
        double humiditySmoothingAlpha = 0.25)
    {
        ArgumentNullException.ThrowIfNull(points);
        // One filter is shared across the whole series, so each humidity value depends on the
        // earlier non-gap points since the last gap.
        var humidity = new ExponentialMovingAverageFilter(humiditySmoothingAlpha);
        var projected = ImmutableArray.CreateBuilder<WeatherChartPresentationPoint>();
        foreach (var point in points)
        {
            if (point.IsGap)
            {
                // Resetting keeps humidity from before a discontinuity out of the smoothed values
                // after it.
                humidity.Reset();
                projected.Add(new WeatherChartPresentationPoint(
                    point.Timestamp,
                    null,
                    null,
                    null,
                    point.GapReason));
                continue;
            }

            // Temperature and dew point pass through unsmoothed; the non-null assertion relies on
            // non-gap points always carrying humidity.
            projected.Add(new WeatherChartPresentationPoint(
                point.Timestamp,
                point.TemperatureCelsius,
                humidity.Add(point.HumidityPercent!.Value),
                point.DewPointCelsius,
                null));
        }

        return projected.ToImmutable();
    }
}

/// <summary>
/// Calculates dew point from SHT41 temperature and relative humidity.
/// </summary>
public static class DewPointCalculator
{
    public static double? Calculate(double temperatureCelsius, double humidityPercent)
    {
        // Zero humidity is rejected because its logarithm is negative infinity.
        if (!double.IsFinite(temperatureCelsius) || !double.IsFinite(humidityPercent) ||
            humidityPercent <= 0.0 || humidityPercent > 100.0)
        {
            return null;
        }

        // Magnus coefficients over water/non-frost conditions. Sensirion specifies this formula,
        // including log(relative humidity / 100) in the standard 243.12 °C form.
        var exponent = 17.62 * temperatureCelsius / (243.12 + temperatureCelsius) +
                       Math.Log(humidityPercent / 100.0);
        // Example: 20 °C and 50% give an exponent of 1.3393 − 0.6931 = 0.6462, and a dew point of
        // 157.10 / 16.974 ≈ 9.3 °C.
        var dewPoint = 243.12 * exponent / (17.62 - exponent);
        // An exponent of exactly 17.62 divides by zero; any non-finite result becomes null.
        return double.IsFinite(dewPoint) ? dewPoint : null;
    }
}
