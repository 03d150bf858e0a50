/*
 * Builds the device observations, snapshots and telemetry documents that the job tests feed into
 * Application code, all at the fixed time T0 unless a test moves it. Defaults are fresh and valid,
 * so each test changes only the value it is about. Other test files assert against these defaults,
 * such as the serial number, the latitude and the 0.5 °C temperature offset.
 */
using System.Collections.Immutable;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Tests.ApplicationJobs;

/// <summary>Device observations as the observation pipeline hands them to Application.</summary>
internal static class TelemetryFixtures
{
    /// <summary>
    /// Fixed UTC base time; tests add offsets to it and expect timestamps relative to it.
    /// </summary>
    public static readonly DateTimeOffset T0 = new(2026, 3, 1, 21, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Defaults give a fresh, valid sample of 20 °C, 1013.25 hPa and 50 % humidity, aged 400 ms.
    /// The freshness argument sets the sample's own freshness, which is separate from the snapshot
    /// quality chosen in Observation.
    /// </summary>
    public static WeatherState Weather(double? temperature = 20, double? pressure = 1013.25, double? humidity = 50,
        bool? sampleValid = true, string freshness = "FRESH", ulong? ageMs = 400) =>
        new(DomainEnum.Parse("FRESH", "FRESH"), sampleValid, DomainEnum.Parse(freshness, "FRESH", "STALE"), ageMs,
            temperature, pressure, humidity, default);

    /// <summary>
    /// A valid fix with 14 satellites in view at latitude 48.125, and a receiver UTC time one
    /// second before T0.
    /// </summary>
    public static GpsState Gps() =>
        new(DomainEnum.Parse("FIX", "FIX"), DomainEnum.Parse("LOCKED", "LOCKED"), true, true, 120, 48.125, 11.5, 520.0, default)
        {
            Fix = new GpsFixState(1, 3, 9, 14, 0.9, null, null, 200, 300, 900),
            Navigation = GpsNavigationState.Unknown with { AgeMs = 250, Valid = true },
            Utc = GpsUtcState.Unknown with { SampleUtc = "2026-03-01T20:59:59Z", AgeMs = 80, ReceiverDataValid = true },
        };

    /// <summary>
    /// Only the temperature offset varies and the other offsets are zero, so this one value alone
    /// decides whether offsets count as active.
    /// </summary>
    public static ConfigurationState Configuration(double temperatureOffset = 0.5) =>
        new(DomainEnum.Parse("READY", "READY"), 1, false, 5, "192.168.1.50", "255.255.255.0", null, null, 3491,
            "192.168.1.60", 3490, DomainEnum.Parse("Q2024", "Q2024"), null, null, default)
        {
            Weather = WeatherConfigurationState.Unknown with
            {
                TemperatureOffsetCelsius = temperatureOffset, PressureOffsetHpa = 0, HumidityOffsetPercent = 0,
            },
        };

    public static DeviceObservation Observation(WeatherState? weather, DateTimeOffset? at = null, long session = 1,
        long sequence = 1, DataQuality weatherQuality = DataQuality.Fresh, ulong? uptimeMs = null,
        ObservationSource source = ObservationSource.Telemetry, bool beginsNewSession = false)
    {
        // Every snapshot value shares this one timestamp, so observation time and data time agree.
        var when = at ?? T0;
        var snapshot = new DeviceSnapshot(
            DeviceInfo: new SnapshotValue<DeviceInfo>(
                new DeviceInfo("QUAVANOR_DRARODEX", "DRARODEX", "2.1.0", "B", "AB123456", "2.0", null, true,
                    ["MOUNT_REPORT_FAST_V1"], default), DataQuality.Fresh, when),
            Configuration: new SnapshotValue<ConfigurationState>(Configuration(), DataQuality.Fresh, when),
            Weather: weather is null ? null : new SnapshotValue<WeatherState>(weather, weatherQuality, when),
            Gps: new SnapshotValue<GpsState>(Gps(), DataQuality.Fresh, when));
        // The components always name Weather and GPS, whichever values are actually present.
        return new DeviceObservation(sequence, session, source, ObservationComponents.Weather | ObservationComponents.Gps,
            when, uptimeMs, null, DataQuality.Fresh, snapshot) { BeginsNewSession = beginsNewSession };
    }

    /// <summary>
    /// Always projects with weather, falling back to the default sample. The document takes the
    /// given sequence, while the observation keeps sequence 1, and generation time equals
    /// observation time.
    /// </summary>
    public static TelemetryDocument Document(long sequence = 1, DateTimeOffset? at = null, WeatherState? weather = null,
        DataQuality weatherQuality = DataQuality.Fresh) =>
        OperationalTelemetryProjector.Project(
            Observation(weather ?? Weather(), at, weatherQuality: weatherQuality), sequence, at ?? T0);
}

/// <summary>A feed that publishes documents handed to it, as the running feed does.</summary>
internal sealed class PublishingFeed : IOperationalTelemetryFeed
{
    public OperationalTelemetryFeedSnapshot? Latest { get; private set; }

    public event EventHandler<OperationalTelemetryPublishedEventArgs>? Published;

    /// <summary>
    /// Serializes once and gives the same text to subscribers and to the caller, so tests can
    /// compare output against it exactly.
    /// </summary>
    public OperationalTelemetryFeedSnapshot Publish(TelemetryDocument document)
    {
        var snapshot = new OperationalTelemetryFeedSnapshot(document, OperationalTelemetryJson.Serialize(document));
        // Latest is set before the event is raised, so a handler that reads Latest sees the
        // snapshot it is being told about.
        Latest = snapshot;
        Published?.Invoke(this, new OperationalTelemetryPublishedEventArgs(snapshot));
        return snapshot;
    }
}
