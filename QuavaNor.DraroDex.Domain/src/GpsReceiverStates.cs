/*
 * Immutable records describe a GPS receiver's battery, serial link, timing and navigation status,
 * each with a cached Unknown instance. In Unknown, nullable fields are null and enum fields come
 * from DomainEnum.Parse with a null input and the listed names; record value equality lets callers
 * compare a state against Unknown.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record GpsBatteryState(
    bool? Ok,
    DomainEnum State,
    DomainEnum Raw)
{
    /// <summary>
    /// State and Raw are parsed against different name lists, sharing only LOW and UNKNOWN.
    /// </summary>
    public static GpsBatteryState Unknown { get; } = new(
        null,
        DomainEnum.Parse(null, "OK", "LOW", "UNKNOWN"),
        DomainEnum.Parse(null, "HIGH", "LOW", "UNKNOWN"));
}

public sealed record GpsUartState(
    DomainEnum Mode,
    int? Baud,
    ulong? LastByteAgeMs)
{
    public static GpsUartState Unknown { get; } = new(
        DomainEnum.Parse(null, "RX_TX", "RX_ONLY", "UNAVAILABLE"),
        null,
        null);
}

public sealed record GpsTimingState(
    string? LastAnomaly,
    int? ConsecutiveEpochs,
    ulong? PeriodUs,
    string? ReferenceUtc,
    bool? SnapshotUtcValid,
    string? SnapshotUtc,
    ulong? CaptureResolutionUs,
    ulong? EstimatedUncertaintyUs,
    string? UncertaintyBasis)
{
    public static GpsTimingState Unknown { get; } = new(
        null, null, null, null, null, null, null, null, null);
}

public sealed record GpsNavigationState(
    DomainEnum Cache,
    string? Source,
    ulong? AgeMs,
    string? ReceiverStatus,
    bool? Valid)
{
    public static GpsNavigationState Unknown { get; } = new(
        DomainEnum.Parse(null, "NO_SAMPLE", "PARSED"),
        null,
        null,
        null,
        null);
}
