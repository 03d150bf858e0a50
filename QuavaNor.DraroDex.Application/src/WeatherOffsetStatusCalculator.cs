using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Derives weather-offset status from the current configuration snapshot.
/// </summary>
public static class WeatherOffsetStatusCalculator
{
    private const double ActiveThreshold = 0.05;

    public static WeatherOffsetStatus FromSnapshot(DeviceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var configuration = snapshot.Configuration;
        var weather = configuration?.Value?.Weather;
        // The status is Unknown unless quality is Fresh and all three offsets are present. One
        // missing offset makes the whole status Unknown.
        if (configuration is null ||
            configuration.Quality != DataQuality.Fresh ||
            weather?.TemperatureOffsetCelsius is not { } temperature ||
            weather.PressureOffsetHpa is not { } pressure ||
            weather.HumidityOffsetPercent is not { } humidity)
        {
            return WeatherOffsetStatus.Unknown;
        }

        // One threshold applies to °C, hPa and % alike. A pressure offset of -0.05 makes it
        // Active, while 0.049 everywhere stays Inactive.
        return Math.Abs(temperature) >= ActiveThreshold ||
               Math.Abs(pressure) >= ActiveThreshold ||
               Math.Abs(humidity) >= ActiveThreshold
            ? WeatherOffsetStatus.Active
            : WeatherOffsetStatus.Inactive;
    }
}
