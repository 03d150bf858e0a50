/*
 * Immutable outcome of a dark-mode operation, with an optional confirmed value and error.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record DarkModeResult(
    OperationState State,
    uint? OperationId,
    bool? ConfirmedEnabled = null,
    string? Error = null);
