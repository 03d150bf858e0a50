using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Derives the weather delivery status from the mount's weather-push workflow state.
/// </summary>
public static class WeatherDeliveryStatusCalculator
{
    public static WeatherDeliveryStatus FromSnapshot(DeviceSnapshot snapshot, bool connected)
    {
        // Without a connection or fresh mount data nothing is known about delivery.
        var mount = snapshot.Mount;
        if (!connected || mount is null || mount.Quality != DataQuality.Fresh || mount.Value is null)
        {
            return WeatherDeliveryStatus.Unavailable;
        }

        // The workflow states are INITIALIZING, IDLE, ACTIVE, SAVING, SUCCEEDED, FAILED and
        // RESULT_UNKNOWN; a state the device reports outside that list is Unknown.
        return mount.Value.WeatherDelivery.State.KnownValue switch
        {
            "IDLE" or "SUCCEEDED" => WeatherDeliveryStatus.Ready,
            "INITIALIZING" => WeatherDeliveryStatus.Updating,
            "ACTIVE" or "SAVING" => WeatherDeliveryStatus.Active,
            "FAILED" => WeatherDeliveryStatus.Failed,
            "RESULT_UNKNOWN" => WeatherDeliveryStatus.ResultUnknown,
            _ => WeatherDeliveryStatus.Unknown,
        };
    }
}
