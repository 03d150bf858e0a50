using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

/// <summary>
/// How the coordinator tells a USB port that the exiting updater process still holds from a real
/// failure when it opens the port again after the flash.
/// </summary>
internal static class UsbPortAccessFailures
{
    public static bool IsTransientPortAccessFailure(Exception error) =>
        error is UsbServicePortUnavailableException or UnauthorizedAccessException;
}
