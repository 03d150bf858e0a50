using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

/// <summary>
/// Lets the operator pick a signed firmware package; null when the choice is cancelled.
/// </summary>
public interface IFirmwarePackageSelectionService
{
    FirmwarePackageSource? SelectPackage();
}
