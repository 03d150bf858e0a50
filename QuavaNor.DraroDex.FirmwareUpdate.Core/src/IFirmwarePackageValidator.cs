/*
 * Turns a package source into a validated FirmwarePackage, honouring cancellation.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public interface IFirmwarePackageValidator
{
    Task<FirmwarePackage> ValidateAsync(FirmwarePackageSource source, CancellationToken cancellationToken = default);
}
