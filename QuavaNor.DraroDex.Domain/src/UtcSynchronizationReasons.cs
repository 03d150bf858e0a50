/*
 * Two const string reason codes, inlined into referencing code at compile time.
 */
namespace QuavaNor.DraroDex.Domain;

public static class UtcSynchronizationReasons
{
    public const string LeapSecondBlackout = "LEAP_SECOND_BLACKOUT";
    public const string TrackingCorrectionTooLarge = "TRACKING_CORRECTION_TOO_LARGE";
}
