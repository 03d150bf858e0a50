/*
 * Declares immutable records for one device observation with its timing and quality, a
 * point-in-time tally of an observation pipeline, and a mount diagnostic's descriptive fields.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record DeviceObservation(
    long Sequence,
    long SessionId,
    ObservationSource Source,
    ObservationComponents ChangedComponents,
    DateTimeOffset ReceivedAt,
    ulong? DeviceUptimeMs,
    DateTimeOffset? DeviceTime,
    DataQuality Quality,
    DeviceSnapshot Snapshot)
{
    /// <summary>
    /// These optional values sit outside the positional constructor, so callers set them with
    /// initializer syntax, and unset ones stay null or false.
    /// </summary>
    public uint? SourceSequence { get; init; }
    public DeviceEvent? Event { get; init; }
    public bool BeginsNewSession { get; init; }
    public bool DeviceUptimeReset { get; init; }
}

public sealed record ObservationPipelineSnapshot(
    long SessionId,
    long LastSequence,
    int RetainedCount,
    int RetentionCapacity,
    long PublishedCount,
    long DuplicateOrOutOfOrderCount,
    long SourceSequenceGapCount,
    System.Collections.Immutable.ImmutableArray<DeviceObservation> Retained);

/// <summary>
/// Minimum is unsigned, so it can never hold a negative bound.
/// </summary>
public sealed record MountDiagnosticDefinition(
    string Id,
    string Label,
    string Section,
    string Command,
    string Format,
    string Unit,
    uint Minimum,
    string Hardware);
