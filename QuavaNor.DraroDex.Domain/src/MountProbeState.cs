/*
 * Immutable record of a mount probe's status, where optional details stay null until known and the
 * counters can be set only through init.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountProbeState(
    DomainEnum State, 
    string? MountFirmware, 
    ulong? LastRttMs, 
    ulong? LastSuccessAgeMs, 
    string? LastFailure)
{
    public string? MountModel { get; init; }
    public ulong TotalProtocolQueriesSinceReset { get; init; }
    public ulong FirmwareReceiveCorruptionRecoveriesSinceReset { get; init; }

    /// <summary>
    /// Shared default that parses State from a null value against the four probe names and leaves
    /// every other field null or zero.
    /// </summary>
    public static MountProbeState Unknown { get; } = new MountProbeState(
        State: DomainEnum.Parse(
            null,
            new[] {
        "IDLE",
        "IN_PROGRESS",
        "SUCCEEDED",
        "FAILED"
    }),
        MountFirmware: null,
        LastRttMs: null,
        LastSuccessAgeMs: null,
        LastFailure: null
    );
}
