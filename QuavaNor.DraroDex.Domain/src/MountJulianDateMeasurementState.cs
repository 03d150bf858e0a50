/*
 * Immutable records for a timing sample and for the current state of a measurement. The sample
 * holds mount and local timestamps, offsets and durations, each nullable. Idle gives a starting
 * state with no operation id, sample, age or failure code.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountJulianDateMeasurementSample(
    long? MountJulianMicroseconds,
    long? LocalSendJulianMicroseconds,
    long? LocalSendOkJulianMicroseconds,
    long? LocalMidpointJulianMicroseconds,
    long? LocalReceiveJulianMicroseconds,
    long? OffsetAtSendMicroseconds,
    long? OffsetAtMidpointMicroseconds,
    long? OffsetAtReceiveMicroseconds,
    ulong? RoundTripMicroseconds,
    ulong? SendToSendOkMicroseconds,
    ulong? ReceiveToReadCompleteMicroseconds,
    bool? HardwareReceiveCapture);

public sealed record MountJulianDateMeasurementState(
    DomainEnum State,
    uint? OperationId,
    MountJulianDateMeasurementSample? Sample,
    ulong? CompletedAgeMs,
    string? FailureCode)
{
    /// <summary>
    /// Built once when the type is initialised and returned on every access; "IDLE" is parsed
    /// against the five allowed state names.
    /// </summary>
    public static MountJulianDateMeasurementState Idle { get; } = new(
        DomainEnum.Parse("IDLE", new[] { "IDLE", "ACTIVE", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN" }),
        null, null, null, null);
}
