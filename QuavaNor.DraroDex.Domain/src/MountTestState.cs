/*
 * Immutable record of a mount test's state, operation id, firmware, timing and failure code.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountTestState(
    DomainEnum State, 
    uint? OperationId, 
    string? MountFirmware, 
    ulong? RttMs, 
    ulong? CompletedAgeMs, 
    string? FailureCode
    )
{
    /// <summary>
    /// Shared starting value that parses State as "IDLE" from the four test names and leaves all
    /// other fields null.
    /// </summary>
    public static MountTestState Idle { get; } = new MountTestState(
        State: DomainEnum.Parse(
            "IDLE",
            [
                "IDLE",
                "ACTIVE",
                "SUCCEEDED",
                "FAILED"
            ]
        ),
        OperationId: null,
        MountFirmware: null,
        RttMs: null,
        CompletedAgeMs: null,
        FailureCode: null
    );
}
