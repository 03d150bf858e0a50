/*
 * Immutable snapshot of mount status with optional validity, code, state and two millisecond ages;
 * Unknown sets each nullable field to null.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountStatusState(
    bool? Valid,
    int? Code,
    DomainEnum State,
    ulong? AgeMs,
    ulong? FreshnessMs)
{
    public static MountStatusState Unknown { get; } = new(
        null,
        null,
        DomainEnum.Parse(null),
        null,
        null);
}
