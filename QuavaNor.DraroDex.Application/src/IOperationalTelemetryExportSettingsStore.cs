/*
 * Asynchronously loads and saves OperationalTelemetryExportSettings; saving only signals
 * completion and returns no value.
 */
namespace QuavaNor.DraroDex.Application;

public interface IOperationalTelemetryExportSettingsStore
{
    Task<OperationalTelemetryExportSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(
        OperationalTelemetryExportSettings settings,
        CancellationToken cancellationToken = default);
}
