/*
 * Turns a telemetry document's weather reading into one comma-separated row whose columns match
 * Header: UTC date, UTC time, four measurements with one decimal, then the offsets flag. A row is
 * built only for a fresh, valid reading that has all four measurements; otherwise null means there
 * is no row.
 */
using System.Globalization;

namespace QuavaNor.DraroDex.Application;

/// <summary>CSV projection for the shared operational snapshot.</summary>
public static class OperationalTelemetryCsv
{
    /// <summary>CSV header matching the weather row columns.</summary>
    public const string Header =
        "date_utc,time_utc,temperature_celsius,pressure_hpa,relative_humidity_percent,dew_point_celsius,offsets_applied";

    /// <summary>Serialise a measurement; freshness/quality gates remain with the consumer.</summary>
    public static string? SerializeRow(TelemetryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var weather = document.Weather;
        // Reject stale or incomplete weather, as BoltwoodWeather.Serialize does.
        if (weather.Quality != "fresh" ||
            weather.Valid is not true ||
            weather.TemperatureCelsius is not { } temperature ||
            weather.PressureHpa is not { } pressure ||
            weather.HumidityPercent is not { } humidity ||
            weather.DewPointCelsius is not { } dewPoint)
        {
            return null;
        }
        // Date and time cells come from GeneratedAtUtc converted to UTC. For example, 23:05:09 at
        // offset +02:00 becomes 21:05:09.
        object[] values =
        [
            document.GeneratedAtUtc.UtcDateTime.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture),
            document.GeneratedAtUtc.UtcDateTime.ToString("HH:mm:ss",
                CultureInfo.InvariantCulture),
            Measurement(temperature), Measurement(pressure),
            Measurement(humidity), Measurement(dewPoint), weather.OffsetsActive,
        ];
        return string.Join(',', values.Select(Format));
    }

    /// <summary>
    /// The invariant culture keeps the decimal separator a dot, so it cannot clash with the comma
    /// delimiter; 21.46 becomes 21.5 and 3 becomes 3.0.
    /// </summary>
    private static string Measurement(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The cells built above are already strings, which are not IFormattable, so they reach Escape.
    /// A bool is matched on its own so it prints lowercase instead of True/False.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        bool booleanValue => booleanValue ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? "",
        _ => Escape(value.ToString() ?? ""),
    };

    /// <summary>
    /// A cell is quoted only when it holds a comma, quote or line break, and inner quotes are
    /// doubled: a,b becomes "a,b" and say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Escape(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
