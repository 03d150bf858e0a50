/*
 * Opens a bootloader session on a named port; the caller disposes it.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public interface IFirmwareBootloaderPortFactory
{
    Task<IFirmwareBootloaderSession> AcquireAsync(string portName, CancellationToken cancellationToken);
}
