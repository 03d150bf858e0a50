/*
 * Immutable record of position validity, latitude, longitude, elevation and age; each field may be
 * null.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record TelemetryGpsPosition(
    bool? Valid,
    double? LatitudeDegrees,
    double? LongitudeDegrees,
    double? ElevationMeters,
    ulong? AgeMs);
