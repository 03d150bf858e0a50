/*
 * Immutable snapshot of a mount pulse: phase, result and reject-reason enums with an optional
 * active flag, operation id and millisecond timers.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountPulseState(
    DomainEnum State,
    DomainEnum Result,
    DomainEnum RejectReason,
    bool? Active,
    uint? OperationId,
    ulong? DurationMs,
    ulong? BootInhibitRemainingMs,
    ulong? CooldownRemainingMs)
{
    /// <summary>
    /// Each enum is parsed from null, and the reject reason is given no names.
    /// </summary>
    public static MountPulseState Unknown { get; } = new(
        DomainEnum.Parse(null, "BOOT_INHIBIT", "READY", "ACTIVE", "COOLDOWN"),
        DomainEnum.Parse(null, "SUCCEEDED", "FAILED", "RESULT_UNKNOWN", "NONE"),
        DomainEnum.Parse(null),
        null,
        null,
        null,
        null,
        null);
}
