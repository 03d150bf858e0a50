/*
 * Tests the USB configuration workflow against the DeviceStandIn's USB port. It covers connecting,
 * saving a static network and reading it back, and sharing the port with the firmware updater
 * through UsbPortAccessArbiter. It also checks that bad IPv4 settings are refused before any port
 * is used.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using static QuavaNor.DraroDex.Tests.TestSupport;

namespace QuavaNor.DraroDex.Tests.ApplicationJobs;

public sealed class UsbConfigurationWorkflowTests
{
    private static readonly NetworkConfiguration Network =
        new("192.168.7.20", "255.255.255.0", "192.168.7.1", "192.168.7.1", 3491, "192.168.7.30", 3490);

    [Fact]
    public async Task Workflow_reads_the_device_and_saves_a_static_network_confirmed_by_read_back()
    {
        await using var device = await StartDeviceAsync();
        var arbiter = new UsbPortAccessArbiter();
        await using var workflow = UsbWorkflow(device.UsbPort, arbiter);

        var connected = await workflow.ConnectAsync("COM7");
        Assert.Equal("QUAVANOR_DRARODEX", connected.Device.ProductId);
        Assert.Equal("COM7", workflow.ConnectedPortName);

        // The save must apply exactly one new configuration revision. The read-back must then
        // return the static address and mount endpoint that were sent.
        var result = await workflow.SaveNetworkAsync(Network);

        Assert.Equal(OperationState.Succeeded, result.State);
        Assert.Equal(connected.Configuration.Revision + 1, result.AppliedRevision);
        var saved = (await workflow.RefreshConfigurationAsync()).Configuration;
        Assert.Equal((Network.StaticIp, Network.MountIp, Network.MountPort), (saved.StaticIp, saved.MountIp, saved.MountPort));
    }

    [Fact]
    public async Task Port_arbiter_keeps_the_service_session_and_the_firmware_updater_apart()
    {
        await using var device = await StartDeviceAsync();
        var arbiter = new UsbPortAccessArbiter();
        await using var workflow = UsbWorkflow(device.UsbPort, arbiter);

        Assert.True(arbiter.TryAcquire("COM7", UsbPortAccessOwner.FirmwareUpdater, out var updater, out _));
        // Port names compare without regard to case, so com7 collides with the updater's COM7
        // lease, and the refusal message names the current owner.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.ConnectAsync("com7"));
        Assert.Contains("FirmwareUpdater", refused.Message);
        updater!.Dispose();

        await workflow.ConnectAsync("COM7");
        // While connected the workflow holds the port as Service, and DisconnectAsync releases it
        // so the updater can take it again.
        Assert.False(arbiter.TryAcquire("com7", UsbPortAccessOwner.FirmwareUpdater, out _, out var owner));
        Assert.Equal(UsbPortAccessOwner.Service, owner);
        await workflow.DisconnectAsync();
        Assert.True(arbiter.TryAcquire("COM7", UsbPortAccessOwner.FirmwareUpdater, out var lease, out _));
        lease!.Dispose();
    }

    /// <summary>
    /// Each row breaks one rule: an octet above 255, a loopback address, a multicast address, a
    /// mask whose ones are not contiguous, a gateway outside the address's subnet, or leading
    /// whitespace.
    /// </summary>
    [Theory]
    [InlineData("192.168.7.256", "255.255.255.0", "")]
    [InlineData("127.0.0.1", "255.255.255.0", "")]
    [InlineData("224.0.0.5", "255.255.255.0", "")]
    [InlineData("192.168.7.20", "255.0.255.0", "")]
    [InlineData("192.168.7.20", "255.255.255.0", "10.0.0.1")]
    [InlineData(" 192.168.7.20", "255.255.255.0", "")]
    public async Task Invalid_ipv4_settings_are_refused_before_anything_is_sent(string ip, string subnet, string gateway)
    {
        // The workflow is never connected, so the ArgumentException must come from validation
        // alone.
        await using var workflow = UsbWorkflow(1, new UsbPortAccessArbiter());

        await Assert.ThrowsAsync<ArgumentException>(() =>
            workflow.SaveNetworkAsync(Network with { StaticIp = ip, StaticSubnet = subnet, StaticGateway = gateway }));
    }
}
