/*
 * Runs FirmwareUpdateCoordinator end to end against a fresh DeviceStandIn per test. A USB
 * configuration workflow and a connected Ethernet service both reach that one device, and a
 * baseline is taken from the USB connection before the coordinator runs. Each test then checks the
 * coordinator's result and the Ethernet service's state afterwards. The one UsbPortAccessArbiter
 * goes to both the workflow and the coordinator, so they share port ownership. Tests use the
 * FirmwareTestKit key store and environment, which is why the class joins that collection.
 */
using DraroDex.StandIns;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using QuavaNor.DraroDex.FirmwareUpdate.Host;

namespace QuavaNor.DraroDex.Tests.FirmwareUpdate;

/// <summary>
/// The coordinator as the desktop builds it: the desktop's trust and launch providers, the real USB
/// configuration workflow over the device stand-in's USB SERVICE session, the real process client
/// launching the updater (its stand-in start flashing the STM32 bootloader stand-in) and the real
/// Ethernet connection service.
/// </summary>
[Collection(FirmwareTestKit.EnvironmentCollection)]
public sealed class FirmwareUpdateCoordinatorTests : IAsyncLifetime
{
    private const string Port = "COM7";
    /// <summary>
    /// Revision declared by the package in the end-to-end test and reported by the device once the
    /// new application boots, so the two can be compared.
    /// </summary>
    private const string NewRevision = "fedcba9876543210fedcba9876543210fedcba98";
    private readonly FirmwareTestKit _kit = FirmwareTestKit.Shared;
    private DeviceStandIn _device = null!;
    private readonly UsbPortAccessArbiter _arbiter = new();
    private UsbConfigurationWorkflow _usb = null!;
    private EthernetConnectionService _ethernet = null!;

    /// <summary>
    /// Order matters: the device must be listening before the workflow and the Ethernet service are
    /// built on its ports. Ethernet is connected up front so the tests can watch the update take it
    /// down and bring it back.
    /// </summary>
    public async Task InitializeAsync()
    {
        _device = await TestSupport.StartDeviceAsync();
        _usb = TestSupport.UsbWorkflow(_device.UsbPort, _arbiter);
        _ethernet = TestSupport.EthernetService(new MemorySettingsStore(new("127.0.0.1", _device.Port, true, false)));
        await _ethernet.InitializeAsync();
        await _ethernet.ConnectAsync();
    }

    public async Task DisposeAsync()
    {
        await _ethernet.DisposeAsync();
        await _usb.DisposeAsync();
        await _device.DisposeAsync();
    }

    [Fact]
    public async Task Coordinator_is_ready_only_with_an_installed_key_store_and_validates_signed_packages()
    {
        // `ready` is built while the kit's key store path is set, and `notReady` is built after
        // the variable points at a missing file, so the two coordinators see different stores.
        var ready = Coordinator();
        var package = await ready.ValidatePackageAsync(_kit.CreatePackage());
        Environment.SetEnvironmentVariable(ManufacturerKeyStore.EnvironmentVariable, Path.Combine(_kit.Directory, "absent.json"));
        var notReady = Coordinator(trust: new FirmwareTrustProvider());
        // Restores the kit's key store path at once, so later tests in the collection find the
        // installed store.
        Environment.SetEnvironmentVariable(ManufacturerKeyStore.EnvironmentVariable, _kit.KeyStorePath);

        Assert.True(ready.IsReady);
        Assert.Contains("1 trusted manufacturer key", ready.ReadinessMessage);
        Assert.Equal(FirmwareTestKit.KeyId, package.SigningKeyId);
        Assert.False(notReady.IsReady);
        Assert.Contains("not installed", notReady.ReadinessMessage);
        await Assert.ThrowsAsync<InvalidOperationException>(() => notReady.ValidatePackageAsync(_kit.CreatePackage()));
    }

    [Fact]
    public async Task Update_runs_end_to_end_and_verifies_the_new_firmware_over_usb_and_ethernet()
    {
        // RunAsync checks the device against this baseline again before it hands the port over.
        var baseline = FirmwareUpdateDeviceBaseline.From(await _usb.ConnectAsync(Port));
        var coordinator = Coordinator();
        var source = _kit.CreatePackage(firmwareVersion: "2.5.0", revision: NewRevision);
        var approval = (await coordinator.ValidatePackageAsync(source)).Approval;
        var guardTripped = false;
        // SyncProgress runs the callback on the reporting thread, so it sees the Ethernet
        // service's state at the moment each stage is reported.
        var progress = new FirmwareUpdaterProcessClientTests.SyncProgress(value =>
        {
            // Latches true if any report finds the Ethernet service marked as updating and
            // disconnected; the asserts then require both to be undone afterwards.
            guardTripped |= _ethernet.IsFirmwareUpdateInProgress && _ethernet.Status.State == EthernetConnectionState.Disconnected;
            // The booted application is the new firmware.
            if (value.State == FirmwareUpdateState.BootApplication) _device.SetFirmware("2.5.0", NewRevision);
        });

        var result = await coordinator.RunAsync(Port, source, approval, baseline, progress);

        Assert.True(result.Result.IsSuccess, result.Result.Message);
        Assert.Equal("2.5.0", result.ObservedFirmwareVersion);
        Assert.True(result.DeviceVersionVerified && result.DeviceIdentityVerified && result.ConfigurationPreserved);
        Assert.True(guardTripped);
        Assert.False(_ethernet.IsFirmwareUpdateInProgress);
        Assert.Equal(EthernetConnectionState.Connected, _ethernet.Status.State);
    }

    [Fact]
    public async Task Baseline_changed_after_confirmation_is_refused_before_the_port_is_handed_over()
    {
        var baseline = FirmwareUpdateDeviceBaseline.From(await _usb.ConnectAsync(Port));
        // Changes the network settings after the baseline was taken, so the device no longer
        // matches what was confirmed.
        await _usb.SaveNetworkAsync(new NetworkConfiguration("192.168.7.20", "255.255.255.0", "192.168.7.1", "192.168.7.1", 3491, "192.168.7.30", 3490));
        var source = _kit.CreatePackage();
        var states = new List<FirmwareUpdateState>();

        var result = await Coordinator().RunAsync(
            Port, source, await _kit.ApproveAsync(source), baseline, new FirmwareUpdaterProcessClientTests.SyncProgress(value => states.Add(value.State)));

        Assert.Equal(FirmwareUpdateOutcome.Failed, result.Result.Outcome);
        Assert.Contains("changed after confirmation", result.Result.Message);
        // No progress states means the updater never started, and Ethernet was never taken down.
        Assert.Empty(states);
        Assert.Equal(EthernetConnectionState.Connected, _ethernet.Status.State);
    }

    [Fact]
    public async Task Failed_flash_ends_failed_and_restores_the_operational_connection()
    {
        var baseline = FirmwareUpdateDeviceBaseline.From(await _usb.ConnectAsync(Port));
        var source = _kit.CreatePackage();

        var launch = FirmwareUpdaterProcessClientTests.StandInLaunch;
        // Appends --mcu-id 0419 to the usual launch so the updater's chip reports an unexpected
        // MCU and the flash fails.
        var result = await Coordinator(launch: new FixedLaunch(launch with { Arguments = [.. launch.Arguments, "--mcu-id", "0419"] })).RunAsync(Port, source, await _kit.ApproveAsync(source), baseline);

        Assert.Equal(FirmwareUpdateOutcome.Failed, result.Result.Outcome);
        Assert.Contains("Unexpected MCU", result.Result.Message);
        Assert.Null(result.ObservedFirmwareVersion);
        Assert.Equal(EthernetConnectionState.Connected, _ethernet.Status.State);
        Assert.False(_ethernet.IsFirmwareUpdateInProgress);
    }

    /// <summary>
    /// Every coordinator shares the _usb, _arbiter and _ethernet instances the tests inspect. Trust
    /// and launch can be swapped for a missing key store or a FixedLaunch, and the coordinator is
    /// given a 10-second TimeSpan.
    /// </summary>
    private FirmwareUpdateCoordinator Coordinator(IFirmwareTrustProvider? trust = null, IFirmwareUpdaterLaunchProvider? launch = null) => new(
        trust ?? new FirmwareTrustProvider(),
        launch ?? new FirmwareUpdaterLaunchProvider(),
        new FirmwareUpdaterProcessClient(),
        _usb,
        _arbiter,
        _ethernet,
        TimeSpan.FromSeconds(10));

    /// <summary>
    /// Always resolves to the launch it was given, in place of FirmwareUpdaterLaunchProvider.
    /// </summary>
    private sealed class FixedLaunch(FirmwareUpdaterLaunch launch) : IFirmwareUpdaterLaunchProvider
    {
        public FirmwareUpdaterLaunch? Resolve() => launch;
    }
}
