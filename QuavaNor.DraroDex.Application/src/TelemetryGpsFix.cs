/*
 * Immutable record of GPS fix validity, GGA quality, fix type and GGA/GSA ages; all fields are
 * nullable.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record TelemetryGpsFix(
    bool? Valid,
    int? GgaQuality,
    int? Type,
    ulong? GgaAgeMs,
    ulong? GsaAgeMs);
