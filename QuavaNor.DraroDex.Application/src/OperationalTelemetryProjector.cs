/*
 * Maps one DeviceObservation into a TelemetryDocument, stamped with the caller's own sequence and
 * generation time alongside the observation's sequence, session and receive time. Project pulls
 * the GPS, weather and configuration snapshots and hands each to a helper that builds one
 * telemetry section. A missing snapshot or value never throws: it yields "unavailable" quality and
 * null fields. Non-finite numbers become null, device enums become strings, and DataQuality values
 * become lower-case quality words.
 */
namespace QuavaNor.DraroDex.Application;

using System.Globalization;
using QuavaNor.DraroDex.Domain;

public sealed record TelemetryWeather(
    string Quality,
    bool? Valid,
    string? Freshness,
    ulong? AgeMs,
    double? TemperatureCelsius,
    double? PressureHpa,
    double? HumidityPercent,
    double? DewPointCelsius,
    double? DewMarginCelsius,
    bool? OffsetsActive);

public sealed record TelemetryTimeSync(
    string Quality,
    DateTimeOffset? LastVerifiedAtUtc);

public static partial class OperationalTelemetryProjector
{
    public const string Schema = "quavanor-net-telemetry";
    public const int SchemaVersion = 1;

    public static TelemetryDocument Project(
        DeviceObservation observation,
        long sequence,
        DateTimeOffset generatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(observation);

        // Zero is accepted; only negative values are rejected.
        if (sequence < 0)
            throw new ArgumentOutOfRangeException(nameof(sequence));

        // Either the snapshot or its Value can be null, and both reach the helpers as null.
        var gpsSnapshot = observation.Snapshot.Gps;
        var gps = gpsSnapshot?.Value;
        var weatherSnapshot = observation.Snapshot.Weather;
        var weather = weatherSnapshot?.Value;
        var configurationSnapshot = observation.Snapshot.Configuration;

        return new TelemetryDocument(
            Schema,
            SchemaVersion,
            sequence,
            generatedAtUtc,
            observation.Sequence,
            observation.SessionId,
            observation.ReceivedAt,
            observation.DeviceUptimeMs,
            ProjectTiming(gpsSnapshot, gps),
            ProjectGps(gpsSnapshot, gps),
            ProjectWeather(observation.Snapshot, weatherSnapshot, weather),
            ProjectTimeSync(configurationSnapshot));
    }

    private static TelemetryTiming ProjectTiming(
        SnapshotValue<GpsState>? snapshot,
        GpsState? gps)
    {
        var sampleUtc = ParseUtc(gps?.Utc.SampleUtc);
        var quality = Quality(snapshot);

        // utc_valid-style flag is tri-state: null with no GPS, false when SampleUtc is missing or
        // unparseable, true when it parses.
        return new TelemetryTiming(
            quality,
            gps?.TimeValid,
            new TelemetryPps(
                gps?.PpsAvailable,
                EnumValue(gps?.PpsState),
                gps?.Timing.PeriodUs,
                gps?.PpsAgeUsAtSnapshot),
            new TelemetryUtc(
                gps is null ? null : sampleUtc.HasValue,
                sampleUtc,
                gps?.Utc.AgeMs,
                gps?.Utc.ReceiverDataValid));
    }

    /// <summary>
    /// Coordinates, elevation and Hdop go through Finite, so NaN or infinity becomes null instead
    /// of reaching the JSON.
    /// </summary>
    private static TelemetryGps ProjectGps(
        SnapshotValue<GpsState>? snapshot,
        GpsState? gps) =>
        new(
            Quality(snapshot),
            gps?.QualityValid,
            gps?.QualityScore,
            new TelemetryGpsFix(
                FixValid(gps),
                gps?.Fix.GgaQuality,
                gps?.Fix.FixType,
                gps?.Fix.GgaAgeMs,
                gps?.Fix.GsaAgeMs),
            new TelemetryGpsPosition(
                gps?.Navigation.Valid,
                Finite(gps?.LatitudeDegrees),
                Finite(gps?.LongitudeDegrees),
                Finite(gps?.ElevationMeters),
                gps?.Navigation.AgeMs),
            new TelemetryGpsSatellites(
                gps?.Fix.SatellitesUsed,
                gps?.Fix.SatellitesInView,
                gps?.Fix.GsvAgeMs),
            Finite(gps?.Fix.Hdop));

    private static TelemetryTimeSync ProjectTimeSync(
        SnapshotValue<ConfigurationState>? configuration)
    {
        // A missing snapshot, value or AutoSync block gives a null verification time.
        var autoSync = configuration?.Value?.AutoSync;

        return new TelemetryTimeSync(
            Quality(configuration),
            UnixTimestamp(autoSync?.SessionTimeVerifiedAtUnixSeconds));
    }

    /// <summary>
    /// Returns null unless navigation validity, GGA quality and fix type are all known. For
    /// example, valid, GGA 1 and fix type 3 gives true, while fix type 1 gives false.
    /// </summary>
    private static bool? FixValid(GpsState? gps) =>
        gps?.Navigation.Valid is { } valid
        && gps.Fix.GgaQuality is { } ggaQuality
        && gps.Fix.FixType is { } fixType
            ? valid && ggaQuality > 0 && fixType >= 2
            : null;

    /// <summary>
    /// Checks run in order: missing data, then a non-Fresh snapshot quality, then unknown sample
    /// validity, then failed measurements. Only a fully fresh, valid sample falls back to the
    /// device's Freshness, or to State when Freshness is absent. For example, a Fresh snapshot with
    /// State "STALE" gives "stale", and any unrecognized text gives "unknown".
    /// </summary>
    private static string WeatherQuality(
        SnapshotValue<WeatherState>? snapshot,
        WeatherState? weather,
        bool measurementsValid)
    {
        if (snapshot is null || weather is null)
            return "unavailable";

        if (snapshot.Quality != DataQuality.Fresh)
            return Quality(snapshot.Quality);

        if (weather.SampleValid is null)
            return "unknown";

        if (!measurementsValid)
            return "invalid";

        var freshness = EnumValue(weather.Freshness)
            ?? EnumValue(weather.State);

        return freshness switch
        {
            "FRESH" => "fresh",
            "STALE" => "stale",
            "UNAVAILABLE" => "unavailable",
            "INVALID" => "invalid",
            _ => "unknown"
        };
    }

    /// <summary>
    /// A snapshot whose Value is null counts as unavailable, even if its Quality says Fresh.
    /// </summary>
    private static string Quality<T>(SnapshotValue<T>? snapshot) where T : class =>
        snapshot?.Value is null
            ? "unavailable"
            : Quality(snapshot.Quality);

    /// <summary>
    /// DataQuality values not listed here map to "unknown".
    /// </summary>
    private static string Quality(DataQuality quality) =>
        quality switch
        {
            DataQuality.Fresh => "fresh",
            DataQuality.Stale => "stale",
            DataQuality.Unavailable => "unavailable",
            DataQuality.Invalid => "invalid",
            _ => "unknown"
        };

    /// <summary>
    /// Prefers the recognized name and falls back to the raw device text.
    /// </summary>
    private static string? EnumValue(DomainEnum? value) =>
        value?.KnownValue ?? value?.RawValue;

    private static double? Finite(double? value) =>
        value is { } finite && double.IsFinite(finite)
            ? finite
            : null;

    /// <summary>
    /// Keeps only finite values from 0 to 100 inclusive; for example, 100 passes and 101.5 becomes
    /// null.
    /// </summary>
    private static double? FiniteHumidity(double? value) =>
        Finite(value) is { } humidity && humidity is >= 0 and <= 100
            ? humidity
            : null;

    /// <summary>
    /// A string without an offset is taken as UTC, and one with an offset is shifted to zero
    /// offset; for example, 12:00+02:00 becomes 10:00.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? value) =>
        DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
                ? parsed
                : null;

    /// <summary>
    /// Values above long.MaxValue are rejected before the cast so they cannot wrap negative. Values
    /// beyond what FromUnixTimeSeconds accepts throw, and that exception is caught and returned as
    /// null.
    /// </summary>
    private static DateTimeOffset? UnixTimestamp(ulong? seconds)
    {
        if (seconds is null or > long.MaxValue)
            return null;

        try
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)seconds.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
