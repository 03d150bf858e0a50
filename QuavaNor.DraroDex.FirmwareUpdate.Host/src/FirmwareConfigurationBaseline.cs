/*
 * Flattens a domain ConfigurationState into one record of nullable scalar values, so that a stored
 * baseline and a later runtime configuration can be compared by the record's value equality. From
 * copies the top-level settings and the nested Weather, GpsPolicy and AutoSync groups field by
 * field. EnumValue turns each DomainEnum into a string so enum-typed settings also compare as
 * plain values.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

/// <summary>
/// Persisted configuration baseline with comparable runtime configuration values taken from a configuration state.
/// </summary>
public sealed record FirmwareConfigurationBaseline(
    int? SchemaVersion,
    bool? UsingDefaults,
    uint? Revision,
    bool? NetworkConfigured,
    string? StaticIp,
    string? StaticSubnet,
    string? StaticGateway,
    string? StaticDns,
    int? AppServerPort,
    string? MountIp,
    int? MountPort,
    string? MountVariant,
    bool? DarkMode,
    double? TemperatureOffsetCelsius,
    double? PressureOffsetHpa,
    double? HumidityOffsetPercent,
    string? RefractionMode,
    int? MinimumSatellites,
    double? MaximumHdop,
    int? MaximumPositionAgeSeconds,
    double? MaximumUtcAgeSeconds,
    int? RequiredStableFixSeconds,
    bool? RequireValidElevation,
    bool? AutoSyncEnabled,
    bool? UtcSyncEnabled,
    bool? LocationSyncEnabled,
    string? TimeSyncMode,
    int? TimeSyncIntervalSeconds)
{
    public static FirmwareConfigurationBaseline From(ConfigurationState value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Arguments are positional and must follow the record's parameter order; a new setting
        // needs a parameter above and a matching argument here, or values shift into the wrong
        // fields.
        return new FirmwareConfigurationBaseline(
            value.SchemaVersion,
            value.UsingDefaults,
            value.Revision,
            value.NetworkConfigured,
            value.StaticIp,
            value.StaticSubnet,
            value.StaticGateway,
            value.StaticDns,
            value.AppServerPort,
            value.MountIp,
            value.MountPort,
            EnumValue(value.MountVariant),
            value.DarkMode,
            value.Weather.TemperatureOffsetCelsius,
            value.Weather.PressureOffsetHpa,
            value.Weather.HumidityOffsetPercent,
            EnumValue(value.Weather.RefractionMode),
            value.GpsPolicy.MinimumSatellites,
            value.GpsPolicy.MaximumHdop,
            value.GpsPolicy.MaximumPositionAgeSeconds,
            value.GpsPolicy.MaximumUtcAgeSeconds,
            value.GpsPolicy.RequiredStableFixSeconds,
            value.GpsPolicy.RequireValidElevation,
            value.AutoSync.Enabled,
            value.AutoSync.UtcEnabled,
            value.AutoSync.LocationEnabled,
            EnumValue(value.AutoSync.TimeSyncMode),
            value.AutoSync.TimeSyncIntervalSeconds);
    }

    private static string? EnumValue(DomainEnum value)
    {
        // Uses the recognized value when present and otherwise falls back to RawValue, so a value
        // the enum does not recognize still takes part in comparison as its raw string.
        return value.KnownValue ?? value.RawValue;
    }
}
