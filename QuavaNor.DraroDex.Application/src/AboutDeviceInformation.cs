/*
 * Turns a device snapshot into the read-only About values. Identity strings come from the
 * snapshot's device info, and any null, empty or whitespace string becomes the dash placeholder.
 * The mount variant comes from configuration first and live mount status second, each preferring
 * its known value over its raw one. Separate freshness states are derived for identity and for
 * whichever mount source supplied the variant.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Projects complete intended device identity into presentation-friendly
/// values for the read-only About surface.
/// </summary>
public sealed record AboutDeviceInformation(
    AboutDataState IdentityState,
    AboutDataState MountState,
    string Model,
    string SerialNumber,
    string HardwareRevision,
    string FirmwareVersion,
    string ProtocolVersion,
    string MountVariant)
{
    /// <summary>Visible placeholder for intentionally absent values.</summary>
    public const string MissingValue = "—";

    /// <summary>
    /// Creates the immutable projection from a current device observation.
    /// </summary>
    public static AboutDeviceInformation FromSnapshot(DeviceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        SnapshotValue<DeviceInfo>? identity = snapshot.DeviceInfo;
        DeviceInfo? info = identity?.Value;
        (string mountVariant, AboutDataState mountState) = MountInformation(snapshot);
        AboutDataState identityState = StateOf(identity);
        // Model falls back to ProductId when Product is blank; if both are blank it shows the
        // placeholder.
        return new AboutDeviceInformation(
            identityState,
            mountState,
            Value(string.IsNullOrWhiteSpace(info?.Product) ? info?.ProductId : info?.Product),
            Value(info?.SerialNumber),
            Value(info?.HardwareRevision),
            Value(info?.FirmwareVersion),
            Value(info?.ProtocolVersion),
            mountVariant);
    }

    private static (string Variant, AboutDataState State) MountInformation(
        DeviceSnapshot snapshot)
    {
        // A configuration whose variant is blank does not win; control falls through to mount
        // status, so the reported state always matches the source actually used.
        if (snapshot.Configuration?.Value is { } configuration)
        {
            string configured =
                configuration.MountVariant.KnownValue
                ?? configuration.MountVariant.RawValue;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return (
                    configured,
                    StateOf(snapshot.Configuration));
            }
        }

        if (snapshot.Mount?.Value is { } mount)
        {
            string status =
                mount.Variant.KnownValue ?? mount.Variant.RawValue;
            if (!string.IsNullOrWhiteSpace(status))
            {
                return (status, StateOf(snapshot.Mount));
            }
        }

        // Reached only when neither source yields non-blank text, whatever their quality.
        return (MissingValue, AboutDataState.Unavailable);
    }

    /// <summary>
    /// A missing value or Unavailable quality gives Unavailable, Fresh gives Live, and every other
    /// quality is treated as Stale.
    /// </summary>
    private static AboutDataState StateOf<T>(SnapshotValue<T>? value)
        where T : class
    {
        // If value itself is null the first test is already true, so value.Quality is only read on
        // a non-null wrapper.
        if (value?.Value is null
            || value.Quality == DataQuality.Unavailable)
        {
            return AboutDataState.Unavailable;
        }

        return value.Quality == DataQuality.Fresh
            ? AboutDataState.Live
            : AboutDataState.Stale;
    }

    private static string Value(string? value) =>
        string.IsNullOrWhiteSpace(value) ? MissingValue : value;
}
