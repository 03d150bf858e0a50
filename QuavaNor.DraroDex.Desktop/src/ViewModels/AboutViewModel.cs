/*
 * Backs an About page: it shows application and device identity, opens the product website and
 * support email, and drives an operator-confirmed update of signed firmware. Device fields follow
 * the Ethernet service's snapshot events, which are marshalled onto the captured UI context.
 * Firmware availability and status follow ConfigViewModel property changes. A firmware update runs
 * in three steps. Choosing a package validates it through the coordinator and stores it. Starting
 * the update captures a device baseline (except in recovery mode), asks the operator to confirm,
 * revalidates the approved bytes and then hands the port to the coordinator's run. The
 * cancellation source is shared with the cancel command and with DisposeAsync, which cancels and
 * then awaits the running update.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Diagnostics;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using QuavaNor.DraroDex.FirmwareUpdate.Host;
using Microsoft.Extensions.Logging;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

public sealed class AboutViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private readonly IEthernetConnectionService _ethernetConnection;
    private readonly AboutApplicationInformation _application;
    private readonly IExternalLinkService _externalLinks;
    private readonly IFirmwarePackageSelectionService _firmwarePackageSelection;
    private readonly IFirmwareUpdateDialogService _firmwareUpdateDialog;
    private readonly IFirmwareUpdateCoordinator _firmwareUpdateCoordinator;
    private readonly ConfigViewModel _config;
    private readonly ILogger<AboutViewModel> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Captured on the constructing thread. When it is null, snapshot updates run inline on
    /// whatever thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private AboutDeviceInformation _deviceInformation;
    private string _aboutLinkStatus = string.Empty;
    private FirmwarePackageSource? _firmwarePackageSource;
    private FirmwarePackage? _firmwarePackage;
    /// <summary>
    /// Non-null only from confirmation until the finally block of StartFirmwareUpdaterAsync. Both
    /// the cancel command and DisposeAsync read it.
    /// </summary>
    private CancellationTokenSource? _firmwareUpdateCancellation;
    private string _firmwareUpdateStatus;
    private double _firmwareUpdateProgress;
    private bool _isFirmwareUpdateRunning;
    private bool _isRecoveryMode;
    private string _firmwareUpdateTargetVersion = "No signed package selected";
    /// <summary>
    /// The recovery warning set after a failed update is compared by exact text in
    /// ChooseFirmwarePackageAsync, so the two strings must stay identical.
    /// </summary>
    private string _firmwareRecoveryGuidance = "If an update is interrupted after erase, reconnect USB and retry the complete signed package.";
    private bool _disposed;

    public AboutViewModel(
        IEthernetConnectionService ethernetConnection,
        AboutApplicationInformation application,
        IExternalLinkService externalLinks,
        ILogFolderService logFolder,
        IClipboardService clipboard,
        IDiagnosticPackageDestinationService packageDestination,
        IDiagnosticSupportService diagnosticSupport,
        IFirmwarePackageSelectionService firmwarePackageSelection,
        IFirmwareUpdateDialogService firmwareUpdateDialog,
        IFirmwareUpdateCoordinator firmwareUpdateCoordinator,
        ConfigViewModel config,
        ILogger<AboutViewModel> logger,
        TimeProvider? timeProvider = null)
    {
        _ethernetConnection = ethernetConnection;
        _application = application;
        _externalLinks = externalLinks;
        _firmwarePackageSelection = firmwarePackageSelection;
        _firmwareUpdateDialog = firmwareUpdateDialog;
        _firmwareUpdateCoordinator = firmwareUpdateCoordinator;
        _config = config;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The initial device fields come from the current snapshot. After that, only ApplySnapshot
        // replaces them.
        _deviceInformation = AboutDeviceInformation.FromSnapshot(_ethernetConnection.Snapshot);
        _firmwareUpdateStatus = _firmwareUpdateCoordinator.ReadinessMessage;
        OpenProductWebsiteCommand = new AsyncCommand(OpenProductWebsiteAsync);
        EmailSupportCommand = new AsyncCommand(EmailSupportAsync);
        // Both delegates rebuild the text on every call, so diagnostics always reflect the latest
        // snapshot. The second delegate passes forSupport and gets the unredacted text with
        // network details.
        Diagnostics = new DiagnosticSupportViewModel(
            logFolder,
            clipboard,
            packageDestination,
            diagnosticSupport,
            () => BuildSystemInformation(),
            () => BuildSystemInformation(forSupport: true),
            logger,
            _timeProvider);
        // The CanExecute predicates are re-evaluated only when RaiseCanExecuteChanged is called,
        // which is why every setter and handler that affects them raises it explicitly.
        ChooseFirmwarePackageCommand = new AsyncCommand(
            ChooseFirmwarePackageAsync,
            () => !IsFirmwareUpdateRunning);
        StartFirmwareUpdaterCommand = new AsyncCommand(
            StartFirmwareUpdaterAsync,
            () => IsFirmwareUpdateAvailable);
        CancelFirmwareUpdateCommand = new AsyncCommand(
            CancelFirmwareUpdateAsync,
            () => IsFirmwareUpdateRunning);
        // Both subscriptions are removed in DisposeAsync. Until then, the publishers hold a
        // reference to this instance through the handlers.
        _ethernetConnection.SnapshotChanged += OnSnapshotChanged;
        _config.PropertyChanged += OnConfigPropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ApplicationVersion => _application.ApplicationVersion;

    public string Runtime => _application.Runtime;

    public string OperatingSystem => _application.OperatingSystem;

    public string Architecture => _application.Architecture;

    public string ProductWebsite => _application.ProductWebsite;

    public string SupportEmail => _application.SupportEmail;

    public string AboutLinkStatus
    {
        get => _aboutLinkStatus;
        private set => Set(ref _aboutLinkStatus, value);
    }

    public string Model => _deviceInformation.Model;

    public string SerialNumber => _deviceInformation.SerialNumber;

    public string HardwareRevision => _deviceInformation.HardwareRevision;

    public string FirmwareVersion => _deviceInformation.FirmwareVersion;

    public string ProtocolVersion => _deviceInformation.ProtocolVersion;

    public string MountVariant => _deviceInformation.MountVariant;

    public string DeviceDataState => StateText(_deviceInformation.IdentityState);

    public string MountDataState => StateText(_deviceInformation.MountState);

    public DiagnosticSupportViewModel Diagnostics { get; }

    /// <summary>Shared USB configuration and diagnostic status.</summary>
    public ConfigViewModel Config => _config;

    public bool IsConnected => _config.IsConnected;

    public string SelectedFirmwarePort => _config.FirmwareUpdatePort;

    /// <summary>
    /// Example when connected: "SERVICE connected · &lt;product&gt; · serial &lt;serial&gt; ·
    /// &lt;port&gt;", built from the current ConfigViewModel values.
    /// </summary>
    public string FirmwareServiceStatus =>
        _config.IsConnected
            ? $"SERVICE connected · {_config.Product} · serial {_config.SerialNumber} · {_config.ConnectedServicePort}"
            : "SERVICE not connected · connect to verify the selected COM port.";

    public string FirmwareUpdateAvailability =>
        _firmwareUpdateCoordinator.IsReady ? "SIGNED PACKAGES ONLY" : "KEY STORE REQUIRED";

    /// <summary>
    /// Prefers the version reported over the live USB connection. When disconnected, it falls back
    /// to the snapshot-derived FirmwareVersion.
    /// </summary>
    public string FirmwareUpdateCurrentVersion =>
        _config.IsConnected ? _config.Firmware : FirmwareVersion;

    public string FirmwareUpdateTargetVersion
    {
        get => _firmwareUpdateTargetVersion;
        private set => Set(ref _firmwareUpdateTargetVersion, value);
    }

    public string FirmwareUpdateStatus
    {
        get => _firmwareUpdateStatus;
        private set => Set(ref _firmwareUpdateStatus, value);
    }

    public string FirmwareRecoveryGuidance
    {
        get => _firmwareRecoveryGuidance;
        private set => Set(ref _firmwareRecoveryGuidance, value);
    }

    public double FirmwareUpdateProgress
    {
        get => _firmwareUpdateProgress;
        private set => Set(ref _firmwareUpdateProgress, value);
    }

    public bool IsFirmwareUpdateRunning
    {
        get => _isFirmwareUpdateRunning;
        // Dependent properties and all three commands are refreshed only when the value actually
        // changes, because Set returns false for a repeated value.
        private set
        {
            if (Set(ref _isFirmwareUpdateRunning, value))
            {
                OnPropertyChanged(nameof(IsFirmwareUpdateAvailable));
                OnPropertyChanged(nameof(IsFirmwarePackageSelectionAvailable));
                OnPropertyChanged(nameof(CanSelectRecoveryMode));
                ChooseFirmwarePackageCommand.RaiseCanExecuteChanged();
                StartFirmwareUpdaterCommand.RaiseCanExecuteChanged();
                CancelFirmwareUpdateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRecoveryMode
    {
        get => _isRecoveryMode;
        // Public so the view can bind it. Changing it can enable or disable the start command,
        // since recovery mode substitutes for a live connection.
        set
        {
            if (Set(ref _isRecoveryMode, value))
            {
                OnPropertyChanged(nameof(IsFirmwareUpdateAvailable));
                StartFirmwareUpdaterCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Recovery can only be chosen while disconnected and idle. OnConfigPropertyChanged also clears
    /// it as soon as a connection appears.
    /// </summary>
    public bool CanSelectRecoveryMode => !_config.IsConnected && !IsFirmwareUpdateRunning;

    public bool IsFirmwarePackageSelectionAvailable => !IsFirmwareUpdateRunning;

    /// <summary>
    /// Every condition must hold. For example, a validated package with a ready coordinator is
    /// still unavailable if the device is disconnected and recovery mode is off, or if no firmware
    /// port is selected.
    /// </summary>
    public bool IsFirmwareUpdateAvailable =>
        !IsFirmwareUpdateRunning
        && _firmwareUpdateCoordinator.IsReady
        && _firmwarePackageSource is not null
        && _firmwarePackage is not null
        && !_config.IsBusy
        && (_config.IsConnected || IsRecoveryMode)
        && !string.IsNullOrWhiteSpace(SelectedFirmwarePort);

    public AsyncCommand OpenProductWebsiteCommand { get; }

    public AsyncCommand EmailSupportCommand { get; }

    public AsyncCommand ChooseFirmwarePackageCommand { get; }

    public AsyncCommand StartFirmwareUpdaterCommand { get; }

    public AsyncCommand CancelFirmwareUpdateCommand { get; }

    /// <summary>
    /// Repeated calls return immediately. Handlers are detached first so no further snapshot or
    /// config updates reach a disposed page. Any running update is then cancelled and awaited, with
    /// continuations resumed on the captured context.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _ethernetConnection.SnapshotChanged -= OnSnapshotChanged;
        _config.PropertyChanged -= OnConfigPropertyChanged;

        var cancellation = _firmwareUpdateCancellation;
        if (cancellation is not null)
        {
            await cancellation.CancelAsync().ConfigureAwait(true);
        }

        try
        {
            // If the awaited execution ends with OperationCanceledException after this method
            // requested cancellation, the exception is absorbed. Any other exception propagates to
            // the caller of DisposeAsync.
            await StartFirmwareUpdaterCommand.ExecutionTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellation?.IsCancellationRequested == true)
        {
            // Page shutdown intentionally stops an in-progress operator-confirmed update.
        }
    }

    private Task OpenProductWebsiteAsync()
    {
        return OpenExternalLinkAsync(
            new Uri(ProductWebsite, UriKind.Absolute),
            "Could not open the product website. Copy the address above into a browser.",
            "Could not open product website");
    }

    private Task EmailSupportAsync()
    {
        return OpenExternalLinkAsync(
            new Uri($"mailto:{SupportEmail}", UriKind.Absolute),
            "Could not open an email app. Copy the support address above instead.",
            "Could not open support email");
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. On success it clears any earlier failure
    /// text; on failure it shows the operator message and logs the exception with the target URI.
    /// </summary>
    private Task OpenExternalLinkAsync(
        Uri uri,
        string failureMessage,
        string logMessage)
    {
        try
        {
            _externalLinks.Open(uri);
            AboutLinkStatus = string.Empty;
        }
        catch (Exception exception)
        {
            AboutLinkStatus = failureMessage;
            _logger.LogError(exception, "{Message}. Target={Target}", logMessage, uri);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null selection means the operator dismissed the picker, and the current package and status
    /// are left untouched.
    /// </summary>
    private async Task ChooseFirmwarePackageAsync()
    {
        var source = _firmwarePackageSelection.SelectPackage();
        if (source is null)
        {
            return;
        }

        FirmwareUpdateProgress = 0;
        // Clears old guidance but keeps the recovery warning from a failed update, so the operator
        // still sees it while picking a package to retry.
        if (FirmwareRecoveryGuidance != "The firmware may be incomplete. Reconnect USB, select recovery mode and retry the complete, signed package. Do not disconnect power or USB during recovery.")
        {
            FirmwareRecoveryGuidance = string.Empty;
        }
        try
        {
            FirmwareUpdateStatus = "Validating package signature and application compatibility…";
            // Source and package are stored only after validation succeeds, so the start command
            // can never use an unvalidated package.
            var package = await _firmwareUpdateCoordinator.ValidatePackageAsync(source).ConfigureAwait(true);
            _firmwarePackageSource = source;
            _firmwarePackage = package;
            FirmwareUpdateTargetVersion = package.FirmwareVersion;
            // Both slices need at least 12 characters. A shorter value throws, the exception is
            // caught below and the package is rejected like any other validation failure.
            var revision = package.SourceRevision[..12];
            var checksum = package.ImageSha256[..12];
            var compatibility = package.MinimumApplicationVersion is null
                ? string.Empty
                : $" Requires app {package.MinimumApplicationVersion} or later.";
            FirmwareUpdateStatus = $"Signed package validated · target {package.FirmwareVersion} · revision {revision} · SHA-256 {checksum}… · key {package.SigningKeyId}.{compatibility}";
            OnPropertyChanged(nameof(IsFirmwareUpdateAvailable));
            StartFirmwareUpdaterCommand.RaiseCanExecuteChanged();
        }
        catch (Exception exception)
        {
            // Both fields are cleared together so a rejected selection cannot leave an earlier,
            // still-valid package enabled for flashing.
            _firmwarePackageSource = null;
            _firmwarePackage = null;
            FirmwareUpdateTargetVersion = "No valid signed package selected";
            FirmwareUpdateStatus = $"Package rejected before COM: {exception.Message}";
            OnPropertyChanged(nameof(IsFirmwareUpdateAvailable));
            StartFirmwareUpdaterCommand.RaiseCanExecuteChanged();
            _logger.LogWarning(exception, "Firmware package validation failed before COM acquisition");
        }
    }

    /// <summary>
    /// Copies the package, source and port into locals first, so later property changes cannot
    /// alter what is confirmed, revalidated and flashed during this run.
    /// </summary>
    private async Task StartFirmwareUpdaterAsync()
    {
        var source = _firmwarePackageSource;
        var package = _firmwarePackage;
        var port = SelectedFirmwarePort;
        if (source is null || package is null || string.IsNullOrWhiteSpace(port))
        {
            return;
        }

        var approval = package.Approval;
        if (!_config.IsConnected && !IsRecoveryMode)
        {
            FirmwareUpdateStatus = "Connect USB SERVICE to verify the device, or explicitly select recovery mode.";
            return;
        }

        FirmwareUpdateDeviceBaseline? preUpdateBaseline = null;
        // Outside recovery mode, the device baseline is read fresh from the selected port. If
        // reading it fails, the update stops before the confirmation dialog is shown.
        if (!IsRecoveryMode)
        {
            try
            {
                // Confirm against a fresh hardware identity and EEPROM-backed baseline, not
                // a startup snapshot or lazily-populated status card.
                FirmwareUpdateStatus = "Refreshing device identity and EEPROM-backed configuration…";
                preUpdateBaseline = FirmwareUpdateDeviceBaseline.From(
                    await _config.CaptureFirmwareUpdateBaselineAsync(port).ConfigureAwait(true));
            }
            catch (Exception exception)
            {
                FirmwareUpdateStatus = $"Pre-update device verification failed: {exception.Message}";
                _logger.LogWarning(exception, "Firmware update preflight failed before confirmation");
                return;
            }
        }

        // The dialog shows the current version, the package approval, the port, the recovery flag
        // and the baseline. The baseline is null in recovery mode.
        var confirmation = new FirmwareUpdateConfirmation(
            FirmwareUpdateCurrentVersion,
            approval,
            port,
            IsRecoveryMode,
            preUpdateBaseline);
        if (!_firmwareUpdateDialog.ConfirmStart(confirmation))
        {
            FirmwareUpdateStatus = "Firmware update was not started.";
            return;
        }

        // Any previous source is disposed before replacement. The running flags are set before the
        // first await below, so the choose and start commands disable immediately.
        _firmwareUpdateCancellation?.Dispose();
        _firmwareUpdateCancellation = new CancellationTokenSource();
        IsFirmwareUpdateRunning = true;
        _config.SetFirmwareUpdaterRunning(true);
        FirmwareRecoveryGuidance = "Do not disconnect power or USB while the update is running.";
        FirmwareUpdateProgress = 0;
        // Defaults to false, so an early return or exception before RunAsync returns restores
        // device access in the finally block.
        var quarantineDeviceAccess = false;
        try
        {
            try
            {
                // Confirmation can remain open indefinitely. Re-authenticate the exact
                // approved bytes immediately before releasing the shared USB connection.
                FirmwareUpdateStatus = "Revalidating the exact approved package before releasing USB SERVICE…";
                // Returning from inside this try still goes through the outer finally, which
                // resets the running state and restores the USB service.
                await _firmwareUpdateCoordinator
                    .ValidateApprovedPackageAsync(source, approval, _firmwareUpdateCancellation.Token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                FirmwareUpdateStatus = "Firmware update was cancelled before COM handoff.";
                FirmwareRecoveryGuidance = string.Empty;
                return;
            }
            catch (Exception exception)
            {
                FirmwareUpdateStatus = $"Approved package changed; update blocked before COM: {exception.Message}";
                FirmwareRecoveryGuidance = string.Empty;
                _logger.LogWarning(exception, "Approved firmware package changed before updater start");
                return;
            }

            FirmwareUpdateStatus = "Starting separate Firmware Updater process…";

            // Progress<T> captures the current synchronization context when it is constructed, so
            // UpdateFirmwareProgress runs on the UI thread here.
            var progress = new Progress<FirmwareUpdateProgress>(UpdateFirmwareProgress);
            var coordinatorResult = await _firmwareUpdateCoordinator.RunAsync(
                port,
                source,
                approval,
                preUpdateBaseline,
                progress,
                _firmwareUpdateCancellation.Token).ConfigureAwait(true);
            // Taken from the coordinator so the finally block can keep device access blocked when
            // the result demands it.
            quarantineDeviceAccess = coordinatorResult.DeviceAccessMustRemainQuarantined;
            FirmwareUpdateStatus = coordinatorResult.Result.Message;
            // Success needs both a Completed outcome and a verified device version. A Completed
            // outcome alone falls to the else branch.
            if (coordinatorResult.Result.Outcome == FirmwareUpdateOutcome.Completed &&
                coordinatorResult.DeviceVersionVerified)
            {
                FirmwareUpdateProgress = 100;
                FirmwareRecoveryGuidance = $"Firmware update completed and verified. Device running version {coordinatorResult.ObservedFirmwareVersion}.";
            }
            else
            {
                // This exact text is what ChooseFirmwarePackageAsync preserves when a new package
                // is chosen.
                FirmwareRecoveryGuidance = coordinatorResult.Result.RequiresRecovery
                    ? "The firmware may be incomplete. Reconnect USB, select recovery mode and retry the complete, signed package. Do not disconnect power or USB during recovery."
                    : string.Empty;
            }
        }
        catch (Exception exception)
        {
            FirmwareUpdateStatus = $"Firmware update coordination failed: {exception.Message}";
            _logger.LogError(exception, "Firmware update coordination failed");
        }
        finally
        {
            // Restores device access and connection services only after updater access ends.
            _config.SetFirmwareUpdaterRunning(quarantineDeviceAccess);
            _config.SynchronizeServiceStateAfterFirmwareUpdate();
            IsFirmwareUpdateRunning = false;
            // Recovery mode is cleared after every attempt, so each recovery run has to be
            // selected explicitly again.
            IsRecoveryMode = false;
            var cancellation = _firmwareUpdateCancellation;
            // The field is nulled before disposal so the cancel command and DisposeAsync never see
            // a disposed source.
            _firmwareUpdateCancellation = null;
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Only requests cancellation; the run stops when the coordinator call returns. The command is
    /// enabled only while an update is running.
    /// </summary>
    private Task CancelFirmwareUpdateAsync()
    {
        _firmwareUpdateCancellation?.Cancel();
        FirmwareUpdateStatus = "Cancellation requested. Waiting for the updater to stop safely…";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Supplied detail text wins over the stage text. Example: 49,152 of 65,536 bytes gives 75.
    /// When TotalBytes is zero or less, the bar keeps its previous value and no division occurs.
    /// </summary>
    private void UpdateFirmwareProgress(FirmwareUpdateProgress progress)
    {
        FirmwareUpdateStatus = progress.Detail ?? StageText(progress.State);
        if (progress.TotalBytes > 0)
        {
            FirmwareUpdateProgress = Math.Clamp(progress.CompletedBytes * 100.0 / progress.TotalBytes, 0, 100);
        }
    }

    /// <summary>
    /// The default call produces redacted text with no network section. With forSupport it adds
    /// endpoint, state, mount address and quality, and skips redaction.
    /// </summary>
    private string BuildSystemInformation(bool forSupport = false)
    {
        var snapshot = _ethernetConnection.Snapshot;
        // Mount IP and port prefer the configuration snapshot and fall back to the mount's
        // transport target. Quality falls back the same way and reads "Unavailable" when both are
        // absent.
        AboutSupportNetworkInformation? network = forSupport
            ? new AboutSupportNetworkInformation(
                _ethernetConnection.Status.Endpoint,
                _ethernetConnection.Status.State.ToString(),
                snapshot.Configuration?.Value?.MountIp
                    ?? snapshot.Mount?.Value?.Transport.TargetIp,
                snapshot.Configuration?.Value?.MountPort
                    ?? snapshot.Mount?.Value?.Transport.TargetPort,
                (snapshot.Configuration?.Quality
                    ?? snapshot.Mount?.Quality)?.ToString() ?? "Unavailable")
            : null;
        var information = AboutSystemInformation.Build(
            new AboutRuntimeInformation(
                ApplicationVersion,
                Runtime,
                OperatingSystem,
                Architecture),
            AboutDeviceInformation.FromSnapshot(snapshot),
            _timeProvider.GetUtcNow(),
            network);
        return forSupport
            ? information
            : SensitiveDataRedactor.Redact(information);
    }

    /// <summary>
    /// The event may be raised on any thread, so applying the snapshot goes through PostToUi.
    /// </summary>
    private void OnSnapshotChanged(object? sender, DeviceSnapshot snapshot)
    {
        PostToUi(() => ApplySnapshot(snapshot));
    }

    /// <summary>
    /// Only listed properties matter. Any of them changes the port, connection state, status text
    /// or versions this page derives from the config.
    /// </summary>
    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is not (
            nameof(ConfigViewModel.SelectedPort) or
            nameof(ConfigViewModel.SerialNumber) or
            nameof(ConfigViewModel.ConnectedServicePort) or
            nameof(ConfigViewModel.IsConnected) or
            nameof(ConfigViewModel.IsBusy) or
            nameof(ConfigViewModel.ServiceStatus) or
            nameof(ConfigViewModel.Product) or
            nameof(ConfigViewModel.Firmware)))
        {
            return;
        }

        // A new connection makes recovery mode unnecessary, so it is switched off and the normal
        // baseline-verified path applies.
        if (args.PropertyName == nameof(ConfigViewModel.IsConnected) && _config.IsConnected)
        {
            IsRecoveryMode = false;
        }

        OnPropertyChanged(nameof(SelectedFirmwarePort));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanSelectRecoveryMode));
        OnPropertyChanged(nameof(FirmwareServiceStatus));
        OnPropertyChanged(nameof(FirmwareUpdateCurrentVersion));
        OnPropertyChanged(nameof(IsFirmwareUpdateAvailable));
        StartFirmwareUpdaterCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// When the new information equals the current one under its == operator, nothing is raised.
    /// Otherwise, cached diagnostic details are invalidated and every device-derived property is
    /// refreshed.
    /// </summary>
    private void ApplySnapshot(DeviceSnapshot snapshot)
    {
        var information = AboutDeviceInformation.FromSnapshot(snapshot);
        if (information == _deviceInformation)
        {
            return;
        }

        _deviceInformation = information;
        Diagnostics.InvalidateDetails();
        OnPropertyChanged(nameof(Model));
        OnPropertyChanged(nameof(SerialNumber));
        OnPropertyChanged(nameof(HardwareRevision));
        OnPropertyChanged(nameof(FirmwareVersion));
        OnPropertyChanged(nameof(ProtocolVersion));
        OnPropertyChanged(nameof(MountVariant));
        OnPropertyChanged(nameof(DeviceDataState));
        OnPropertyChanged(nameof(MountDataState));
        OnPropertyChanged(nameof(FirmwareUpdateCurrentVersion));
    }

    private void PostToUi(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }

        // Post queues the action asynchronously, so a snapshot may be applied after the event
        // handler has already returned.
        _uiContext.Post(_ => action(), null);
    }

    /// <summary>
    /// Returns true only when the value changed, which lets callers raise dependent notifications
    /// just once per real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Any state other than Live or Stale, including values this switch does not list, shows as
    /// UNAVAILABLE.
    /// </summary>
    private static string StateText(AboutDataState state) => state switch
    {
        AboutDataState.Live => "LIVE",
        AboutDataState.Stale => "STALE",
        _ => "UNAVAILABLE"
    };

    /// <summary>
    /// Used only when a progress report has no detail text. States not listed here display as a
    /// failure.
    /// </summary>
    private static string StageText(FirmwareUpdateState state) => state switch
    {
        FirmwareUpdateState.ValidatePackage => "Validating signed package…",
        FirmwareUpdateState.AcquirePort => "Acquiring exclusive serial port…",
        FirmwareUpdateState.EnterRomBootloader => "Entering STM32 ROM bootloader…",
        FirmwareUpdateState.IdentifyMcu => "Identifying MCU…",
        FirmwareUpdateState.EraseInternalFlash => "Erasing STM32 internal Flash…",
        FirmwareUpdateState.Program => "Programming firmware…",
        FirmwareUpdateState.ReadBack => "Reading the complete image back…",
        FirmwareUpdateState.Verify => "Verifying Flash SHA-256…",
        FirmwareUpdateState.BootApplication => "Booting application firmware…",
        FirmwareUpdateState.Completed => "Firmware programming completed.",
        FirmwareUpdateState.Cancelled => "Firmware update cancelled.",
        FirmwareUpdateState.Recovery => "Recovery required.",
        _ => "Firmware update failed."
    };
}
