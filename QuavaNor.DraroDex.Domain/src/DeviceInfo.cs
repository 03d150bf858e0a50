using System.Collections.Immutable;
using System.Text.Json;

namespace QuavaNor.DraroDex.Domain;

/// <summary>Device identity and capability values from confirmed protocol fields.</summary>
public sealed record DeviceInfo(
    string? ProductId, string? Product, string? FirmwareVersion, string? HardwareRevision,
    string? SerialNumber, string? ProtocolVersion, DomainEnum? ClockState, bool? PpsUtcAllowed,
    ImmutableArray<string> Capabilities, JsonElement Diagnostics)
{
    /// <summary>Sanitized firmware build profile from device metadata.</summary>
    public string? BuildProfile { get; init; }

    /// <summary>Configured device target from device metadata.</summary>
    public string? FirmwareTarget { get; init; }

    /// <summary>Controller source name when metadata exposes provenance.</summary>
    public string? SourceRevision { get; init; }

    /// <summary>Controller toolchain identifier when metadata exposes provenance.</summary>
    public string? Toolchain { get; init; }

    /// <summary>Configured Mount variant for release builds.</summary>
    public string? ConfiguredMountVariant { get; init; }

    /// <summary>Whether serial-number authorization passed.</summary>
    public bool? SerialNumberValid { get; init; }

    /// <summary>Whether controller development mode is enabled.</summary>
    public bool? DevelopmentMode { get; init; }

    /// <summary>Device authorization mode.</summary>
    public string? AuthorizationMode { get; init; }
}
