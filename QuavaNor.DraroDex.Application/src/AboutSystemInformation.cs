namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Architecture-owned process and operating-system facts for support text.
/// </summary>
public sealed record AboutRuntimeInformation(
    string ApplicationVersion,
    string Runtime,
    string OperatingSystem,
    string Architecture);

/// <summary>
/// Explicit device-network facts that a user may include in support
/// information by choosing network copy or export. Parsed values are carried
/// instead of copying and re-splitting display strings.
/// </summary>
public sealed record AboutSupportNetworkInformation(
    EthernetEndpoint DeviceEndpoint,
    string ConnectionState,
    string? MountIp,
    int? MountPort,
    string MountDataState);

/// <summary>
/// Renders stable device facts with the redaction policy of the selected
/// clipboard or export mode.
/// </summary>
public static class AboutSystemInformation
{
    /// <summary>
    /// User workspace paths are intentionally outside the device report;
    /// network endpoints and the full serial number are only included when
    /// support network information is supplied.
    /// </summary>
    public static string Build(
        AboutRuntimeInformation runtime,
        AboutDeviceInformation device,
        DateTimeOffset generatedAtUtc,
        AboutSupportNetworkInformation? supportNetwork = null)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(device);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("QuavaNor DRARODEX system information");
        // The round-trip "O" format keeps the full timestamp with its offset, so reports sort and
        // compare exactly.
        builder.AppendLine($"Generated UTC: {generatedAtUtc:O}");
        builder.AppendLine($"Application version: {runtime.ApplicationVersion}");
        builder.AppendLine($"Runtime: {runtime.Runtime}");
        builder.AppendLine($"Operating system: {runtime.OperatingSystem}");
        builder.AppendLine($"Process architecture: {runtime.Architecture}");
        builder.AppendLine(
            $"Device data state: {StateText(device.IdentityState)}");
        builder.AppendLine($"Device model: {device.Model}");
        // The serial is masked unless network support data is supplied. For example, "AB123456"
        // becomes "***3456".
        builder.AppendLine(
            $"Device serial: "
            + $"{(supportNetwork is null ? MaskIdentifier(device.SerialNumber) : device.SerialNumber)}");
        builder.AppendLine($"Hardware revision: {device.HardwareRevision}");
        builder.AppendLine($"Firmware version: {device.FirmwareVersion}");
        builder.AppendLine($"Protocol version: {device.ProtocolVersion}");
        builder.AppendLine(
            $"Mount data state: {StateText(device.MountState)}");
        builder.AppendLine($"Mount variant: {device.MountVariant}");
        builder.AppendLine("User paths: omitted");

        if (supportNetwork is null)
        {
            // Append rather than AppendLine keeps this report free of a trailing line break.
            // TrimEnd below removes any trailing break from the other path too.
            builder.Append("Network endpoints: omitted");
            return builder.ToString().TrimEnd();
        }

        builder.AppendLine(
            $"Application device endpoint: {supportNetwork.DeviceEndpoint.Host}:{supportNetwork.DeviceEndpoint.Port}");
        builder.AppendLine($"Connection state: {supportNetwork.ConnectionState}");
        builder.AppendLine(
            $"Mount endpoint data state: {supportNetwork.MountDataState}");
        // A missing mount IP or port uses the same dash as the device placeholder, so a reader
        // sees a single marker for absent data.
        builder.AppendLine($"Mount IP: {supportNetwork.MountIp ?? AboutDeviceInformation.MissingValue}");
        builder.AppendLine(
            $"Mount port: {supportNetwork.MountPort?.ToString() ?? AboutDeviceInformation.MissingValue}");
        return builder.ToString().TrimEnd();
    }

    private static string MaskIdentifier(string value)
    {
        // Blank values and the placeholder stay as a plain dash, so "—" is never shown as a masked
        // value.
        if (string.IsNullOrWhiteSpace(value) || value == AboutDeviceInformation.MissingValue)
        {
            return AboutDeviceInformation.MissingValue;
        }

        // Serials of four characters or fewer are fully hidden, since keeping the last four would
        // reveal all of them.
        return value.Length <= 4
            ? "****"
            : "***" + value[^4..];
    }

    /// <summary>
    /// Any state other than Live or Stale, including undefined enum values, renders as UNAVAILABLE.
    /// </summary>
    private static string StateText(AboutDataState state) =>
        state switch
        {
            AboutDataState.Live => "LIVE",
            AboutDataState.Stale => "STALE",
            _ => "UNAVAILABLE"
        };
}
