using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

/// <summary>
/// Carries the typed update result plus the firmware version and identity data observed from the device.
/// </summary>
public sealed record FirmwareUpdateCoordinatorResult(
    FirmwareUpdateResult Result,
    bool DeviceVersionVerified,
    string? ObservedFirmwareVersion,
    bool DeviceIdentityVerified = false,
    bool ConfigurationPreserved = false,
    string? ObservedSourceRevision = null,
    string? ObservedSerialNumber = null,
    string? ObservedMountVariant = null)
{
    /// <summary>
    /// True when the device port is not safe to release and device access should stay quarantined.
    /// </summary>
    public bool DeviceAccessMustRemainQuarantined => !Result.PortReleaseSafe;
}
