/*
 * Immutable result holding an operation state and id, plus an optional sample or error text.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountJulianDateMeasurementResult(
    OperationState State,
    uint? OperationId,
    MountJulianDateMeasurementSample? Sample = null,
    string? Error = null);
