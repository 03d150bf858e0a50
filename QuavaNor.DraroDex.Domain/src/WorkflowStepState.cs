/*
 * Immutable workflow step state with optional RttMs and failure code; Idle is one shared instance
 * with both unset.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record WorkflowStepState(
    DomainEnum State,
    ulong? RttMs,
    string? FailureCode)
{
    public static WorkflowStepState Idle { get; } = new(
        DomainEnum.Parse("IDLE", new[] { "IDLE", "ACTIVE", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN" }),
        null, null);
}
