/*
 * Runs two desktop transports against the device from TestSupport.StartDeviceAsync. The first is
 * the TCP operational client built by TcpOperationalDeviceClientFactory, whose mount power toggle
 * must flip the device state and be recorded in a JSON power-operation store. The second is the
 * USB configuration session, reached through a socat pseudo-terminal. Each test instance gets its
 * own temporary directory, which Dispose removes recursively.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Tests.Desktop;

public sealed class DesktopDeviceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets a separate
    /// directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("draro-desk-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Power_toggle_through_the_desktop_factory_pulses_the_mount_and_records_the_operation()
    {
        await using var device = await TestSupport.StartDeviceAsync();
        var store = new JsonFilePowerOperationStore(Path.Combine(_directory, "power-operations.json"));
        var factory = new TcpOperationalDeviceClientFactory(store, NullLoggerFactory.Instance, TimeProvider.System);
        var client = factory.Create(new EthernetEndpoint("127.0.0.1", device.Port), reconnectAutomatically: false);
        // The client is disposed through IAsyncDisposable, so the concrete client returned by the
        // factory must implement it.
        await using var _ = (IAsyncDisposable)client;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await client.ConnectAsync(timeout.Token);
        var wasOn = device.State.MountPowerOn;

        var status = await client.ToggleMountPowerAsync(retryConfirmed: false, timeout.Token);

        Assert.Equal(OperationState.Succeeded, status.State);
        Assert.NotEqual(wasOn, device.State.MountPowerOn);
        // The store is looked up by the serial number and the MAC joined with a pipe, both read
        // from the client's snapshot after connecting.
        var identity = $"{client.Snapshot.DeviceInfo!.Value!.SerialNumber}|{client.Snapshot.Network!.Value!.Mac}";
        var record = await store.LoadAsync(identity);
        Assert.Equal((status.OperationId, OperationState.Succeeded), (record?.OperationId, record?.State));
    }

    [Fact]
    public async Task Usb_service_port_opens_a_pseudo_terminal_and_reads_the_device_identity()
    {
        await using var device = await TestSupport.StartDeviceAsync();
        var tty = Path.Combine(_directory, "ttyDDX");
        // socat bridges a pseudo-terminal to the stand-in's USB SERVICE port, as the cable would.
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={tty} tcp:127.0.0.1:{device.UsbPort}") { RedirectStandardError = true })!;
        try
        {
            // Polls up to 100 times at 50 ms, about five seconds, for socat to create the link. If
            // the link never appears, the loop ends and the steps below run anyway.
            for (var wait = 0; !File.Exists(tty) && wait < 100; wait++) await Task.Delay(50);
            var sessions = new UsbConfigurationDeviceSessionFactory(new WindowsUsbSerialConnectionFactory());
            await using var session = sessions.CreateUsb(tty);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            await session.ConnectAsync(timeout.Token);
            var info = await session.GetDeviceInfoAsync(timeout.Token);

            Assert.True(session.IsConnected);
            Assert.Equal(("QUAVANOR_DRARODEX", "DDX-SI-000001"), (info.ProductId, info.SerialNumber));
        }
        finally
        {
            // socat is killed in finally so it does not outlive a failed assertion.
            socat.Kill();
        }
    }
}
