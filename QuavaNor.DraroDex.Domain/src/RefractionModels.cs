/*
 * Immutable records for the state of a weather delivery workflow and a refraction mode change,
 * with result records for those operations. Each state record offers a shared starting instance,
 * and RefractionState.Unknown nests RefractionSetState.Idle.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record WeatherDeliveryState(
    DomainEnum State,
    uint? OperationId,
    double? TemperatureCelsius,
    double? PressureHpa,
    WorkflowStepState Temperature,
    WorkflowStepState Pressure,
    ulong? CompletedAgeMs)
{
    /// <summary>
    /// Starting value: IDLE from the seven workflow states, both steps idle, and no operation,
    /// readings or age.
    /// </summary>
    public static WeatherDeliveryState Idle { get; } = new(
        DomainEnum.Parse("IDLE", new[] { "INITIALIZING", "IDLE", "ACTIVE", "SAVING", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN" }),
        null,
        null,
        null,
        WorkflowStepState.Idle,
        WorkflowStepState.Idle,
        null);
}

public sealed record RefractionSetState(
    DomainEnum State,
    uint? OperationId,
    DomainEnum RequestedMode,
    int? RequestedProtocolValue,
    WorkflowStepState Write,
    WorkflowStepState Readback,
    ulong? CompletedAgeMs)
{
    public static RefractionSetState Idle { get; } = new(
        DomainEnum.Parse("IDLE", new[] { "INITIALIZING", "IDLE", "ACTIVE", "SAVING", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN" }),
        null,
        DomainEnum.Parse(null, new[] { "DISABLED", "WHEN_NOT_TRACKING", "CONTINUOUS_15S_FILTER" }),
        null,
        WorkflowStepState.Idle,
        WorkflowStepState.Idle,
        null);
}

public sealed record RefractionState(
    DomainEnum Mode,
    int? ProtocolValue,
    ulong? AgeMs,
    RefractionSetState Set)
{
    /// <summary>
    /// The current mode is also built from null, with the set workflow left at its idle instance.
    /// </summary>
    public static RefractionState Unknown { get; } = new(
        DomainEnum.Parse(null, new[] { "DISABLED", "WHEN_NOT_TRACKING", "CONTINUOUS_15S_FILTER" }),
        null,
        null,
        RefractionSetState.Idle);
}

/// <summary>
/// ConfirmedMode and Error default to null, so callers fill only what the outcome needs.
/// </summary>
public sealed record RefractionResult(
    OperationState State,
    uint? OperationId,
    string? ConfirmedMode = null,
    string? Error = null);

public sealed record WeatherOffsetsResult(
    OperationState State,
    uint? OperationId,
    WeatherConfigurationState? ConfirmedOffsets = null,
    string? Error = null);
