/*
 * Supplies fixed text for every property StatusView binds, so the status layout can be previewed
 * with no device at all. All values are constant expression-bodied properties that never change,
 * so the class raises no change notifications. The power command never runs: its can-execute
 * always returns false, which keeps the button disabled, while the button and status texts still
 * render as they would for a powered mount.
 */
using QuavaNor.DraroDex.Desktop.ViewModels;

namespace QuavaNor.DraroDex.Desktop;

/// <summary>
/// Synthetic DataContext for StatusView in the offline preview: every value StatusView binds, as a
/// healthy connected device would show it. No hardware is contacted; the power button is disabled.
/// </summary>
internal sealed class StatusLayoutFixture
{
    public string EthernetLinkText => "Connected";
    public string MountLinkText => "Connected";
    public string MountControllerText => "Controller PREVIEW · Model Synthetic";
    public string GpsSensorText => "Connected";
    public string PpsSignalText => "Locked";
    public string GpsUtcText => "22:52:50.000";
    public string GpsLatitudeText => "52° 00′ 00.0″ N";
    public string GpsLongitudeText => "013° 00′ 00.0″ E";
    public string GpsElevationText => "35.0 m";
    public string GpsSatellitesText => "9 used · 12 visible";
    public string GpsQualityStars => "★★★★☆";
    public string WeatherSensorText => "Connected";
    public string WeatherTemperatureText => "12.4 °C";
    public string WeatherPressureText => "1013.2 hPa";
    public string WeatherHumidityText => "54.0 %";
    public string WeatherDewPointText => "3.3 °C";
    public string WeatherSyncStatusText => "Active";
    public string UtcSyncStatusText => "Synchronized";
    public string UtcSyncDetailText => "22:40:12 UTC";
    public string LocationSyncStatusText => "Synchronized";
    public string LocationSyncDetailText => string.Empty;
    public string RefractionStatusText => "Continuous";
    public string MountPowerText => "ON";
    public string MountPowerDetailText => string.Empty;
    public string MountPowerButtonText => "Turn OFF";
    public string PowerToggleStatusText => "Disabled in offline preview.";
    public string PowerScheduleQuickText => "Schedule off";
    /// <summary>
    /// The action completes at once and the predicate is always false, so binding this command
    /// leaves the toggle button visible but unusable.
    /// </summary>
    public AsyncCommand PowerToggleCommand { get; } = new(() => Task.CompletedTask, () => false);
}
