/*
 * Immutable records holding one telemetry snapshot, with timing (PPS and UTC state) nested beside
 * GPS, weather and time-sync parts; nullable members hold values that may be absent.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record TelemetryDocument(
    string Schema,
    int SchemaVersion,
    long Sequence,
    DateTimeOffset GeneratedAtUtc,
    long ObservationSequence,
    long SessionId,
    DateTimeOffset ObservationReceivedAtUtc,
    ulong? DeviceUptimeMs,
    TelemetryTiming Timing,
    TelemetryGps Gps,
    TelemetryWeather Weather,
    TelemetryTimeSync TimeSync);

public sealed record TelemetryTiming(
    string Quality,
    bool? GpsTimeValid,
    TelemetryPps Pps,
    TelemetryUtc Utc);

/// <summary>
/// Unit suffixes give the scale: PeriodUs and EdgeAgeUs are in microseconds.
/// </summary>
public sealed record TelemetryPps(bool? Available, string? State, ulong? PeriodUs, ulong? EdgeAgeUs);

public sealed record TelemetryUtc(bool? Valid, DateTimeOffset? Value, ulong? AgeMs, bool? ReceiverDataValid);
