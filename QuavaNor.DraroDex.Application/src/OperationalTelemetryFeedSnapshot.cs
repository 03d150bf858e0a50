namespace QuavaNor.DraroDex.Application;

/// <summary>
/// One published telemetry document together with its serialized JSON, so every consumer shares
/// the same text.
/// </summary>
public sealed record OperationalTelemetryFeedSnapshot(TelemetryDocument Document, string Json);

public sealed class OperationalTelemetryPublishedEventArgs(OperationalTelemetryFeedSnapshot snapshot) : EventArgs
{
    public OperationalTelemetryFeedSnapshot Snapshot { get; } = snapshot;
}

/// <summary>
/// Outcome of one file output. DroppedCount counts documents that could not be queued.
/// </summary>
public sealed record OperationalTelemetryFileExportStatus(
    bool Enabled,
    long? LastSuccessfulSequence,
    DateTimeOffset? LastSuccessfulWriteAtUtc,
    string? Error,
    long DroppedCount);
