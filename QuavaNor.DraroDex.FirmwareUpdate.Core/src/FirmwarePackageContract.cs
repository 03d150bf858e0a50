namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// Values every accepted Production firmware package declares; the validator's manifest rule
/// requires supported_mount_variants to be exactly these.
/// </summary>
public static class FirmwarePackageContract
{
    public static IEnumerable<string> SupportedMountVariants { get; } = ["V2", "V3"];
}
