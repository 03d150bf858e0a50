/*
 * Immutable record of satellites used and in view, plus the in-view count's age; all nullable.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record TelemetryGpsSatellites(
    int? Used,
    int? InView,
    ulong? InViewAgeMs);
