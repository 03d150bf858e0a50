/*
 * Formats signed decimal-degree latitudes and longitudes as degrees, minutes and seconds with
 * milliarcsecond precision and a hemisphere letter. It works in whole milliarcseconds so that
 * every carry between units stays in integer arithmetic.
 */
using System.Globalization;

namespace QuavaNor.DraroDex.Application;

public static class GeographicCoordinateFormatter
{
    public static string FormatLatitude(double coordinate) =>
        FormatDegreesMinutesSeconds(coordinate, 90, "N", "S");

    public static string FormatLongitude(double coordinate) =>
        FormatDegreesMinutesSeconds(coordinate, 180, "E", "W");

    private static string FormatDegreesMinutesSeconds(
        double coordinate,
        double maximumMagnitude,
        string positiveHemisphere,
        string negativeHemisphere)
    {
        // NaN, infinities and values beyond ±90 or ±180 throw. Exactly ±90 or ±180 is accepted.
        if (!double.IsFinite(coordinate) || Math.Abs(coordinate) > maximumMagnitude)
            throw new ArgumentOutOfRangeException(nameof(coordinate));

        var hemisphere = coordinate < 0 ? negativeHemisphere : positiveHemisphere;
        // Rounding to the nearest milliarcsecond before splitting keeps a fraction from printing
        // as 60 seconds. For example, -33.8568 becomes 121,884,480, which is 33° (remainder
        // 3,084,480), 51′ (remainder 24,480) and 24.480″, giving "33° 51′ 24.480″ S".
        var milliArcseconds = checked((long)Math.Round(
            Math.Abs(coordinate) * 3_600_000,
            MidpointRounding.AwayFromZero));

        var degrees = milliArcseconds / 3_600_000;
        var degreeRemainder = milliArcseconds % 3_600_000;
        var minutes = degreeRemainder / 60_000;
        var minuteRemainder = degreeRemainder % 60_000;
        var seconds = minuteRemainder / 1_000;
        var milliseconds = minuteRemainder % 1_000;
        return string.Create(CultureInfo.InvariantCulture,
            $"{degrees}° {minutes:00}′ {seconds:00}.{milliseconds:000}″ {hemisphere}");
    }
}
