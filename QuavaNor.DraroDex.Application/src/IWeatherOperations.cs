using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Exposes the typed weather observation and weather-configuration commands without
/// leaking wire identifiers or transport details into the UI layer.
/// </summary>
public interface IWeatherOperations
{
    /// <summary>
    /// Reads the current observation; configuration changes go through the Set methods below.
    /// </summary>
    Task<WeatherState> RefreshWeatherAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The mode arrives as a string; this contract imposes no allowed set of modes.
    /// </summary>
    Task<RefractionResult> SetRefractionAsync(string mode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies signed local temperature, station-pressure, and humidity measurement
    /// corrections. The result reports the actual offsets selected by the protocol.
    /// </summary>
    Task<WeatherOffsetsResult> SetWeatherOffsetsAsync(
        double temperatureCelsius,
        double pressureHpa,
        double humidityPercent,
        CancellationToken cancellationToken = default);
}
