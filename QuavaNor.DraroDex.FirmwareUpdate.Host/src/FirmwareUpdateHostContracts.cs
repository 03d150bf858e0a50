/*
 * Builds a checked identity-and-configuration baseline from a USB configuration snapshot. The
 * snapshot is refused unless the device reports the expected product, a provisioned production
 * serial, the expected authorization mode, a settled and fully populated configuration, and a
 * supported mount variant. Two dedicated exception types mark "not ready yet" cases: identity
 * still loading, or configuration unsettled or incomplete. Outright mismatches raise
 * InvalidOperationException instead. The interfaces describe a trust provider that creates package
 * validators, a coordinator that validates packages and runs an update on a port with an optional
 * baseline, and a provider that resolves an updater launch.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

public sealed record FirmwareUpdateDeviceBaseline(
    string ProductId,
    string? Product,
    string FirmwareVersion,
    string? SourceRevision,
    string? BuildProfile,
    string? FirmwareTarget,
    string HardwareRevision,
    string SerialNumber,
    string MountVariant,
    FirmwareConfigurationBaseline Configuration)
{
    /// <summary>
    /// Configuration stability is checked before identity, so an unsettled snapshot surfaces as a
    /// not-ready exception rather than as an identity mismatch.
    /// </summary>
    public static FirmwareUpdateDeviceBaseline From(UsbConfigurationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var device = snapshot.Device;
        var configuration = snapshot.Configuration;
        ValidateStableConfiguration(configuration);
        var productId = Required(device.ProductId, "product id");
        if (!string.Equals(productId, "QUAVANOR_DRARODEX", StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"USB SERVICE reported product {productId}; expected QUAVANOR_DRARODEX.");
        // A serial flagged invalid and also blank is treated as still loading. A serial flagged
        // invalid but non-blank, or a null flag, falls through to the next check and fails as
        // unprovisioned.
        if (device.SerialNumberValid == false && string.IsNullOrWhiteSpace(device.SerialNumber))
            throw new FirmwareUpdateIdentityNotReadyException(
                "USB SERVICE identity is still loading from EEPROM.");
        if (device.SerialNumberValid != true)
            throw new InvalidOperationException(
                "USB SERVICE did not report a valid provisioned serial number.");
        // Rejects both true and an unreported (null) development flag.
        if (device.DevelopmentMode != false)
            throw new InvalidOperationException(
                "USB SERVICE did not report a Production device identity.");
        if (!string.Equals(
            device.AuthorizationMode,
            "COM_SESSION_SERVICE",
            StringComparison.Ordinal))
            throw new InvalidOperationException(
                "USB SERVICE reported an unexpected authorization mode.");
        var serial = Required(device.SerialNumber, "serial number");
        var hardware = Required(device.HardwareRevision, "hardware revision");
        var reportedFirmwareVersion = Required(device.FirmwareVersion, "firmware version");
        // The mount variant can come from the device identity or from GET_CONFIG. For the
        // configuration, the known value is preferred over the raw value.
        var deviceMountVariant = EmptyToNull(device.ConfiguredMountVariant);
        var configurationMountVariant = EmptyToNull(
            configuration.MountVariant.KnownValue ?? configuration.MountVariant.RawValue);
        // A conflict is raised only when both sources report a value. For example, device "X" with
        // a blank configuration value passes and yields "X".
        if (deviceMountVariant is not null &&
            configurationMountVariant is not null &&
            !string.Equals(
                deviceMountVariant,
                configurationMountVariant,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Device identity reports mount variant {deviceMountVariant}, but GET_CONFIG reports {configurationMountVariant}.");
        }
        // The configuration value wins when present. Both blank ends in the Required failure.
        var mountVariant = Required(
            configurationMountVariant ?? deviceMountVariant,
            "configured mount variant");
        // Membership is checked with ordinal, case-sensitive comparison against the package
        // contract's list.
        if (!FirmwarePackageContract.SupportedMountVariants.Contains(
            mountVariant,
            StringComparer.Ordinal))
            throw new InvalidOperationException(
                $"Unsupported configured mount variant: {mountVariant}.");
        return new FirmwareUpdateDeviceBaseline(
            productId,
            device.Product,
            reportedFirmwareVersion,
            EmptyToNull(device.SourceRevision),
            EmptyToNull(device.BuildProfile),
            EmptyToNull(device.FirmwareTarget),
            hardware,
            serial,
            mountVariant,
            FirmwareConfigurationBaseline.From(configuration));
    }

    /// <summary>
    /// Only the ACTIVE and CONFIGURATION_REQUIRED states pass. The error message shows the known
    /// state, then the raw state, then "&lt;missing&gt;".
    /// </summary>
    private static void ValidateStableConfiguration(ConfigurationState value)
    {
        var state = value.State.KnownValue;
        if (state is not ("ACTIVE" or
            "CONFIGURATION_REQUIRED"))
            throw new FirmwareUpdateSnapshotNotReadyException(
                $"USB SERVICE configuration is not ready (state {state ?? value.State.RawValue ?? "<missing>"}).");
        // Any null, blank or unrecognized field fails as one not-ready error without naming which
        // field was missing.
        if (value.SchemaVersion is null ||
            value.UsingDefaults is null ||
            value.Revision is null ||
            value.NetworkConfigured is null ||
            string.IsNullOrWhiteSpace(value.StaticIp) ||
            string.IsNullOrWhiteSpace(value.StaticSubnet) ||
            value.AppServerPort is null ||
            string.IsNullOrWhiteSpace(value.MountIp) ||
            value.MountPort is null ||
            !value.MountVariant.IsKnown ||
            value.DarkMode is null ||
            value.Weather.TemperatureOffsetCelsius is null ||
            value.Weather.PressureOffsetHpa is null ||
            value.Weather.HumidityOffsetPercent is null ||
            !value.Weather.RefractionMode.IsKnown ||
            !value.GpsPolicy.IsComplete ||
            value.AutoSync.Enabled is null ||
            value.AutoSync.UtcEnabled is null ||
            value.AutoSync.LocationEnabled is null ||
            !value.AutoSync.TimeSyncMode.IsKnown ||
            value.AutoSync.TimeSyncIntervalSeconds is null)
        {
            throw new FirmwareUpdateSnapshotNotReadyException(
                "USB SERVICE returned an incomplete EEPROM-backed configuration snapshot.");
        }
    }

    /// <summary>
    /// Whitespace-only input counts as missing, and the trimmed value is not returned; the original
    /// string passes through unchanged.
    /// </summary>
    private static string Required(string? value, string name) =>
        EmptyToNull(value) ??
        throw new InvalidOperationException(
            $"USB SERVICE did not report a valid {name}; normal firmware update is blocked.");

    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>
/// Exposes readiness state and a message alongside the factory for package validators.
/// </summary>
public interface IFirmwareTrustProvider
{
    bool IsConfigured { get; }
    string ReadinessMessage { get; }
    IFirmwarePackageValidator CreateValidator();
}

public interface IFirmwareUpdateCoordinator
{
    bool IsReady { get; }
    string ReadinessMessage { get; }
    Task<FirmwarePackage> ValidatePackageAsync(
        FirmwarePackageSource source,
        CancellationToken cancellationToken = default);
    Task ValidateApprovedPackageAsync(
        FirmwarePackageSource source,
        FirmwarePackageApproval approvedPackage,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The device baseline may be null.
    /// </summary>
    Task<FirmwareUpdateCoordinatorResult> RunAsync(
        string portName,
        FirmwarePackageSource source,
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline? deviceBaseline,
        IProgress<FirmwareUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IFirmwareUpdaterLaunchProvider
{
    FirmwareUpdaterLaunch? Resolve();
}
