/*
 * Immutable record combining overall GPS quality with fix, position and satellite sub-records and
 * HDOP; the scalar fields are nullable.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record TelemetryGps(
    string? Quality,
    bool? QualityValid,
    int? QualityScore,
    TelemetryGpsFix Fix,
    TelemetryGpsPosition Position,
    TelemetryGpsSatellites Satellites,
    double? Hdop);
