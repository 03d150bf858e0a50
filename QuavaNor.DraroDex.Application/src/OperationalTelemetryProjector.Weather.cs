namespace QuavaNor.DraroDex.Application;

using QuavaNor.DraroDex.Domain;

public static partial class OperationalTelemetryProjector
{
    /// <summary>
    /// Measurements count as valid when the device marks the sample valid and temperature and
    /// pressure are finite; humidity may be absent but not out of range. Dew point and its margin
    /// need temperature and humidity; offsets come from the configuration snapshot.
    /// </summary>
    private static TelemetryWeather ProjectWeather(
        DeviceSnapshot deviceSnapshot,
        SnapshotValue<WeatherState>? snapshot,
        WeatherState? weather)
    {
        var temperature = Finite(weather?.TemperatureCelsius);
        var pressure = Finite(weather?.PressureHpa);
        var humidity = FiniteHumidity(weather?.HumidityPercent);
        var measurementsValid = weather?.SampleValid == true
            && temperature is not null
            && pressure is not null
            && (weather.HumidityPercent is null || humidity is not null);
        var dewPoint = temperature is { } t && humidity is { } h
            ? DewPointCalculator.Calculate(t, h)
            : null;

        return new TelemetryWeather(
            WeatherQuality(snapshot, weather, measurementsValid),
            weather?.SampleValid is null ? null : measurementsValid,
            EnumValue(weather?.Freshness),
            weather?.AgeMs,
            temperature,
            pressure,
            humidity,
            dewPoint,
            temperature - dewPoint,
            WeatherOffsetStatusCalculator.FromSnapshot(deviceSnapshot) switch
            {
                WeatherOffsetStatus.Active => true,
                WeatherOffsetStatus.Inactive => false,
                _ => null
            });
    }
}
