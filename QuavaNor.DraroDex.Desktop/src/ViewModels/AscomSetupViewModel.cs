/*
 * Drives the ASCOM weather setup view for the Ethernet-connected device. It derives a Target
 * (host, serial, observation-source generation) from the connection service, inspects any existing
 * ASCOM registration for that target, and can prepare a registration through the setup service.
 * Every connection event goes through ConnectionChanged, which works out the target again and
 * cancels in-flight work when it differs from the displayed one. Inspection and preparation each
 * store their CancellationTokenSource in a field so other paths can cancel them, and both check
 * the target again after every await through EnsureCurrent. IsBusy is set only by preparation; it
 * stops inspection and disables both commands.
 */
using System.ComponentModel;
using System.Threading;

using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

public sealed class AscomSetupViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Compared by record value equality, so a change in host, serial or generation counts as a
    /// different device wherever == or != is used.
    /// </summary>
    private sealed record Target(string Host, string Serial, long Generation);

    private readonly IEthernetConnectionService _connection;
    private readonly IAlpacaWeatherProbe _probe;
    private readonly IAscomWeatherSetup _setup;
    private readonly ILogger<AscomSetupViewModel> _logger;
    /// <summary>
    /// Captured on the thread that constructs the view model; ConnectionChanged posts back to it so
    /// handlers raised on other threads update properties there.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private CancellationTokenSource? _operation;
    private CancellationTokenSource? _inspection;
    private bool _active, _disposed, _isBusy, _isReady;
    /// <summary>
    /// Bumped by SetActive and by target changes; an inspection pass that sees it moved runs again,
    /// covering refresh requests that AsyncCommand ignored because the command was already running.
    /// </summary>
    private int _inspectionRevision;
    private Target? _displayedTarget;
    private string _status = string.Empty;
    private string _platform = "ASCOM Platform 7 or later is required.";
    private string _clientName = "Connect QuavaNor over Ethernet";

    public AscomSetupViewModel(IEthernetConnectionService connection, IAlpacaWeatherProbe probe, IAscomWeatherSetup setup,
        ILogger<AscomSetupViewModel> logger)
    {
        _connection = connection;
        _probe = probe;
        _setup = setup;
        _logger = logger;
        PrepareCommand = new AsyncCommand(PrepareAsync, () => CanPrepare);
        RefreshCommand = new AsyncCommand(InspectAsync, () => CanPrepare);
        // Initial display state: when a target already exists, the client name starts from the
        // default registration name instead of the connect prompt.
        _displayedTarget = CurrentTarget();
        if (_displayedTarget is not null) _clientName = "QuavaNor DRARODEX Weather";
        connection.StatusChanged += OnStatusChanged;
        connection.SettingsChanged += OnSettingsChanged;
        connection.SnapshotChanged += OnSnapshotChanged;
        connection.ObservationSourceChanged += OnObservationSourceChanged;
        connection.FirmwareUpdateStateChanged += OnFirmwareUpdateStateChanged;
    }

    public AsyncCommand PrepareCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    /// <summary>
    /// Also raises CanPrepare and both commands' CanExecuteChanged, since being busy disables
    /// preparing and refreshing.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { _isBusy = value; Changed(); Changed(nameof(CanPrepare)); PrepareCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged(); } }
    public bool IsReady { get => _isReady; private set { _isReady = value; Changed(); } }
    public bool CanPrepare => !_disposed && !IsBusy && CurrentTarget() is not null;
    public string Status { get => _status; private set { _status = value; Changed(); } }
    public string Platform { get => _platform; private set { _platform = value; Changed(); } }
    public string ClientName { get => _clientName; private set { _clientName = value; Changed(); } }

    public string Device
    {
        get
        {
            var current = CurrentTarget();
            return current is null ? "Connect QuavaNor over Ethernet" : current.Serial + " · " + current.Host;
        }
    }

    public void SetActive(bool active)
    {
        if (_disposed || _active == active) return;
        _active = active;
        // Incremented on activation as well, so a pass that is already running loops once more;
        // unchecked keeps the wraparound defined even if overflow checking is enabled.
        unchecked { _inspectionRevision++; }
        // Deactivating only cancels the current pass; the loop condition then stops because
        // _active is false.
        if (active) RefreshCommand.Execute(null); else _inspection?.Cancel();
    }

    private async Task InspectAsync()
    {
        Target? inspected;
        int revision;
        do
        {
            // The revision and target are captured once per pass; if either moves before the pass
            // ends, the loop starts over with fresh values.
            revision = _inspectionRevision;
            inspected = CurrentTarget();
            // Preparation owns the device while busy, so inspection backs off and PrepareAsync's
            // finally block decides whether to refresh.
            if (inspected is null || IsBusy) return;
            using var inspection = new CancellationTokenSource();
            // Stored so that SetActive, ConnectionChanged and PrepareAsync can cancel this pass.
            _inspection = inspection;
            IsReady = false;
            Status = "Checking weather service…";
            try
            {
                // ConfigureAwait(true) keeps the continuation on the captured context, where the
                // property setters raise PropertyChanged.
                var device = await _probe.DiscoverAsync(inspected.Host, inspection.Token).ConfigureAwait(true);
                // Throws OperationCanceledException if the pass was cancelled or the target
                // changed during the await, so the stale result is discarded.
                EnsureCurrent(inspected, inspection.Token);
                var weatherInspection = await _setup.InspectAsync(device, inspection.Token).ConfigureAwait(true);
                EnsureCurrent(inspected, inspection.Token);
                Platform = weatherInspection.Platform.Description;
                if (weatherInspection.Registrations.Count == 1)
                {
                    var existing = weatherInspection.Registrations[0];
                    ClientName = string.IsNullOrWhiteSpace(existing.Name) ? "QuavaNor DRARODEX Weather" : existing.Name;
                    // Ready only when the platform is supported and the single registration is
                    // COM-registered and points at the discovered host (case-insensitive), port
                    // and device number; for example, a matching host with a different port gives
                    // the attention status.
                    IsReady = weatherInspection.Platform.Supported && existing.ComRegistered
                        && string.Equals(existing.Host, device.Host, StringComparison.OrdinalIgnoreCase)
                        && existing.Port == device.Port && existing.DeviceNumber == device.DeviceNumber;
                    Status = IsReady ? "Ready" : "Existing registration needs attention";
                }
                else
                {
                    ClientName = "QuavaNor DRARODEX Weather";
                    // Zero or several registrations: platform support is checked first, so an
                    // unsupported platform is reported even when entries exist.
                    Status = !weatherInspection.Platform.Supported ? "ASCOM Platform required"
                        : weatherInspection.Registrations.Count > 1 ? "Multiple ASCOM entries found" : "Weather service available";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a pass that was cancelled, or whose target changed, are dropped
                // silently; the loop or a later event reports the new state.
                if (!_disposed && CurrentTarget() == inspected && !inspection.IsCancellationRequested)
                {
                    Status = "Could not verify ASCOM availability";
                    _logger.LogWarning(ex, "Could not inspect ASCOM weather for the selected device");
                }
            }
            finally { if (ReferenceEquals(_inspection, inspection)) _inspection = null; }
        } while (_active && !_disposed && !IsBusy && (CurrentTarget() != inspected || revision != _inspectionRevision));
    }

    private Target? CurrentTarget()
    {
        // Null means nothing can be prepared: disposed, firmware updating, not connected, or
        // snapshot quality not Fresh.
        if (_disposed || _connection.IsFirmwareUpdateInProgress || _connection.Status.State != EthernetConnectionState.Connected) return null;
        var deviceInfo = _connection.Snapshot.DeviceInfo;
        // Device info counts only when its quality is Fresh; anything else yields null and
        // therefore no target.
        var info = deviceInfo?.Quality == DataQuality.Fresh ? deviceInfo.Value : null;
        // A null info makes the ProductId comparison true, so missing data also exits here; the
        // endpoint host must also equal the configured device IP.
        if (info?.ProductId != "QUAVANOR_DRARODEX" || info.SerialNumberValid != true || string.IsNullOrWhiteSpace(info.SerialNumber)
            || _connection.Status.Endpoint.Host != _connection.Settings.DeviceIp) return null;
        // Including the observation-source generation makes the target change even when host and
        // serial stay the same.
        return new(_connection.Status.Endpoint.Host, info.SerialNumber, _connection.ObservationSourceGeneration);
    }

    private async Task PrepareAsync()
    {
        var target = CurrentTarget();
        if (target is null) return;
        // Stops any inspection first; setting IsBusy below also makes a running inspection loop
        // exit.
        _inspection?.Cancel();
        using var operation = new CancellationTokenSource();
        _operation = operation;
        IsBusy = true; IsReady = false;
        try
        {
            var platform = _setup.GetPlatformStatus();
            Platform = platform.Description;
            // Unsupported platform: returns early with its description, and the finally block
            // still clears busy.
            if (!platform.Supported) { Status = platform.Description; return; }
            Status = "Finding the weather service on the connected QuavaNor…";
            var device = await _probe.DiscoverAsync(target.Host, operation.Token).ConfigureAwait(true);
            EnsureCurrent(target, operation.Token);
            Status = "Registering ASCOM…";
            var result = await _setup.PrepareAsync(device, operation.Token).ConfigureAwait(true);
            EnsureCurrent(target, operation.Token);
            ClientName = result.Registration.Name;
            IsReady = true; Status = "Ready";
            _logger.LogInformation("ASCOM weather prepared. Change={Change} ProgID={ProgID} UniqueID={UniqueID} Host={Host} Port={Port} DeviceNumber={DeviceNumber}",
                result.Change, result.Registration.ProgId, device.UniqueId, device.Host, device.Port, device.DeviceNumber);
        }
        catch (OperationCanceledException)
        {
            // Status is written only while the same target is still selected; otherwise
            // ConnectionChanged has already reset the view.
            if (!_disposed && CurrentTarget() == target) Status = "Registration cancelled or timed out. Check the connection before retrying.";
            _logger.LogInformation("ASCOM weather setup cancelled or superseded");
        }
        catch (Exception ex)
        {
            if (!_disposed && CurrentTarget() == target) Status = "ASCOM registration could not finish: " + ex.Message;
            _logger.LogWarning(ex, "ASCOM weather setup failed for the selected device");
        }
        finally
        {
            _operation = null; IsBusy = false;
            // ConnectionChanged skips refreshing while busy, so if the target moved during
            // preparation, the refresh starts here.
            if (_active && !_disposed && CurrentTarget() != target) RefreshCommand.Execute(null);
        }
    }

    private void EnsureCurrent(Target target, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Target changes are raised as OperationCanceledException so callers handle them on the
        // same path as token cancellation.
        if (_disposed || CurrentTarget() != target) throw new OperationCanceledException("The selected QuavaNor changed during setup.");
    }

    private void ConnectionChanged(object? _ = null)
    {
        // The ignored parameter lets this method serve as the Post callback; without a captured
        // context it runs on the calling thread.
        if (_uiContext is not null && SynchronizationContext.Current != _uiContext) { _uiContext.Post(ConnectionChanged, null); return; }
        if (_disposed) return;
        var current = CurrentTarget();
        // Resets only on a real target change: bumps the revision, cancels both operations,
        // restores the initial texts, then inspects again if active and idle.
        if (current != _displayedTarget)
        {
            _displayedTarget = current;
            unchecked { _inspectionRevision++; }
            _operation?.Cancel(); _inspection?.Cancel();
            IsReady = false;
            ClientName = current is null ? "Connect QuavaNor over Ethernet" : "QuavaNor DRARODEX Weather";
            Status = string.Empty; Platform = "ASCOM Platform 7 or later is required.";
            if (_active && !IsBusy) RefreshCommand.Execute(null);
        }
        // These notifications are sent even when the target is unchanged, so bindings re-read the
        // derived values after every connection event.
        Changed(nameof(Device));
        Changed(nameof(CanPrepare));
        PrepareCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
    }
    private void OnStatusChanged(object? sender, EthernetConnectionStatusChangedEventArgs e) => ConnectionChanged(e);
    private void OnSettingsChanged(object? sender, ApplicationConnectionSettingsChangedEventArgs e) => ConnectionChanged(e);
    private void OnSnapshotChanged(object? sender, DeviceSnapshot e) => ConnectionChanged(e);
    private void OnObservationSourceChanged(object? sender, ObservationSourceChangedEventArgs e) => ConnectionChanged(e);
    private void OnFirmwareUpdateStateChanged(object? sender, bool e) => ConnectionChanged(e);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the property name when this is called from a setter without
    /// arguments.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public void Dispose()
    {
        if (_disposed) return;
        // Set before cancelling, so continuations of the cancelled work find CurrentTarget null
        // and skip status updates.
        _disposed = true;
        _operation?.Cancel(); _inspection?.Cancel();
        _connection.StatusChanged -= OnStatusChanged;
        _connection.SettingsChanged -= OnSettingsChanged;
        _connection.SnapshotChanged -= OnSnapshotChanged;
        _connection.ObservationSourceChanged -= OnObservationSourceChanged;
        _connection.FirmwareUpdateStateChanged -= OnFirmwareUpdateStateChanged;
    }
}
