namespace QuavaNor.DraroDex.Domain;

// Records the operation state, operation id, applied revision, and confirmed state for a write.
public sealed record PowerScheduleWriteResult(
    OperationState State,
    uint OperationId,
    uint? AppliedRevision,
    PowerScheduleState? ConfirmedState = null,
    string? Error = null)
{
}
