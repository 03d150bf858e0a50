/*
 * Immutable outcome of a GPS policy operation, with an optional confirmed policy and error.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record GpsPolicyResult(
    OperationState State,
    uint? OperationId,
    GpsPolicyState? ConfirmedPolicy = null,
    string? Error = null);
