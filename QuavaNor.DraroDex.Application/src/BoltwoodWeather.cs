using System.Globalization;

namespace QuavaNor.DraroDex.Application;

/// <summary>Serializer for the Boltwood-style weather text line: local timestamp, pressure and temperature with one decimal.</summary>
public static class BoltwoodWeather
{
    /// <summary>Render fresh, valid values; otherwise return <see langword="null"/> to leave the file unchanged.</summary>
    public static string? Serialize(
        TelemetryDocument document,
        TimeZoneInfo? localTimeZone = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var weather = document.Weather;
        // Unlike the CSV row, humidity and dew point are not required here.
        if (weather.Quality != "fresh" ||
            weather.Valid is not true ||
            weather.TemperatureCelsius is not { } temperature ||
            weather.PressureHpa is not { } pressure)
        {
            return null;
        }

        // This legacy text projection carries local wall-clock timestamps, while
        // the CSV projection keeps UTC. DateTimeOffset's instant is unchanged,
        // while its offset identifies this station's local calendar/clock.
        var timeZone = localTimeZone ?? TimeZoneInfo.Local;
        var observedAtLocal = TimeZoneInfo.ConvertTime(
            document.GeneratedAtUtc,
            timeZone);
        // Invariant culture keeps '.' as the decimal mark. Pressure comes before temperature, as
        // in "...; 1013.3; -2.0".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{observedAtLocal:yyyy-MM-dd HH:mm:ss}; {pressure:0.0}; {temperature:0.0}");
    }
}
