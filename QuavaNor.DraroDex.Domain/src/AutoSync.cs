/*
 * Defines immutable domain records for a device's auto-sync cycle counters, GPS acceptance policy,
 * weather configuration and configuration-write status. A null field means the value is not known.
 * The counter, GPS and weather records each expose an Unknown instance with every nullable field
 * null. The GPS policy also carries factory defaults and a check for whether a candidate policy
 * loosens any acceptance threshold compared with a baseline.
 */
namespace QuavaNor.DraroDex.Domain;


/// <summary>
/// Counts are unsigned 64-bit, so a counter cannot go negative; a null count means it has not been
/// reported.
/// </summary>
public sealed record AutoSyncCycleCounters(
    ulong? Started,
    ulong? Verified,
    ulong? Corrected,
    ulong? Deferred,
    ulong? Failed,
    ulong? ResultUnknown)
{
    public static AutoSyncCycleCounters Unknown { get; } = new(
        Started: null,
        Verified: null,
        Corrected: null,
        Deferred: null,
        Failed: null,
        ResultUnknown: null);
}

public sealed partial record GpsPolicyState(
    int? MinimumSatellites,
    double? MaximumHdop,
    int? MaximumPositionAgeSeconds,
    double? MaximumUtcAgeSeconds,
    int? RequiredStableFixSeconds,
    bool? RequireValidElevation)
{
    public static GpsPolicyState Unknown { get; } = new(
        MinimumSatellites: null,
        MaximumHdop: null,
        MaximumPositionAgeSeconds: null,
        MaximumUtcAgeSeconds: null,
        RequiredStableFixSeconds: null,
        RequireValidElevation: null);

    /// <summary>Factory default values (minSat=4, utcMax=1.1, sync.stable=15).</summary>
    public static GpsPolicyState FactoryDefault { get; } = new(
        MinimumSatellites: 4,
        MaximumHdop: 2.5,
        MaximumPositionAgeSeconds: 3,
        MaximumUtcAgeSeconds: 1.1,
        RequiredStableFixSeconds: 15,
        RequireValidElevation: true);

    /// <summary>
    /// True when this (candidate) policy is less restrictive than the baseline on at
    /// least one dimension of GPS acceptance. False when either policy is incomplete.
    /// </summary>
    public bool IsLessRestrictiveThan(GpsPolicyState baseline)
    {
        // If either policy is incomplete the method returns false, so unknown values are never
        // treated as loosening the policy.
        if (IsComplete == false || baseline.IsComplete == false)
        {
            return false;
        }

        // A higher satellite minimum or stable-fix time is stricter, and a lower HDOP, position
        // age or UTC age is stricter. Elevation passes when the candidate requires it or the
        // baseline does not. For example, a candidate minimum of 3 satellites against the default
        // of 4 makes this false.
        var atLeastAsRestrictive =
            MinimumSatellites!.Value >= baseline.MinimumSatellites!.Value
            && MaximumHdop!.Value <= baseline.MaximumHdop!.Value
            && MaximumPositionAgeSeconds!.Value <= baseline.MaximumPositionAgeSeconds!.Value
            && MaximumUtcAgeSeconds!.Value <= baseline.MaximumUtcAgeSeconds!.Value
            && RequiredStableFixSeconds!.Value >= baseline.RequiredStableFixSeconds!.Value
            && (RequireValidElevation == true || baseline.RequireValidElevation == false);

        return atLeastAsRestrictive == false;
    }
}

/// <summary>
/// The device weather configuration.
/// </summary>
public sealed record WeatherConfigurationState(
    double? TemperatureOffsetCelsius,
    double? PressureOffsetHpa,
    double? HumidityOffsetPercent,
    DomainEnum RefractionMode)
{
    /// <summary>
    /// The refraction mode is not nullable, so it is produced by parsing a null value against the
    /// three accepted mode names.
    /// </summary>
    public static WeatherConfigurationState Unknown { get; } = new(
        TemperatureOffsetCelsius: null,
        PressureOffsetHpa: null,
        HumidityOffsetPercent: null,
        RefractionMode: DomainEnum.Parse(null, new[] { "DISABLED", "WHEN_NOT_TRACKING", "CONTINUOUS_15S_FILTER" }));
}

/// <summary>
/// The state of a persisted-configuration write.
/// </summary>
public sealed record ConfigurationWriteState(
    uint OperationId,
    DomainEnum Status,
    uint? BaseRevision,
    uint? AppliedRevision,
    bool? RestartRequired,
    bool? NetworkRebindRequired,
    string? Error);
