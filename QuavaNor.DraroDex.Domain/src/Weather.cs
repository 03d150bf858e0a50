namespace QuavaNor.DraroDex.Domain;

using System.Text.Json;

/// <summary>
/// Current bounded environmental state of a DraroDex controller sensor.
/// </summary>
/// <param name="State">Bounded operational or fault state.</param>
/// <param name="SampleValid">Whether the current sample is valid when known.</param>
/// <param name="Freshness">Bounded sample freshness state.</param>
/// <param name="AgeMs">Sample age in milliseconds when known.</param>
/// <param name="TemperatureCelsius">Temperature in Celsius when available.</param>
/// <param name="PressureHpa">Pressure in hPa when available.</param>
/// <param name="HumidityPercent">Relative humidity percentage when available.</param>
/// <param name="Diagnostics">Controller-owned bounded diagnostic payload; not request authority.</param>
public sealed record WeatherState(
    DomainEnum State,
    bool? SampleValid,
    DomainEnum Freshness,
    ulong? AgeMs,
    double? TemperatureCelsius,
    double? PressureHpa,
    double? HumidityPercent,
    JsonElement Diagnostics)
{
    /// <summary>
    /// Gets the current sensor identifier when known.
    /// </summary>
    public string? Sensor { get; init; }

    /// <summary>
    /// Gets the controller-local device address when known.
    /// </summary>
    public string? Address { get; init; }

    /// <summary>
    /// Gets the bounded initialization state when reported.
    /// </summary>
    public DomainEnum InitializationState { get; init; } = DomainEnum.Parse(null);

    /// <summary>
    /// Gets the bounded measurement state when reported.
    /// </summary>
    public DomainEnum MeasurementState { get; init; } = DomainEnum.Parse(null);

    /// <summary>
    /// Gets a bounded current error when present.
    /// </summary>
    public string? CurrentError { get; init; }

    /// <summary>
    /// Gets a bounded last failure when present.
    /// </summary>
    public string? LastFailure { get; init; }

    /// <summary>
    /// Gets optional bridge-owned recovery and counter progress.
    /// </summary>
    public WeatherCounters Counters { get; init; } = WeatherCounters.Empty;
}

/// <summary>
/// Bridge-owned bounded recovery and counter progress for one DraroDex weather sensor.
/// </summary>
public sealed record WeatherCounters(
    ulong? Attempts,
    ulong? Successes,
    ulong? Failures,
    bool? RecoveryPending,
    ulong? RecoveryAttempts,
    ulong? RecoverySuccesses,
    ulong? RecoveryFailures,
    bool? RediscoveryPending,
    ulong? RediscoveryAttempts,
    ulong? RediscoverySuccesses,
    ulong? RediscoveryFailures)
{
    /// <summary>
    /// Gets an empty counter state.
    /// </summary>
    public static WeatherCounters Empty { get; } = new(
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null);
}
