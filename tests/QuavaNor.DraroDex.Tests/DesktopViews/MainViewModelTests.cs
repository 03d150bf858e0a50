/*
 * Checks MainViewModel's status page and mini dashboard after start-up against the device from
 * DesktopHarness. It then toggles mount power and expects the device state, the status text and
 * the dashboard tone to follow.
 */
using QuavaNor.DraroDex.Desktop.ViewModels;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

public sealed class MainViewModelTests
{
    /// <summary>
    /// After the start (App: MainViewModel.InitializeAsync) the status page shows the device, the
    /// mini dashboard gives the states their tones, and the power button toggles the mount.
    /// </summary>
    [Fact]
    public async Task ShowsDeviceStatusAndTogglesMountPower()
    {
        await using var desktop = await DesktopHarness.StartAsync();
        var main = desktop.Main;

        await main.InitializeAsync();
        // All four flags are awaited together because the connection, mount, weather and GPS
        // states arrive asynchronously. CanToggleMountPower must be true before the command below
        // is run.
        await TestSupport.WaitUntilAsync(() => main.IsMountOn && main.IsWeatherSensorConnected && main.IsGpsHealthy
            && main.CanToggleMountPower, "a connected, fresh device");

        Assert.Equal("CONNECTED", main.StatusBarConnectionState);
        Assert.Equal("Connected", main.EthernetLinkText);
        Assert.Equal("Connected", main.MountLinkText);
        Assert.EndsWith("°C", main.WeatherTemperatureText);
        Assert.NotEqual("Unavailable", main.UtcSyncStatusText);
        Assert.NotEqual("Unavailable", main.LocationSyncStatusText);
        var mini = main.MiniDashboard;
        Assert.Equal(new MiniStatus("Connected", MiniStatusTone.Success), mini.Connection);
        Assert.Equal(new MiniStatus("ON", MiniStatusTone.Success), mini.Mount);
        Assert.Equal("Turn OFF", main.MountPowerButtonText);

        // The wait above saw the mount on, so one toggle must turn it off. The harness's
        // ConfirmingDialogs approves the prompt.
        await DesktopHarness.RunAsync(main.PowerToggleCommand);
        await TestSupport.WaitUntilAsync(() => main.IsMountExplicitlyOff, "the mount reported off");

        Assert.False(desktop.Device.State.MountPowerOn);
        Assert.Equal("Power pulse completed successfully.", main.PowerToggleStatusText);
        Assert.Equal(new MiniStatus("OFF", MiniStatusTone.Warning), main.MiniDashboard.Mount);
    }
}
