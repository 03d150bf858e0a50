/*
 * Immutable records holding auto-sync settings and the outcomes of auto-sync and manual
 * synchronization operations.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record AutoSyncSettings(
    bool Enabled,
    bool LocationEnabled,
    int TimeSyncIntervalSeconds,
    string TimeSyncMode);

public sealed record AutoSyncResult(
    OperationState State,
    uint? OperationId,
    bool? ConfirmedEnabled = null,
    string? Error = null)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer.
    /// </summary>
    public AutoSyncConfigurationState? ConfirmedConfiguration { get; init; }
}

public sealed record ManualSynchronizationResult(
    OperationState State,
    uint? OperationId,
    string? Error = null);
