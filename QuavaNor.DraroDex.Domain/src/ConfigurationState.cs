namespace QuavaNor.DraroDex.Domain;

using System.Text.Json;

/// <summary>
/// Holds the latest accepted configuration state for a session.
/// </summary>
/// <param name="State">The latest configuration state reported by the device.</param>
/// <param name="SchemaVersion">The active configuration schema version.</param>
/// <param name="UsingDefaults">Whether one or more persisted configuration values were replaced with defaults.</param>
/// <param name="Revision">The persisted configuration revision counter.</param>
/// <param name="StaticIp">The active or configured static IPv4 address when provided.</param>
/// <param name="StaticSubnet">The active or configured static IPv4 subnet when provided.</param>
/// <param name="StaticGateway">The active or configured static gateway address when provided.</param>
/// <param name="StaticDns">The active or configured DNS server when provided.</param>
/// <param name="AppServerPort">The OpenDraroDex application server port when provided.</param>
/// <param name="MountIp">The configured telescope mount IPv4 address when provided.</param>
/// <param name="MountPort">The configured telescope mount TCP port when provided.</param>
/// <param name="MountVariant">The persisted mount protocol variant when supported.</param>
/// <param name="DarkMode">The optional application dark-mode preference when present in firmware diagnostics or application-managed settings.</param>
/// <param name="LastWrite">The most recent persisted configuration save result.</param>
/// <param name="Diagnostics">Additive device diagnostics describing the active Ethernet interface and service states.</param>
public sealed record ConfigurationState(
    DomainEnum State,
    int? SchemaVersion,
    bool? UsingDefaults,
    uint? Revision,
    string? StaticIp,
    string? StaticSubnet,
    string? StaticGateway,
    string? StaticDns,
    int? AppServerPort,
    string? MountIp,
    int? MountPort,
    DomainEnum MountVariant,
    bool? DarkMode,
    ConfigurationWriteState? LastWrite,
    JsonElement Diagnostics)
{
    /// <summary>
    /// Gets a value indicating whether the device reported networking as configured, when reported.
    /// </summary>
    public bool? NetworkConfigured { get; init; }

    /// <summary>
    /// Gets a value indicating whether the connected device is both reachable and waiting for first network configuration.
    /// </summary>
    public bool RequiresNetworkSetup => NetworkConfigured == false &&
                                        State.KnownValue == "CONFIGURATION_REQUIRED";

    /// <summary>
    /// Gets the optional weather-provider configuration state.
    /// </summary>
    public WeatherConfigurationState Weather { get; init; } = WeatherConfigurationState.Unknown;

    /// <summary>
    /// Gets the optional GPS policy state.
    /// </summary>
    public GpsPolicyState GpsPolicy { get; init; } = GpsPolicyState.Unknown;

    /// <summary>
    /// Gets the optional automatic synchronization configuration state.
    /// </summary>
    public AutoSyncConfigurationState AutoSync { get; init; } = AutoSyncConfigurationState.Unknown;
}

/// <summary>
/// Holds provider-independent automatic synchronization configuration state.
/// </summary>
public sealed record AutoSyncConfigurationState(
    bool? Enabled,
    bool? UtcEnabled,
    bool? LocationEnabled,
    DomainEnum TimeSyncMode,
    int? TimeSyncIntervalSeconds,
    ulong? LastTimeVerifiedAtUnixSeconds,
    ulong? LastTimeCorrectedAtUnixSeconds,
    bool? TimeSynchronizationCompleted,
    DomainEnum RuntimeState,
    DomainEnum RuntimeReason)
{
    /// <summary>
    /// Gets an unknown automatic synchronization state.
    /// </summary>
    public static AutoSyncConfigurationState Unknown { get; } =
        new(null, null, null, DomainEnum.Parse(null), null, null, null, null, DomainEnum.Parse(null), DomainEnum.Parse(null));

    /// <summary>
    /// Gets the firmware runtime operation identifier when present.
    /// </summary>
    public uint? RuntimeOperationId { get; init; }

    /// <summary>
    /// Gets the runtime timestamp reference.
    /// </summary>
    public string? RuntimeTimestampReference { get; init; }

    /// <summary>
    /// Gets the current-session verifying acknowledgement timestamp, distinct from the persisted last-verified state.
    /// </summary>
    public ulong? SessionTimeVerifiedAtUnixSeconds { get; init; }

    /// <summary>
    /// Gets the cumulative firmware cycle counters.
    /// </summary>
    public AutoSyncCycleCounters Cycles { get; init; } = AutoSyncCycleCounters.Unknown;

    /// <summary>
    /// Gets a value indicating whether a verified timestamp is available.
    /// </summary>
    public bool HasVerifiedTimeSynchronization =>
        TimeSynchronizationCompleted == true || LastTimeVerifiedAtUnixSeconds.GetValueOrDefault() != 0UL;

    /// <summary>
    /// Gets a value indicating whether the current application session has directly observed verified time.
    /// </summary>
    public bool HasSessionTimeSynchronization =>
        TimeSynchronizationCompleted == true && SessionTimeVerifiedAtUnixSeconds.GetValueOrDefault() != 0UL;
}
