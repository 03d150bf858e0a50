/*
 * Immutable records describe a power schedule: its configuration, clock condition, runtime
 * progress, latest history entry and configuration-write status, each with one static default
 * instance shared by all callers. Every enum-like field is a DomainEnum built from a value and the
 * list of names allowed for that field.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record PowerScheduleConfiguration(
    bool Enabled,
    int? OnUtcMinute,
    int? OffUtcMinute,
    DomainEnum Policy)
{
    /// <summary>
    /// Default configuration with both minutes null and a policy built from PARKED_ONLY, the only
    /// name listed for it.
    /// </summary>
    public static PowerScheduleConfiguration Disabled { get; } = new(
        false,
        null,
        null,
        DomainEnum.Parse("PARKED_ONLY", new[] { "PARKED_ONLY" }));
}

public sealed record PowerScheduleClockState(
    DomainEnum State,
    ulong? HoldoverAgeSeconds,
    ulong? HoldoverLimitSeconds)
{
    /// <summary>
    /// Shared default: state built from null against the five clock names, with both holdover
    /// fields null.
    /// </summary>
    public static PowerScheduleClockState Unknown { get; } = new(
        DomainEnum.Parse(null, new[]
        {
            "LOCKED", "GPS_LOCKED", "HOLDOVER", "INVALID", "TIME_UNAVAILABLE"
        }),
        null,
        null);
}

public sealed record PowerScheduleRuntimeState(
    DomainEnum State,
    DomainEnum NextAction,
    uint? NextUtcDay,
    int? NextUtcMinute)
{
    /// <summary>
    /// Set through an initializer, not the constructor, so Unknown leaves it null; record equality
    /// still compares it.
    /// </summary>
    public bool? ExecutionEnabled { get; init; }

    public static PowerScheduleRuntimeState Unknown { get; } = new(
        DomainEnum.Parse(null, new[]
        {
            "DISABLED", "STORAGE_UNAVAILABLE", "WAITING_TIME", "ARMED", "CLAIMING",
            "VALIDATING_POWER", "VALIDATING_PARKED", "PULSE_REQUESTED", "SUCCEEDED",
            "ALREADY_SATISFIED", "SKIPPED", "FAILED", "RESULT_UNKNOWN"
        }),
        DomainEnum.Parse(null, new[]
        {
            "NONE", "ON", "OFF", "TURN_ON", "TURN_OFF"
        }),
        null,
        null);
}

public sealed record PowerScheduleHistoryState(
    DomainEnum Kind,
    uint? UtcDay,
    int? UtcMinute,
    DomainEnum Result,
    DomainEnum Reason,
    uint? PowerOperationId,
    uint? ConfigurationRevision)
{
    /// <summary>
    /// Kind uses the same names as the runtime next action, while Reason gets an empty name list.
    /// </summary>
    public static PowerScheduleHistoryState Unknown { get; } = new(
        DomainEnum.Parse(null, new[]
        {
            "NONE", "ON", "OFF", "TURN_ON", "TURN_OFF"
        }),
        null,
        null,
        DomainEnum.Parse(null, new[]
        {
            "NONE", "SUCCEEDED", "ALREADY_SATISFIED", "SKIPPED", "FAILED", "RESULT_UNKNOWN"
        }),
        DomainEnum.Parse(null, Array.Empty<string>()),
        null,
        null);
}

public sealed record PowerScheduleWriteState(
    uint? OperationId,
    DomainEnum Status,
    uint? BaseRevision,
    uint? AppliedRevision,
    string? Error)
{
    /// <summary>
    /// Every field is null except Status, which is built from null against the six write statuses.
    /// </summary>
    public static PowerScheduleWriteState Unknown { get; } = new(
        null,
        DomainEnum.Parse(null, new[]
        {
            "NONE", "ACCEPTED", "SAVING", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN"
        }),
        null,
        null,
        null);
}
