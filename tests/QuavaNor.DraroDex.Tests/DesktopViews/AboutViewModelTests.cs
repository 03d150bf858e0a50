/*
 * Drives AboutViewModel as the application composes it, over a DesktopHarness. One test checks the
 * device identity and the diagnostic support zip; the other runs a firmware update through the
 * real FirmwareUpdateCoordinator. CreateAbout wires the view model from the harness's connection,
 * USB workflow, port arbiter and Config view model. Small local fakes stand in for links, the
 * clipboard, package choice, the save location and confirmation dialogs. The collection attribute
 * keeps these tests from running in parallel with other tests in the same collection.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Desktop.ViewModels;
using QuavaNor.DraroDex.Diagnostics;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using QuavaNor.DraroDex.FirmwareUpdate.Host;
using QuavaNor.DraroDex.Tests.FirmwareUpdate;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

/// <summary>In the firmware collection: the update reads the key store and updater variables the kit sets.</summary>
[Collection(FirmwareTestKit.EnvironmentCollection)]
public sealed class AboutViewModelTests
{
    /// <summary>
    /// The About page shows the connected device's identity, and its diagnostics save a support
    /// package of the period's logs with the system information.
    /// </summary>
    [Fact]
    public async Task ShowsDeviceIdentityAndSavesDiagnosticPackage()
    {
        await using var desktop = await DesktopHarness.StartAsync();
        var logs = Directory.CreateDirectory(Path.Combine(desktop.Directory, "Logs")).FullName;
        // The log names use today's date from DateTime.Now in yyyyMMdd form, so the package period
        // includes them. app-20200101.log falls outside that period and must be left out of the
        // zip.
        var todaysLog = $"app-{DateTime.Now:yyyyMMdd}.log";
        await File.WriteAllTextAsync(Path.Combine(logs, todaysLog), "[INF] Started\n");
        // The errors log supplies the line that the preview must quote as the last logged problem.
        await File.WriteAllTextAsync(Path.Combine(logs, $"errors-{DateTime.Now:yyyyMMdd}.log"), "[ERR] Mount link lost\n");
        await File.WriteAllTextAsync(Path.Combine(logs, "app-20200101.log"), "[INF] long ago\n");
        var destination = new PackageDestination(Path.Combine(desktop.Directory, "support.zip"));
        var about = CreateAbout(desktop, logs, destination);

        await desktop.Main.InitializeAsync();
        // Identity arrives asynchronously after InitializeAsync, so the test waits for the LIVE
        // state before reading the serial number and firmware version.
        await TestSupport.WaitUntilAsync(() => about.DeviceDataState == "LIVE", "live device identity");
        Assert.Equal("DDX-SI-000001", about.SerialNumber);
        Assert.Equal("2.4.0", about.FirmwareVersion);

        about.Diagnostics.IsPackageDetailsExpanded = true;
        // Unlike RunAsync, this only awaits the command's current ExecutionTask and does not
        // execute it, so expanding the details is expected to have started the refresh.
        await about.Diagnostics.RefreshPackageDetailsCommand.ExecutionTask;
        Assert.Contains(todaysLog, about.Diagnostics.DiagnosticPackagePreview);
        Assert.Contains("Last logged problem: [ERR] Mount link lost", about.Diagnostics.DiagnosticPackagePreview);

        await DesktopHarness.RunAsync(about.Diagnostics.SaveDiagnosticPackageCommand);
        // The status text is the assertion message, so a failed save shows its reason.
        Assert.True(about.Diagnostics.HasSavedPackage, about.Diagnostics.DiagnosticPackageStatus);
        using var package = ZipFile.OpenRead(destination.Path);
        var names = package.Entries.Select(entry => entry.Name).ToArray();
        Assert.Contains(todaysLog, names);
        Assert.DoesNotContain("app-20200101.log", names);
        // Single requires exactly one system-information.txt entry in the zip.
        using var information = new StreamReader(package.Entries.Single(entry => entry.Name == "system-information.txt").Open());
        Assert.Contains("Firmware version: 2.4.0", await information.ReadToEndAsync());
    }

    /// <summary>
    /// A firmware update from the About page over a connected USB SERVICE port: the signed test
    /// package is chosen and validated, the desktop's coordinator hands the port to the updater (the
    /// worker's stand-in start flashing the bootloader stand-in), then verifies the device over USB
    /// and Ethernet.
    /// </summary>
    [Fact]
    public async Task FirmwareUpdateFromTheAboutPageSucceeds()
    {
        // CreatePackage builds a package with firmware version 2.5.0, which the About page must
        // then offer as the target version.
        var kit = FirmwareTestKit.Shared;
        await using var desktop = await DesktopHarness.StartAsync();
        var package = kit.CreatePackage(firmwareVersion: "2.5.0");
        // The zip destination is never used here. OnePackage hands back the built package when one
        // is chosen. RebootsIntoFlashedFirmware makes the device report 2.5.0 after a successful
        // run, so the version can be verified afterwards.
        var about = CreateAbout(desktop, desktop.Directory, new PackageDestination(Path.Combine(desktop.Directory, "unused.zip")),
            new OnePackage(package), processClient: new RebootsIntoFlashedFirmware(desktop, "2.5.0"));
        await desktop.Main.InitializeAsync();
        // Ethernet is connected first, then the USB service port through Config, because the
        // coordinator hands that port to the updater.
        await TestSupport.WaitUntilAsync(() => desktop.Connection.Status.State == EthernetConnectionState.Connected, "connected");
        await DesktopHarness.RunAsync(desktop.Config.ConnectServiceCommand);

        await DesktopHarness.RunAsync(about.ChooseFirmwarePackageCommand);
        Assert.True(about.IsFirmwareUpdateAvailable, about.FirmwareUpdateStatus);
        Assert.Equal("2.5.0", about.FirmwareUpdateTargetVersion);
        await DesktopHarness.RunAsync(about.StartFirmwareUpdaterCommand);

        // Assert.True is used with the update status as the message, so a mismatch prints the
        // status rather than only the guidance text.
        Assert.True(about.FirmwareRecoveryGuidance == "Firmware update completed and verified. Device running version 2.5.0.",
            about.FirmwareUpdateStatus);
        Assert.Equal(100, about.FirmwareUpdateProgress);
        // The connection service's in-progress flag must be cleared once the update has finished.
        Assert.False(desktop.Connection.IsFirmwareUpdateInProgress);
    }

    /// <summary>AboutViewModel as App composes it, with the real coordinator over the harness's services.</summary>
    internal static AboutViewModel CreateAbout(
        DesktopHarness desktop,
        string logDirectory,
        IDiagnosticPackageDestinationService destination,
        IFirmwarePackageSelectionService? packages = null,
        IFirmwareUpdateDialogService? dialogs = null,
        IFirmwareUpdaterProcessClient? processClient = null) =>
        new(
            desktop.Connection,
            AboutApplicationInformation.Create(typeof(AboutViewModel).Assembly),
            new NoLinks(),
            new WindowsLogFolderService(logDirectory),
            new NoClipboard(),
            destination,
            new DiagnosticSupportService(logDirectory),
            packages ?? new NoPackage(),
            dialogs ?? new Confirm(),
            new FirmwareUpdateCoordinator(
                new FirmwareTrustProvider(),
                new FirmwareUpdaterLaunchProvider(),
                processClient ?? new FirmwareUpdaterProcessClient(),
                desktop.Usb,
                desktop.PortArbiter,
                desktop.Connection),
            desktop.Config,
            NullLogger<AboutViewModel>.Instance);

    /// <summary>
    /// Returns the fixed path and ignores the suggested name, so the test knows where the zip
    /// lands. ShowInFolder does nothing.
    /// </summary>
    internal sealed class PackageDestination(string path) : IDiagnosticPackageDestinationService
    {
        public string Path { get; } = path;
        public string? SelectDestination(string suggestedFileName) => Path;
        public void ShowInFolder(string filePath) { }
    }

    /// <summary>
    /// Approves every start, so no dialog blocks the update.
    /// </summary>
    internal sealed class Confirm : IFirmwareUpdateDialogService
    {
        public bool ConfirmStart(FirmwareUpdateConfirmation confirmation) => true;
    }

    private sealed class OnePackage(FirmwarePackageSource source) : IFirmwarePackageSelectionService
    {
        public FirmwarePackageSource? SelectPackage() => source;
    }

    /// <summary>
    /// The real process client; once the updater has flashed the chip stand-in, the device stand-in
    /// starts reporting the flashed firmware, as the device does after its restart.
    /// </summary>
    private sealed class RebootsIntoFlashedFirmware(DesktopHarness desktop, string version) : IFirmwareUpdaterProcessClient
    {
        public async Task<FirmwareUpdateResult> RunAsync(
            FirmwareUpdaterLaunch launch, FirmwareUpdaterProcessRequest request,
            IProgress<FirmwareUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            // Delegates to a fresh real FirmwareUpdaterProcessClient. The device's firmware is
            // switched only on success, so a failed run leaves the old version reported.
            var result = await new FirmwareUpdaterProcessClient().RunAsync(launch, request, progress, cancellationToken);
            if (result.IsSuccess) desktop.Device.SetFirmware(version, FirmwareTestKit.Revision);
            return result;
        }
    }

    /// <summary>
    /// Returns null, the result the page gets when no package is chosen.
    /// </summary>
    private sealed class NoPackage : IFirmwarePackageSelectionService
    {
        public FirmwarePackageSource? SelectPackage() => null;
    }

    private sealed class NoLinks : IExternalLinkService
    {
        public void Open(Uri uri) { }
    }

    private sealed class NoClipboard : IClipboardService
    {
        public void SetText(string value) { }
    }
}
