using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

public readonly record struct ChartAxisRange(double Minimum, double Maximum);

/// <summary>
/// Vertical axis ranges for the weather chart: the samples' extent padded by a tenth of the span
/// (at least one unit), rounded outward to whole units. Humidity stays within 0–100 %.
/// </summary>
public static class ChartAxisRangeCalculator
{
    public static ChartAxisRange? Temperature(IEnumerable<WeatherChartPoint> points, bool includeDewPoint) =>
        Range(points.SelectMany(point => includeDewPoint
            ? new[] { point.TemperatureCelsius, point.DewPointCelsius }
            : new[] { point.TemperatureCelsius }), double.NegativeInfinity, double.PositiveInfinity);

    public static ChartAxisRange? Humidity(IEnumerable<WeatherChartPoint> points) =>
        Range(points.Select(point => point.HumidityPercent), 0, 100);

    private static ChartAxisRange? Range(IEnumerable<double?> values, double lowest, double highest)
    {
        var finite = values.Where(value => value is { } number && double.IsFinite(number)).Select(value => value!.Value).ToArray();
        if (finite.Length == 0) return null;
        var minimum = finite.Min();
        var maximum = finite.Max();
        var padding = Math.Max(1, (maximum - minimum) / 10);
        return new ChartAxisRange(
            Math.Max(lowest, Math.Floor(minimum - padding)),
            Math.Min(highest, Math.Ceiling(maximum + padding)));
    }
}

/// <summary>
/// Keeps an axis from jumping with every sample: a range that no longer fits is shown at once, a
/// narrower one only after it has been asked for on the given number of consecutive updates.
/// </summary>
public sealed class ChartAxisRangeStabilizer(int shrinkAfterUpdates)
{
    private ChartAxisRange? _displayed;
    private int _narrowerUpdates;

    public void Reset()
    {
        _displayed = null;
        _narrowerUpdates = 0;
    }

    public ChartAxisRange Update(ChartAxisRange range)
    {
        if (_displayed is not { } displayed || range.Minimum < displayed.Minimum || range.Maximum > displayed.Maximum)
        {
            // Growing takes the union, so data already shown stays inside the axis.
            _displayed = _displayed is { } current
                ? new ChartAxisRange(Math.Min(current.Minimum, range.Minimum), Math.Max(current.Maximum, range.Maximum))
                : range;
            _narrowerUpdates = 0;
        }
        else if (range != displayed && ++_narrowerUpdates >= shrinkAfterUpdates)
        {
            _displayed = range;
            _narrowerUpdates = 0;
        }
        else if (range == displayed)
        {
            _narrowerUpdates = 0;
        }

        return _displayed!.Value;
    }
}
