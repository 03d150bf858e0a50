/*
 * Holds the editable text and flags of the Configuration page, turns them into calls on the USB
 * SERVICE workflow and the Ethernet operations, and reports each outcome as a status string. Two
 * busy flags gate the commands. One covers SERVICE actions and is also set while the firmware
 * updater holds the port. The other is shared by all Ethernet actions, so only one of them runs at
 * a time. Events from the workflow and the Ethernet service may arrive on other threads, so they
 * are posted to the captured UI context before any state changes. Device setting fields refill
 * only when a fresh configuration brings a new revision.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>
/// View model for the Configuration page. It owns the USB SERVICE connection (identity and static
/// network), the Ethernet endpoint, and the device settings written over Ethernet (refraction,
/// weather offsets, dark mode, GPS policy, automatic and manual synchronization). It also decides
/// when the first network setup is offered, and starts the connection and the data export.
/// </summary>
public sealed class ConfigViewModel : INotifyPropertyChanged
{
    private readonly IUsbConfigurationWorkflow _usbConfiguration;
    private readonly IServicePortCatalog _servicePorts;
    private readonly IEthernetConnectionService _ethernetConnection;
    private readonly IWeatherOperations _weatherOperations;
    private readonly IGpsPolicyOperations _gpsPolicyOperations;
    private readonly IDarkModeOperations _darkModeOperations;
    private readonly IAutoSyncOperations _autoSyncOperations;
    private readonly ILogger<ConfigViewModel> _logger;
    /// <summary>
    /// Decides whether NetworkSetupRequired fires. Both a successful USB connect and every fresh
    /// Ethernet configuration consult it.
    /// </summary>
    private readonly NetworkSetupPromptPolicy _networkSetupPrompt = new();
    /// <summary>
    /// Captured at construction; USB session loss and Ethernet events arrive on other threads and
    /// are posted here. Without a context they run inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private IReadOnlyList<string> _availablePorts = [];
    private string _selectedPort = string.Empty;
    /// <summary>
    /// Non-null only after a successful SERVICE connect or baseline capture. It is cleared on a
    /// failed connect, on session loss, and when a disconnect leaves the workflow unconnected.
    /// </summary>
    private UsbConfigurationSnapshot? _serviceSnapshot;
    private bool _isBusy;
    /// <summary>
    /// Set only by SetFirmwareUpdaterRunning. It is kept apart from _isBusy, so a SERVICE action
    /// that finishes and clears _isBusy cannot unlock the port while an update runs.
    /// </summary>
    private bool _firmwareUpdaterRunning;
    /// <summary>
    /// Set when the operator declines the setup offer. It is cleared by a successful network save
    /// or a successful endpoint apply.
    /// </summary>
    private bool _networkSetupDeferred;
    private string _serviceStatus = "SERVICE not connected.";
    private string _staticIp = string.Empty;
    private string _staticSubnet = string.Empty;
    private string _staticGateway = string.Empty;
    private string _staticDns = string.Empty;
    private string _appServerPort = string.Empty;
    private string _mountIp = string.Empty;
    private string _mountPort = string.Empty;
    private string _deviceIp = string.Empty;
    private string _devicePort = string.Empty;
    private string _endpointStatus = string.Empty;
    /// <summary>
    /// Revision last copied into the device setting fields. Null means the next fresh configuration
    /// is loaded whatever its revision.
    /// </summary>
    private uint? _loadedConfigurationRevision;
    private string _refractionMode = string.Empty;
    private string _temperatureOffset = string.Empty;
    private string _pressureOffset = string.Empty;
    private string _humidityOffset = string.Empty;
    private bool _darkModeEnabled;
    private string _minimumSatellites = string.Empty;
    private string _maximumHdop = string.Empty;
    private string _maximumPositionAgeSeconds = string.Empty;
    private string _maximumUtcAgeSeconds = string.Empty;
    private string _requiredStableFixSeconds = string.Empty;
    private bool _requireValidElevation;
    private bool _autoSyncEnabled;
    private bool _autoSyncLocationEnabled;
    /// <summary>
    /// Starts at the first entry of TimeSyncModes and is kept when a loaded configuration carries
    /// no raw mode.
    /// </summary>
    private string _timeSyncMode = "STATIONARY_FULL";
    private string _timeSyncIntervalSeconds = string.Empty;
    private string _latitude = string.Empty;
    private string _longitude = string.Empty;
    private string _elevation = string.Empty;
    private string _operationStatus = string.Empty;
    /// <summary>
    /// Only the Ethernet commands check this flag, so they stay usable while a SERVICE action holds
    /// _isBusy.
    /// </summary>
    private bool _isOperationBusy;

    public ConfigViewModel(
        IUsbConfigurationWorkflow usbConfiguration,
        IServicePortCatalog servicePorts,
        IEthernetConnectionService ethernetConnection,
        IWeatherOperations weatherOperations,
        IGpsPolicyOperations gpsPolicyOperations,
        IDarkModeOperations darkModeOperations,
        IAutoSyncOperations autoSyncOperations,
        DataExportViewModel dataExport,
        ILogger<ConfigViewModel> logger)
    {
        _usbConfiguration = usbConfiguration;
        _servicePorts = servicePorts;
        _ethernetConnection = ethernetConnection;
        _weatherOperations = weatherOperations;
        _gpsPolicyOperations = gpsPolicyOperations;
        _darkModeOperations = darkModeOperations;
        _autoSyncOperations = autoSyncOperations;
        DataExport = dataExport;
        _logger = logger;
        // Each can-execute lambda reads the busy flags, the selection or the connection state.
        // RaiseServiceState, SelectedPort and SetOperationBusy must raise CanExecuteChanged
        // whenever those inputs change, or buttons keep a stale enabled state.
        RefreshPortsCommand = new AsyncCommand(() => { RefreshPorts(); return Task.CompletedTask; }, () => !IsBusy);
        ConnectServiceCommand = new AsyncCommand(ConnectServiceAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(SelectedPort));
        DisconnectServiceCommand = new AsyncCommand(DisconnectServiceAsync, () => !IsBusy && IsConnected);
        SaveNetworkCommand = new AsyncCommand(SaveNetworkAsync, () => !IsBusy && IsConnected);
        ApplyEndpointCommand = new AsyncCommand(ApplyEndpointAsync, () => !_isOperationBusy);
        DisconnectEthernetCommand = new AsyncCommand(DisconnectEthernetAsync, () => !_isOperationBusy);
        SetRefractionCommand = new AsyncCommand(SetRefractionAsync, () => !_isOperationBusy);
        SetWeatherOffsetsCommand = new AsyncCommand(SetWeatherOffsetsAsync, () => !_isOperationBusy);
        SetDarkModeCommand = new AsyncCommand(SetDarkModeAsync, () => !_isOperationBusy);
        SetGpsPolicyCommand = new AsyncCommand(SetGpsPolicyAsync, () => !_isOperationBusy);
        SetAutoSyncCommand = new AsyncCommand(SetAutoSyncAsync, () => !_isOperationBusy);
        SynchronizeTimeCommand = new AsyncCommand(SynchronizeTimeAsync, () => !_isOperationBusy);
        SynchronizeLocationCommand = new AsyncCommand(SynchronizeLocationAsync, () => !_isOperationBusy);
        // All four handlers post their work to the UI context, so these events may be raised from
        // any thread.
        _usbConfiguration.SessionLost += OnServiceSessionLost;
        _ethernetConnection.StatusChanged += OnEthernetStatusChanged;
        _ethernetConnection.SettingsChanged += OnEthernetSettingsChanged;
        _ethernetConnection.SnapshotChanged += OnEthernetSnapshotChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised when a device reports that it waits for its first network configuration (once per
    /// serial number, NetworkSetupPromptPolicy).
    /// </summary>
    public event EventHandler? NetworkSetupRequired;

    /// <summary>The data export section shown on this page.</summary>
    public DataExportViewModel DataExport { get; }

    public AsyncCommand RefreshPortsCommand { get; }
    public AsyncCommand ConnectServiceCommand { get; }
    public AsyncCommand DisconnectServiceCommand { get; }
    public AsyncCommand SaveNetworkCommand { get; }
    public AsyncCommand ApplyEndpointCommand { get; }
    public AsyncCommand DisconnectEthernetCommand { get; }
    public AsyncCommand SetRefractionCommand { get; }
    public AsyncCommand SetWeatherOffsetsCommand { get; }
    public AsyncCommand SetDarkModeCommand { get; }
    public AsyncCommand SetGpsPolicyCommand { get; }
    public AsyncCommand SetAutoSyncCommand { get; }
    public AsyncCommand SynchronizeTimeCommand { get; }
    public AsyncCommand SynchronizeLocationCommand { get; }

    // USB SERVICE

    public IReadOnlyList<string> AvailablePorts
    {
        get => _availablePorts;
        private set => Set(ref _availablePorts, value);
    }

    public string SelectedPort
    {
        get => _selectedPort;
        set
        {
            // Null is stored as empty text. Dependent notifications and the Connect re-check run
            // only when the value really changed.
            if (Set(ref _selectedPort, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(FirmwareUpdatePort));
                ConnectServiceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Both conditions must hold: a connect or capture in this view model succeeded, and the
    /// workflow still reports an open port. A session closed elsewhere therefore reads as
    /// disconnected even before the snapshot is cleared.
    /// </summary>
    public bool IsConnected => _serviceSnapshot is not null && _usbConfiguration.IsConnected;

    /// <summary>
    /// Empty while disconnected, and also empty when the workflow reports no port name.
    /// </summary>
    public string ConnectedServicePort => IsConnected ? _usbConfiguration.ConnectedPortName ?? string.Empty : string.Empty;

    /// <summary>
    /// The connected SERVICE port, or the selected one while disconnected (recovery mode).
    /// </summary>
    public string FirmwareUpdatePort => IsConnected ? ConnectedServicePort : SelectedPort;

    /// <summary>
    /// Falls back from the product name to the product id, then to a dash when no snapshot exists.
    /// </summary>
    public string Product => _serviceSnapshot?.Device.Product ?? _serviceSnapshot?.Device.ProductId ?? "—";

    public string Firmware => _serviceSnapshot?.Device.FirmwareVersion ?? "—";

    public string SerialNumber => _serviceSnapshot?.Device.SerialNumber ?? "—";

    /// <summary>Busy while a SERVICE action runs, and while the firmware updater holds the port.</summary>
    public bool IsBusy => _isBusy || _firmwareUpdaterRunning;

    public string ServiceStatus
    {
        get => _serviceStatus;
        private set => Set(ref _serviceStatus, value);
    }

    public string StaticIp { get => _staticIp; set => Set(ref _staticIp, value); }
    public string StaticSubnet { get => _staticSubnet; set => Set(ref _staticSubnet, value); }
    public string StaticGateway { get => _staticGateway; set => Set(ref _staticGateway, value); }
    public string StaticDns { get => _staticDns; set => Set(ref _staticDns, value); }
    public string AppServerPort { get => _appServerPort; set => Set(ref _appServerPort, value); }
    public string MountIp { get => _mountIp; set => Set(ref _mountIp, value); }
    public string MountPort { get => _mountPort; set => Set(ref _mountPort, value); }

    // Ethernet

    public string DeviceIp { get => _deviceIp; set => Set(ref _deviceIp, value); }
    public string DevicePort { get => _devicePort; set => Set(ref _devicePort, value); }

    public string EndpointStatus
    {
        get => _endpointStatus;
        private set => Set(ref _endpointStatus, value);
    }

    /// <summary>
    /// Read live from the service on every get. OnEthernetStatusChanged raises the change
    /// notification. The error part is appended only when it is non-blank, giving "State ·
    /// Endpoint" or "State · Endpoint · Error".
    /// </summary>
    public string EthernetStatus
    {
        get
        {
            var status = _ethernetConnection.Status;
            return string.IsNullOrWhiteSpace(status.Error)
                ? $"{status.State} · {status.Endpoint}"
                : $"{status.State} · {status.Endpoint} · {status.Error}";
        }
    }

    public bool HasApplicationNetworkAddress => _ethernetConnection.Settings.HasDeviceAddress;

    /// <summary>
    /// Empty unless setup was deferred. Once deferred, the wording depends on whether the
    /// connection settings already hold a device address.
    /// </summary>
    public string NetworkSetupNotice => !_networkSetupDeferred
        ? string.Empty
        : HasApplicationNetworkAddress
            ? "Device network setup was deferred."
            : "Network setup deferred · no device address is set.";

    public bool ShowDeferredNetworkSetupAction => _networkSetupDeferred;

    // Device settings over Ethernet

    public IReadOnlyList<string> RefractionModes { get; } = ["DISABLED", "WHEN_NOT_TRACKING", "CONTINUOUS_15S_FILTER"];
    /// <summary>
    /// Raw mode names offered by the picker. LoadDeviceSettings may set TimeSyncMode or
    /// RefractionMode to a raw value outside these lists.
    /// </summary>
    public IReadOnlyList<string> TimeSyncModes { get; } = ["STATIONARY_FULL", "TRACKING_FINE_ALLOWED"];

    public string RefractionMode { get => _refractionMode; set => Set(ref _refractionMode, value); }
    public string TemperatureOffset { get => _temperatureOffset; set => Set(ref _temperatureOffset, value); }
    public string PressureOffset { get => _pressureOffset; set => Set(ref _pressureOffset, value); }
    public string HumidityOffset { get => _humidityOffset; set => Set(ref _humidityOffset, value); }
    public bool DarkModeEnabled { get => _darkModeEnabled; set => Set(ref _darkModeEnabled, value); }
    public string MinimumSatellites { get => _minimumSatellites; set => Set(ref _minimumSatellites, value); }
    public string MaximumHdop { get => _maximumHdop; set => Set(ref _maximumHdop, value); }
    public string MaximumPositionAgeSeconds { get => _maximumPositionAgeSeconds; set => Set(ref _maximumPositionAgeSeconds, value); }
    public string MaximumUtcAgeSeconds { get => _maximumUtcAgeSeconds; set => Set(ref _maximumUtcAgeSeconds, value); }
    public string RequiredStableFixSeconds { get => _requiredStableFixSeconds; set => Set(ref _requiredStableFixSeconds, value); }
    public bool RequireValidElevation { get => _requireValidElevation; set => Set(ref _requireValidElevation, value); }
    public bool AutoSyncEnabled { get => _autoSyncEnabled; set => Set(ref _autoSyncEnabled, value); }
    public bool AutoSyncLocationEnabled { get => _autoSyncLocationEnabled; set => Set(ref _autoSyncLocationEnabled, value); }
    public string TimeSyncMode { get => _timeSyncMode; set => Set(ref _timeSyncMode, value); }
    public string TimeSyncIntervalSeconds { get => _timeSyncIntervalSeconds; set => Set(ref _timeSyncIntervalSeconds, value); }
    public string Latitude { get => _latitude; set => Set(ref _latitude, value); }
    public string Longitude { get => _longitude; set => Set(ref _longitude, value); }
    public string Elevation { get => _elevation; set => Set(ref _elevation, value); }

    public string OperationStatus
    {
        get => _operationStatus;
        private set => Set(ref _operationStatus, value);
    }

    /// <summary>
    /// Loads the connection settings, lists the SERVICE ports, starts the data export and, when the
    /// settings ask for it, connects over Ethernet. A device that is not reachable leaves a status,
    /// not a failed start.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Settings must be loaded before LoadEndpoint copies them into DeviceIp and DevicePort.
        // ConfigureAwait(true) resumes on the UI context, which the following property changes
        // need.
        await _ethernetConnection.InitializeAsync(cancellationToken).ConfigureAwait(true);
        LoadEndpoint();
        RefreshPorts();
        await DataExport.InitializeAsync(cancellationToken).ConfigureAwait(true);
        // An automatic connect needs both the flag and a device address. Otherwise the page waits
        // for the operator to apply an endpoint.
        var settings = _ethernetConnection.Settings;
        // The first connection is started, not awaited, so an absent device does not hold the start;
        // its progress shows in the connection status, and a failed connect leaves "Connection failed".
        if (settings.ConnectAutomatically && settings.HasDeviceAddress) _ = ConnectOnStartAsync(settings);
    }

    /// <summary>
    /// Nothing awaits this task, so its exceptions are caught here. The status is posted to the UI
    /// context rather than set directly.
    /// </summary>
    private async Task ConnectOnStartAsync(ApplicationConnectionSettings settings)
    {
        try
        {
            await _ethernetConnection.ConnectAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Initial Ethernet connection failed. Endpoint={Endpoint}", settings.Endpoint);
            PostToUi(() => EndpointStatus = "Connection failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Reads the connected device's identity and EEPROM-backed configuration afresh for the update
    /// confirmation. The SERVICE session stays open: the coordinator makes its own final capture
    /// before it takes the port.
    /// </summary>
    public async Task<UsbConfigurationSnapshot> CaptureFirmwareUpdateBaselineAsync(string port)
    {
        // Port names are compared ignoring case, so "COM3" matches "com3". A different port, or no
        // connection at all, throws before the device is read.
        if (!IsConnected || !string.Equals(ConnectedServicePort, port, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"USB SERVICE is not connected on {port}.");
        // Replaces the stored snapshot, so Product, Firmware and SerialNumber show what was just
        // read. The network fields are not reloaded from it.
        var snapshot = await _usbConfiguration.RefreshAsync().ConfigureAwait(true);
        _serviceSnapshot = snapshot;
        RaiseServiceState();
        return snapshot;
    }

    /// <summary>
    /// While true, SERVICE actions are locked (the updater owns the port); it stays true when the
    /// coordinator asks to keep device access quarantined.
    /// </summary>
    public void SetFirmwareUpdaterRunning(bool running)
    {
        // Only the updater flag changes. IsBusy combines it with _isBusy, and the raise
        // re-evaluates every SERVICE command.
        _firmwareUpdaterRunning = running;
        RaiseServiceState();
    }

    public void SynchronizeServiceStateAfterFirmwareUpdate()
    {
        // If the update closed the session, the stale snapshot is dropped so IsConnected turns
        // false. A session that is still open keeps its current status text.
        if (!_usbConfiguration.IsConnected) _serviceSnapshot = null;
        ServiceStatus = IsConnected
            ? ServiceStatus
            : "SERVICE was released for the firmware update. Connect again to verify the device.";
        RaiseServiceState();
    }

    /// <summary>
    /// The operator declined the network setup offer; the page keeps a notice and an action to
    /// open it later.
    /// </summary>
    public void DeferNetworkSetup()
    {
        _networkSetupDeferred = true;
        RaiseNetworkSetupState();
    }

    private void RefreshPorts()
    {
        try
        {
            // A listing failure is logged and shows as an empty list instead of failing
            // initialization.
            AvailablePorts = _servicePorts.GetPortNames();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Serial ports could not be listed");
            AvailablePorts = [];
        }

        // The first port is chosen only when nothing is selected. An existing choice stays even if
        // that port is no longer listed.
        if (string.IsNullOrWhiteSpace(SelectedPort) && AvailablePorts.Count > 0) SelectedPort = AvailablePorts[0];
    }

    private async Task ConnectServiceAsync()
    {
        // Captured before the await, so the status and the log name the port that was tried even
        // if the selection changes meanwhile.
        var port = SelectedPort;
        SetBusy(true);
        try
        {
            ServiceStatus = $"Connecting SERVICE on {port}…";
            var snapshot = await _usbConfiguration.ConnectAsync(port).ConfigureAwait(true);
            _serviceSnapshot = snapshot;
            // The network fields take the device's stored values before the setup offer is
            // considered.
            LoadNetwork(snapshot.Configuration);
            ServiceStatus = $"SERVICE connected · {Product} · serial {SerialNumber} · {port}";
            OfferNetworkSetup(snapshot.Device, snapshot.Configuration);
        }
        catch (Exception exception)
        {
            // Clearing the snapshot keeps IsConnected false and the identity fields at a dash
            // after a failed connect.
            _serviceSnapshot = null;
            ServiceStatus = "SERVICE connection failed: " + exception.Message;
            _logger.LogWarning(exception, "USB SERVICE connection failed. Port={Port}", port);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task DisconnectServiceAsync()
    {
        SetBusy(true);
        try
        {
            await _usbConfiguration.DisconnectAsync().ConfigureAwait(true);
            ServiceStatus = "SERVICE disconnected.";
        }
        catch (Exception exception)
        {
            ServiceStatus = "SERVICE disconnect failed: " + exception.Message;
            _logger.LogWarning(exception, "USB SERVICE disconnect failed");
        }
        finally
        {
            // The snapshot is kept only if the workflow still reports a connection, as when a
            // disconnect threw while the port stayed open.
            _serviceSnapshot = _usbConfiguration.IsConnected ? _serviceSnapshot : null;
            SetBusy(false);
        }
    }

    private async Task SaveNetworkAsync()
    {
        // Both ports must parse within 1 to 65535, the TryParseInt defaults. Values such as "0" or
        // "70000" stop here without ever going busy.
        if (!TryParseInt(AppServerPort, out var appServerPort) || !TryParseInt(MountPort, out var mountPort))
        {
            ServiceStatus = "Ports must be whole numbers between 1 and 65535.";
            return;
        }

        // Addresses are only trimmed here. The workflow checks them and throws ArgumentException,
        // which the catch below turns into a status.
        var network = new NetworkConfiguration(
            StaticIp.Trim(), StaticSubnet.Trim(), StaticGateway.Trim(), StaticDns.Trim(), appServerPort, MountIp.Trim(), mountPort);
        SetBusy(true);
        try
        {
            ServiceStatus = "Saving network configuration…";
            var result = await _usbConfiguration.SaveNetworkAsync(network).ConfigureAwait(true);
            // A refused result is not an exception. Its state and error, or "no detail" when the
            // error is null, go into the status text.
            ServiceStatus = result.State == OperationState.Succeeded
                ? $"Network configuration saved · revision {result.AppliedRevision}."
                : $"Network configuration not saved ({result.State}): {result.Error ?? "no detail"}.";
            if (result.State == OperationState.Succeeded)
            {
                _networkSetupDeferred = false;
                RaiseNetworkSetupState();
            }
        }
        catch (ArgumentException exception)
        {
            // The workflow refuses an invalid address or port before anything is sent.
            ServiceStatus = "Not saved: " + exception.Message;
        }
        catch (Exception exception)
        {
            ServiceStatus = "Network configuration could not be saved: " + exception.Message;
            _logger.LogWarning(exception, "Network configuration save failed");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ApplyEndpointAsync()
    {
        var host = DeviceIp.Trim();
        // IPAddress.TryParse also accepts short IPv4 forms with fewer than four parts, so the
        // split requires four dotted parts as well. Host names fail the parse.
        if (!IPAddress.TryParse(host, out var address) || address.AddressFamily != AddressFamily.InterNetwork ||
            host.Split('.').Length != 4)
        {
            EndpointStatus = "Enter the device's IPv4 address, for example 192.168.1.50.";
            return;
        }

        if (!TryParseInt(DevicePort, out var port))
        {
            EndpointStatus = "The device port must be a whole number between 1 and 65535.";
            return;
        }

        await RunOperationAsync(async () =>
        {
            EndpointStatus = $"Connecting to {host}:{port}…";
            // Saving reconnects a running connection to a changed endpoint; otherwise connect here.
            await _ethernetConnection.UpdateSettingsAsync(
                _ethernetConnection.Settings with { DeviceIp = host, DevicePort = port }).ConfigureAwait(true);
            // This status is read after the settings update, so it decides both whether an extra
            // connect runs and which state the saved message names.
            if (_ethernetConnection.Status.State != EthernetConnectionState.Connected)
                await _ethernetConnection.ConnectAsync().ConfigureAwait(true);
            EndpointStatus = $"Endpoint saved · {_ethernetConnection.Status.State}.";
            // A saved endpoint also ends the deferred setup notice, whether or not the connection
            // came up.
            _networkSetupDeferred = false;
            RaiseNetworkSetupState();
        }, exception => EndpointStatus = "Connection failed: " + exception.Message).ConfigureAwait(true);
    }

    /// <summary>
    /// Disconnect shares the Ethernet busy gate, so it cannot overlap an endpoint apply or a
    /// settings write.
    /// </summary>
    private Task DisconnectEthernetAsync() => RunOperationAsync(async () =>
    {
        await _ethernetConnection.DisconnectAsync().ConfigureAwait(true);
        EndpointStatus = "Disconnected.";
    }, exception => EndpointStatus = "Disconnect failed: " + exception.Message);

    /// <summary>
    /// Every device setting goes through RunDeviceOperationAsync, which turns the result state and
    /// error into OperationStatus.
    /// </summary>
    private Task SetRefractionAsync() => RunDeviceOperationAsync("Refraction", async () =>
    {
        var result = await _weatherOperations.SetRefractionAsync(RefractionMode).ConfigureAwait(true);
        return (result.State, result.Error);
    });

    private Task SetWeatherOffsetsAsync()
    {
        // All three values must parse as finite invariant-culture numbers. A comma decimal such as
        // "-0,5" is refused, and nothing is sent.
        if (!TryParseDouble(TemperatureOffset, out var temperature) || !TryParseDouble(PressureOffset, out var pressure) ||
            !TryParseDouble(HumidityOffset, out var humidity))
        {
            OperationStatus = "Offsets must be numbers, for example -0.5.";
            return Task.CompletedTask;
        }

        return RunDeviceOperationAsync("Weather offsets", async () =>
        {
            var result = await _weatherOperations.SetWeatherOffsetsAsync(temperature, pressure, humidity).ConfigureAwait(true);
            return (result.State, result.Error);
        });
    }

    private Task SetDarkModeAsync() => RunDeviceOperationAsync("Dark mode", async () =>
    {
        var result = await _darkModeOperations.SetDarkModeAsync(DarkModeEnabled).ConfigureAwait(true);
        return (result.State, result.Error);
    });

    private Task SetGpsPolicyAsync()
    {
        // Satellite count, position age and stable-fix time accept 0 to 65535, whereas ports
        // require at least 1. HDOP and UTC age need only be finite doubles.
        if (!TryParseInt(MinimumSatellites, out var satellites, 0) || !TryParseDouble(MaximumHdop, out var hdop) ||
            !TryParseInt(MaximumPositionAgeSeconds, out var positionAge, 0) || !TryParseDouble(MaximumUtcAgeSeconds, out var utcAge) ||
            !TryParseInt(RequiredStableFixSeconds, out var stableFix, 0))
        {
            OperationStatus = "GPS policy values must be numbers.";
            return Task.CompletedTask;
        }

        return RunDeviceOperationAsync("GPS policy", async () =>
        {
            var result = await _gpsPolicyOperations.SetGpsPolicyAsync(
                satellites, hdop, positionAge, utcAge, stableFix, RequireValidElevation).ConfigureAwait(true);
            return (result.State, result.Error);
        });
    }

    private Task SetAutoSyncAsync()
    {
        // Accepts 0 to 65535 seconds. The checkboxes and the mode are sent together with the
        // interval as one settings record.
        if (!TryParseInt(TimeSyncIntervalSeconds, out var interval, 0))
        {
            OperationStatus = "The synchronization interval must be a whole number of seconds.";
            return Task.CompletedTask;
        }

        return RunDeviceOperationAsync("Automatic synchronization", async () =>
        {
            var result = await _autoSyncOperations.SetAutoSyncConfigurationAsync(
                new AutoSyncSettings(AutoSyncEnabled, AutoSyncLocationEnabled, interval, TimeSyncMode)).ConfigureAwait(true);
            return (result.State, result.Error);
        });
    }

    private Task SynchronizeTimeAsync() => RunDeviceOperationAsync("Time synchronization", async () =>
    {
        var result = await _autoSyncOperations.SynchronizeTimeAsync().ConfigureAwait(true);
        return (result.State, result.Error);
    });

    private Task SynchronizeLocationAsync()
    {
        // Only finiteness is checked here. Any finite latitude, longitude and elevation are passed
        // on to the operation.
        if (!TryParseDouble(Latitude, out var latitude) || !TryParseDouble(Longitude, out var longitude) ||
            !TryParseDouble(Elevation, out var elevation))
        {
            OperationStatus = "Latitude, longitude and elevation must be numbers.";
            return Task.CompletedTask;
        }

        return RunDeviceOperationAsync("Location synchronization", async () =>
        {
            var result = await _autoSyncOperations.SynchronizeLocationAsync(latitude, longitude, elevation).ConfigureAwait(true);
            return (result.State, result.Error);
        });
    }

    /// <summary>
    /// Success gives "label applied.". A refused result gives the label, the state, and ": error",
    /// or just a period when the error is null. A thrown exception gives "label failed: message".
    /// </summary>
    private Task RunDeviceOperationAsync(string label, Func<Task<(OperationState State, string? Error)>> operation) =>
        RunOperationAsync(async () =>
        {
            OperationStatus = label + "…";
            var (state, error) = await operation().ConfigureAwait(true);
            OperationStatus = state == OperationState.Succeeded
                ? label + " applied."
                : $"{label} not applied ({state}){(error is null ? "." : ": " + error)}";
        }, exception => OperationStatus = $"{label} failed: {exception.Message}");

    /// <summary>
    /// One Ethernet action at a time; a failure is shown through the given setter and logged.
    /// </summary>
    private async Task RunOperationAsync(Func<Task> operation, Action<Exception> report)
    {
        // While set, every Ethernet command is disabled. The finally block always clears it again,
        // even after an exception.
        SetOperationBusy(true);
        try
        {
            await operation().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            report(exception);
            _logger.LogWarning(exception, "Configuration operation failed");
        }
        finally
        {
            SetOperationBusy(false);
        }
    }

    private void OfferNetworkSetup(DeviceInfo device, ConfigurationState configuration)
    {
        // Called after a USB connect and for each fresh Ethernet configuration. The event fires
        // only when the policy reports that this device should be prompted.
        if (_networkSetupPrompt.TryPromptForDevice(device, configuration))
            NetworkSetupRequired?.Invoke(this, EventArgs.Empty);
    }

    private void LoadEndpoint()
    {
        var settings = _ethernetConnection.Settings;
        DeviceIp = settings.DeviceIp;
        // Formatting with the invariant culture adds no group separators, so TryParseInt can read
        // the port back unchanged.
        DevicePort = settings.DevicePort.ToString(CultureInfo.InvariantCulture);
        RaiseNetworkSetupState();
    }

    private void LoadNetwork(ConfigurationState configuration)
    {
        // Missing values become empty text, and the ports are formatted invariantly so
        // SaveNetworkAsync can parse them back.
        StaticIp = configuration.StaticIp ?? string.Empty;
        StaticSubnet = configuration.StaticSubnet ?? string.Empty;
        StaticGateway = configuration.StaticGateway ?? string.Empty;
        StaticDns = configuration.StaticDns ?? string.Empty;
        AppServerPort = configuration.AppServerPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        MountIp = configuration.MountIp ?? string.Empty;
        MountPort = configuration.MountPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Fills the device setting fields from a configuration whose revision has not been shown yet in
    /// this Ethernet session, so edits in progress are kept until the device's configuration changes.
    /// </summary>
    private void LoadDeviceSettings(ConfigurationState configuration)
    {
        // If the revision is the one already loaded, the fields stay untouched and unsaved edits
        // survive. For example, after revision 7 is loaded the operator types a new offset,
        // another snapshot with revision 7 arrives, and the typed text stays.
        if (configuration.Revision == _loadedConfigurationRevision) return;
        _loadedConfigurationRevision = configuration.Revision;
        // A missing raw mode keeps the current selection instead of blanking it. Null numbers
        // become empty text, and null flags read as false.
        RefractionMode = configuration.Weather.RefractionMode.RawValue ?? RefractionMode;
        TemperatureOffset = Format(configuration.Weather.TemperatureOffsetCelsius);
        PressureOffset = Format(configuration.Weather.PressureOffsetHpa);
        HumidityOffset = Format(configuration.Weather.HumidityOffsetPercent);
        DarkModeEnabled = configuration.DarkMode == true;
        var policy = configuration.GpsPolicy;
        MinimumSatellites = Format(policy.MinimumSatellites);
        MaximumHdop = Format(policy.MaximumHdop);
        MaximumPositionAgeSeconds = Format(policy.MaximumPositionAgeSeconds);
        MaximumUtcAgeSeconds = Format(policy.MaximumUtcAgeSeconds);
        RequiredStableFixSeconds = Format(policy.RequiredStableFixSeconds);
        RequireValidElevation = policy.RequireValidElevation == true;
        var autoSync = configuration.AutoSync;
        AutoSyncEnabled = autoSync.Enabled == true;
        AutoSyncLocationEnabled = autoSync.LocationEnabled == true;
        TimeSyncMode = autoSync.TimeSyncMode.RawValue ?? TimeSyncMode;
        TimeSyncIntervalSeconds = Format(autoSync.TimeSyncIntervalSeconds);
    }

    /// <summary>
    /// Runs on the UI context. Dropping the snapshot makes IsConnected false, and the raise updates
    /// the identity fields and every SERVICE command.
    /// </summary>
    private void OnServiceSessionLost(object? sender, EventArgs args) => PostToUi(() =>
    {
        _serviceSnapshot = null;
        ServiceStatus = "SERVICE connection lost. Reconnect USB and connect again.";
        RaiseServiceState();
    });

    /// <summary>
    /// Any state other than Connected resets the loaded revision, so reconnecting reloads the
    /// fields.
    /// </summary>
    private void OnEthernetStatusChanged(object? sender, EthernetConnectionStatusChangedEventArgs args) => PostToUi(() =>
    {
        // The next session's first configuration is shown whatever its revision.
        if (args.Status.State != EthernetConnectionState.Connected) _loadedConfigurationRevision = null;
        OnPropertyChanged(nameof(EthernetStatus));
    });

    /// <summary>
    /// A settings change can change whether a device address exists, which the notice text depends
    /// on.
    /// </summary>
    private void OnEthernetSettingsChanged(object? sender, ApplicationConnectionSettingsChangedEventArgs args) =>
        PostToUi(RaiseNetworkSetupState);

    private void OnEthernetSnapshotChanged(object? sender, DeviceSnapshot snapshot) => PostToUi(() =>
    {
        // Only fresh configuration data refills fields or triggers an offer. Stale or missing data
        // is ignored, and the offer also needs device info in the same snapshot.
        if (snapshot.Configuration is { Quality: DataQuality.Fresh, Value: { } configuration })
        {
            LoadDeviceSettings(configuration);
            if (snapshot.DeviceInfo?.Value is { } device) OfferNetworkSetup(device, configuration);
        }
    });

    /// <summary>
    /// Going through RaiseServiceState makes the SERVICE commands re-check their can-execute, and
    /// IsBusy updates for bindings.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        RaiseServiceState();
    }

    private void SetOperationBusy(bool busy)
    {
        _isOperationBusy = busy;
        // Each Ethernet command is raised by hand, so any new command gated by _isOperationBusy
        // must be added to this list.
        ApplyEndpointCommand.RaiseCanExecuteChanged();
        DisconnectEthernetCommand.RaiseCanExecuteChanged();
        SetRefractionCommand.RaiseCanExecuteChanged();
        SetWeatherOffsetsCommand.RaiseCanExecuteChanged();
        SetDarkModeCommand.RaiseCanExecuteChanged();
        SetGpsPolicyCommand.RaiseCanExecuteChanged();
        SetAutoSyncCommand.RaiseCanExecuteChanged();
        SynchronizeTimeCommand.RaiseCanExecuteChanged();
        SynchronizeLocationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Covers every property derived from the snapshot or the busy flags, plus the four SERVICE
    /// commands whose predicates read them.
    /// </summary>
    private void RaiseServiceState()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectedServicePort));
        OnPropertyChanged(nameof(FirmwareUpdatePort));
        OnPropertyChanged(nameof(Product));
        OnPropertyChanged(nameof(Firmware));
        OnPropertyChanged(nameof(SerialNumber));
        RefreshPortsCommand.RaiseCanExecuteChanged();
        ConnectServiceCommand.RaiseCanExecuteChanged();
        DisconnectServiceCommand.RaiseCanExecuteChanged();
        SaveNetworkCommand.RaiseCanExecuteChanged();
    }

    private void RaiseNetworkSetupState()
    {
        OnPropertyChanged(nameof(HasApplicationNetworkAddress));
        OnPropertyChanged(nameof(NetworkSetupNotice));
        OnPropertyChanged(nameof(ShowDeferredNetworkSetupAction));
    }

    /// <summary>
    /// Trims, allows a leading sign, then applies the range check. "  8080 " gives 8080, "-1"
    /// parses but fails the default minimum of 1, and "1,000" fails to parse.
    /// </summary>
    private static bool TryParseInt(string text, out int value, int minimum = 1, int maximum = 65535) =>
        int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) &&
        value >= minimum && value <= maximum;

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent, but no thousands
    /// separator. IsFinite rejects "NaN", "Infinity" and values such as "1e400" that parse to
    /// infinity.
    /// </summary>
    private static bool TryParseDouble(string text, out double value) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// Null becomes empty text, which TryParseDouble then refuses if the field is submitted
    /// unchanged.
    /// </summary>
    private static string Format(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    private static string Format(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    private void PostToUi(Action action)
    {
        // Runs inline when no context was captured or when already on it. Otherwise the action is
        // queued and runs after this call returns.
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            action();
            return;
        }

        _uiContext.Post(_ => action(), null);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false without raising PropertyChanged. SelectedPort uses this
        // result so its dependent notifications fire only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
