/*
 * Runs one update from a launch description and request, optionally reporting progress, and
 * returns its result.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public interface IFirmwareUpdaterProcessClient
{
    Task<FirmwareUpdateResult> RunAsync(
        FirmwareUpdaterLaunch launch,
        FirmwareUpdaterProcessRequest request,
        IProgress<FirmwareUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
