using System.Text.Json;

namespace QuavaNor.DraroDex.Domain;

/// <summary>Complete read model for the local active GPS source state.</summary>
/// <param name="State">High-level diagnostic GPS state for the selected source.</param>
/// <param name="PpsState">Current PPS sampling state for the selected source.</param>
/// <param name="PpsAvailable">Whether the native PPS sampling task is currently active for the selected source.</param>
/// <param name="TimeValid">Whether the most recent NMEA RMC sentence for the active source contained a trusted time and the source reported navigation validity.</param>
/// <param name="PpsAgeUsAtSnapshot">Native PPS age in microseconds at snapshot construction time. NULL means the selected source has no PPS age.</param>
/// <param name="LatitudeDegrees">Latest latitude from the most recent sentence containing latitude. NULL means no latitude has been reported by the selected source this run.</param>
/// <param name="LongitudeDegrees">Latest longitude from the most recent sentence containing longitude. NULL means no longitude has been reported by the selected source this run.</param>
/// <param name="ElevationMeters">Latest elevation from the most recent GGA sentence containing elevation. NULL means no elevation has been reported by the selected source this run.</param>
/// <param name="Diagnostics">Detailed wider-app source diagnostics not consumed by native services.</param>
public sealed record GpsState(
    DomainEnum State,
    DomainEnum PpsState,
    bool? PpsAvailable,
    bool? TimeValid,
    ulong? PpsAgeUsAtSnapshot,
    double? LatitudeDegrees,
    double? LongitudeDegrees,
    double? ElevationMeters,
    JsonElement Diagnostics)
{
    public string? Receiver { get; init; }
    /// <summary>
    /// These defaults give every snapshot non-null sub-states even when an initializer omits them.
    /// </summary>
    public GpsBatteryState BackupBattery { get; init; } = GpsBatteryState.Unknown;
    public GpsUartState Uart { get; init; } = GpsUartState.Unknown;
    public GpsTimingState Timing { get; init; } = GpsTimingState.Unknown;
    public GpsNavigationState Navigation { get; init; } = GpsNavigationState.Unknown;
    public GpsUtcState Utc { get; init; } = GpsUtcState.Unknown;
    public GpsFixState Fix { get; init; } = GpsFixState.Unknown;
    public GpsCounters Counters { get; init; } = GpsCounters.Empty;
    /// <summary>
    /// These stay null unless set, which keeps "not set" apart from false or zero.
    /// </summary>
    public bool? QualityValid { get; init; }
    public int? QualityScore { get; init; }
    public bool? SynchronizationReady { get; init; }

    /// <summary>
    /// The default is parsed from null against the allowed set OFF, BLINK and SOLID, so whatever
    /// that yields applies when no mode is set.
    /// </summary>
    public DomainEnum IndicatorMode { get; init; } =
        DomainEnum.Parse(null, ["OFF", "BLINK", "SOLID"]);

    public bool? TimeReady { get; init; }
    public bool? LocationReady { get; init; }
    public uint? TimePolicyGeneration { get; init; }
    public uint? LocationPolicyGeneration { get; init; }

    /// <summary>
    /// Parsed from null with an empty allowed set, so no named reason is defined for this default.
    /// </summary>
    public DomainEnum TimeReason { get; init; } =
        DomainEnum.Parse(null, []);

    public DomainEnum LocationReason { get; init; } =
        DomainEnum.Parse(null, []);

    public GpsQualificationState Qualification { get; init; } =
        GpsQualificationState.Unknown;
}

/// <summary>The most recent fused GPS qualification committed by the UART owner.</summary>
public sealed record GpsQualificationState(
    string? AtUtc, int? SatellitesUsed, double? Hdop,
    ulong? PositionAgeMs, ulong? UtcAgeMs)
{
    /// <summary>
    /// Validity rests on AtUtc alone, so a valid qualification may still carry null satellites,
    /// HDOP or ages, and Unknown always reads as invalid.
    /// </summary>
    public bool IsValid => AtUtc is not null;
    /// <summary>
    /// One shared instance, with every field null.
    /// </summary>
    public static GpsQualificationState Unknown { get; } =
        new(null, null, null, null, null);
}
