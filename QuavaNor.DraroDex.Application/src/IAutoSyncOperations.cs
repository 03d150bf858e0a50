/*
 * Declares asynchronous auto-sync calls: enabling or configuring returns an AutoSyncResult, and
 * on-demand time or location sync returns a ManualSynchronizationResult.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IAutoSyncOperations
{
    Task<AutoSyncResult> SetAutoSyncAsync(bool enabled, CancellationToken cancellationToken = default);

    Task<AutoSyncResult> SetAutoSyncConfigurationAsync(AutoSyncSettings settings, CancellationToken cancellationToken = default);

    Task<ManualSynchronizationResult> SynchronizeTimeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Position goes in as three separate doubles, with units given only by the parameter names.
    /// </summary>
    Task<ManualSynchronizationResult> SynchronizeLocationAsync(
        double latitudeDegrees,
        double longitudeDegrees,
        double elevationMeters,
        CancellationToken cancellationToken = default);
}
