/*
 * Tests ConfigViewModel through DesktopHarness in three ways: saving network settings over the USB
 * service port, setting the Ethernet endpoint and writing each device setting, and reloading
 * settings after a reconnect. Each effect is checked on the device's own state or on a status
 * text. The device's configuration revision counts the writes it has accepted.
 */
using System.Globalization;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

public sealed class ConfigViewModelTests
{
    [Fact]
    public async Task ConnectsServicePortAndSavesNetworkConfiguration()
    {
        await using var desktop = await DesktopHarness.StartAsync();
        var config = desktop.Config;
        await config.InitializeAsync();
        // InitializeAsync selects the only port that the harness's catalog lists.
        Assert.Equal(DesktopHarness.ServicePort, config.SelectedPort);

        await DesktopHarness.RunAsync(config.ConnectServiceCommand);
        Assert.True(config.IsConnected, config.ServiceStatus);
        Assert.Equal("DDX-SI-000001", config.SerialNumber);
        Assert.Equal(DesktopHarness.ServicePort, config.FirmwareUpdatePort);

        // The revision is read before saving so the test can prove exactly one write landed. It
        // goes up by one after the valid save and stays there after the rejected one.
        var revision = desktop.Device.State.ConfigurationRevision;
        config.StaticIp = "192.168.10.20";
        config.StaticSubnet = "255.255.255.0";
        config.StaticGateway = "192.168.10.1";
        Assert.Equal(string.Empty, config.StaticDns); // saved blank, as read
        config.AppServerPort = "3491";
        config.MountIp = "192.168.10.30";
        config.MountPort = "3490";
        await DesktopHarness.RunAsync(config.SaveNetworkCommand);
        Assert.StartsWith("Network configuration saved", config.ServiceStatus);
        Assert.Equal(revision + 1, desktop.Device.State.ConfigurationRevision);

        // An invalid address is refused before anything is sent.
        config.StaticIp = "192.168.10.300";
        await DesktopHarness.RunAsync(config.SaveNetworkCommand);
        Assert.StartsWith("Not saved: Static IPv4 address is invalid.", config.ServiceStatus);
        Assert.Equal(revision + 1, desktop.Device.State.ConfigurationRevision);
    }

    /// <summary>
    /// From a start without a device address: the endpoint is refused until it is an IPv4 address,
    /// then saved and connected, and each device setting of the page is written over Ethernet.
    /// </summary>
    [Fact]
    public async Task SetsEndpointConnectsAndWritesDeviceSettings()
    {
        await using var desktop = await DesktopHarness.StartAsync(withAddress: false);
        var config = desktop.Config;
        await config.InitializeAsync();
        Assert.False(config.HasApplicationNetworkAddress);

        // "192.168.1" has only three parts, so it is refused and no address is stored.
        config.DeviceIp = "192.168.1";
        // The port is formatted with the invariant culture so the text is the same on any machine.
        config.DevicePort = desktop.Device.Port.ToString(CultureInfo.InvariantCulture);
        await DesktopHarness.RunAsync(config.ApplyEndpointCommand);
        Assert.StartsWith("Enter the device's IPv4 address", config.EndpointStatus);
        Assert.False(config.HasApplicationNetworkAddress);

        config.DeviceIp = "127.0.0.1";
        await DesktopHarness.RunAsync(config.ApplyEndpointCommand);
        Assert.True(config.HasApplicationNetworkAddress);
        Assert.StartsWith("Connected", config.EthernetStatus);

        config.RefractionMode = "CONTINUOUS_15S_FILTER";
        config.TemperatureOffset = "0.5";
        config.PressureOffset = "-1.2";
        config.HumidityOffset = "2";
        config.DarkModeEnabled = true;
        config.MinimumSatellites = "5";
        config.MaximumHdop = "2.0";
        config.MaximumPositionAgeSeconds = "3";
        config.MaximumUtcAgeSeconds = "1.1";
        config.RequiredStableFixSeconds = "20";
        config.AutoSyncEnabled = true;
        config.TimeSyncMode = "STATIONARY_FULL";
        config.TimeSyncIntervalSeconds = "600";
        // Each command runs in turn and must report its label followed by " applied.". The tuples
        // keep each label beside its command.
        foreach (var (command, label) in new[]
        {
            (config.SetRefractionCommand, "Refraction"),
            (config.SetWeatherOffsetsCommand, "Weather offsets"),
            (config.SetDarkModeCommand, "Dark mode"),
            (config.SetGpsPolicyCommand, "GPS policy"),
            (config.SetAutoSyncCommand, "Automatic synchronization"),
        })
        {
            await DesktopHarness.RunAsync(command);
            Assert.Equal(label + " applied.", config.OperationStatus);
        }

        // The read-back is checked on MainViewModel. Its dark mode flag and refraction text must
        // reflect the written values, with CONTINUOUS_15S_FILTER shown as "Continuous".
        await TestSupport.WaitUntilAsync(() => desktop.Main.IsDarkModeEnabled && desktop.Main.RefractionStatusText == "Continuous",
            "the written settings read back");
    }

    /// <summary>Values typed and never applied give way to the device's after a reconnect at the same revision.</summary>
    [Fact]
    public async Task ReloadsDeviceSettingsAfterReconnect()
    {
        await using var desktop = await DesktopHarness.StartAsync();
        var config = desktop.Config;
        await config.InitializeAsync();
        // An empty MinimumSatellites means the device settings have not been read yet.
        await TestSupport.WaitUntilAsync(() => config.MinimumSatellites.Length > 0, "the device settings load");
        var (temperature, satellites) = (config.TemperatureOffset, config.MinimumSatellites);
        config.TemperatureOffset = "9.9";
        config.MinimumSatellites = "11";

        // Disconnecting and then reapplying the endpoint reconnects without writing anything. The
        // typed values 9.9 and 11 must then give way to the values read from the device.
        await DesktopHarness.RunAsync(config.DisconnectEthernetCommand);
        await DesktopHarness.RunAsync(config.ApplyEndpointCommand);
        await TestSupport.WaitUntilAsync(() => config.TemperatureOffset == temperature && config.MinimumSatellites == satellites,
            "the device's settings replace the unapplied ones");
    }
}
