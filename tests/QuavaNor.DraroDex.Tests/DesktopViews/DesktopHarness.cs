/*
 * StartAsync builds the services in dependency order. First comes a settings file in a fresh temp
 * directory, then the Ethernet connection service over it, a telemetry feed and export controller,
 * and the USB workflow with the shared port arbiter. Last come ConfigViewModel and MainViewModel,
 * which takes Config. The single EthernetConnectionService fills several constructor parameters of
 * each view model. DisposeAsync tears everything down and deletes the directory. RunAsync is how
 * the tests run a command and wait for it.
 */
using DraroDex.StandIns;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Desktop.ViewModels;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

/// <summary>
/// The desktop's view models over the real services, joined as App.ConfigureServices joins them,
/// against the device stand-in on 127.0.0.1. The USB SERVICE port is reached over the stand-in's
/// loopback USB port instead of a COM port. View models are built without a UI context, so their
/// UI posts run inline.
/// </summary>
internal sealed class DesktopHarness : IAsyncDisposable
{
    /// <summary>
    /// This is the only name StandInPorts lists, so ConfigViewModel selects it and the tests
    /// compare against it.
    /// </summary>
    public const string ServicePort = "standin-usb";

    private DesktopHarness(DeviceStandIn device, string directory)
    {
        Device = device;
        Directory = directory;
    }

    public DeviceStandIn Device { get; }
    public string Directory { get; }
    /// <summary>
    /// The null! properties are set in StartAsync before the harness is returned; the constructor
    /// takes only the device and the directory.
    /// </summary>
    public EthernetConnectionService Connection { get; private set; } = null!;
    public UsbConfigurationWorkflow Usb { get; private set; } = null!;
    /// <summary>
    /// One arbiter is shared by the USB workflow and, in AboutViewModelTests, by the firmware
    /// coordinator.
    /// </summary>
    public UsbPortAccessArbiter PortArbiter { get; } = new();
    public OperationalTelemetryExportController Export { get; private set; } = null!;
    public ConfigViewModel Config { get; private set; } = null!;
    public MainViewModel Main { get; private set; } = null!;
    public ConfirmingDialogs Dialogs { get; } = new();

    /// <summary>
    /// With withAddress the stored settings point at the stand-in (connect automatically), as after
    /// a first setup; without, the application starts with no device address.
    /// </summary>
    public static async Task<DesktopHarness> StartAsync(bool withAddress = true)
    {
        // Clears the context on the calling thread, so the view models built below capture none.
        SynchronizationContext.SetSynchronizationContext(null);
        var device = await TestSupport.StartDeviceAsync();
        var directory = System.IO.Directory.CreateTempSubdirectory("deskui-").FullName;
        var harness = new DesktopHarness(device, directory);
        var settings = new JsonApplicationSettingsStore(Path.Combine(directory, "settings.json"));
        // Without withAddress nothing is saved, so the connection service starts with no device
        // address.
        if (withAddress) await settings.SaveAsync(new ApplicationConnectionSettings("127.0.0.1", device.Port, true, true));
        var clock = TimeProvider.System;
        harness.Connection = TestSupport.EthernetService(settings, Path.Combine(directory, "power-operations.json"));
        var feed = new OperationalTelemetryFeed(harness.Connection, clock);
        // The defaults place telemetry output inside the temp directory. They serve both as the
        // store's defaults and as the controller's defaults.
        var exportDefaults = OperationalTelemetryExportSettings.CreateDefault(Path.Combine(directory, "telemetry"));
        harness.Export = new OperationalTelemetryExportController(
            feed,
            new JsonOperationalTelemetryExportSettingsStore(exportDefaults, Path.Combine(directory, "telemetry-export-settings.json")),
            exportDefaults);
        harness.Usb = TestSupport.UsbWorkflow(device.UsbPort, harness.PortArbiter);
        var connection = harness.Connection;
        harness.Config = new ConfigViewModel(
            harness.Usb, new StandInPorts(), connection, connection, connection, connection, connection,
            new DataExportViewModel(harness.Export, new NoPlatform(), NullLogger<DataExportViewModel>.Instance),
            NullLogger<ConfigViewModel>.Instance);
        harness.Main = new MainViewModel(
            harness.Config, connection, connection, connection, harness.Dialogs, NullLogger<MainViewModel>.Instance);
        return harness;
    }

    /// <summary>
    /// CanExecute is asserted first, so a disabled command fails the test instead of doing nothing.
    /// WaitAsync throws TimeoutException after 30 seconds.
    /// </summary>
    public static async Task RunAsync(AsyncCommand command)
    {
        Assert.True(command.CanExecute(null), "command can execute");
        command.Execute(null);
        await command.ExecutionTask.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Main is disposed first, since it holds Config and the connection. The device is disposed
    /// after every service that talks to it. An IOException while deleting the directory is
    /// ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Main.DisposeAsync();
        await Export.DisposeAsync();
        await Usb.DisposeAsync();
        await Connection.DisposeAsync();
        await Device.DisposeAsync();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }

    /// <summary>
    /// Approves every power prompt, whether for a new operation or a retry.
    /// </summary>
    internal sealed class ConfirmingDialogs : IPowerToggleDialogService
    {
        public bool ConfirmNewOperation(bool desiredOn) => true;
        public bool ConfirmRetry(uint operationId) => true;
    }

    private sealed class StandInPorts : IServicePortCatalog
    {
        public IReadOnlyList<string> GetPortNames() => [ServicePort];
    }

    private sealed class NoPlatform : IDataExportPlatformService
    {
        public void CopyText(string value) { }
        public string? SelectOutputFile(string currentPath, string extension, string filter, string title) => null;
        public string? SelectOutputDirectory(string currentPath, string title) => null;
        public void OpenDirectory(string directory) { }
        /// <summary>
        /// Turns an error the page would show into an exception, so the error surfaces in the test.
        /// </summary>
        public void ShowError(string message, Exception exception) => throw new InvalidOperationException(message, exception);
    }

}
