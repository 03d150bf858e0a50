/*
 * Keeps one device client alive behind an async gate that has shared and exclusive leases.
 * Connect, disconnect, settings changes and fresh-device verification take the gate exclusively.
 * Every device operation runs through RunAsync under a shared lease and uses whatever client is
 * current. A second lock, _stateGate, is held only briefly around field reads and writes, and
 * every event is raised after it is released. Each connect first releases the previous client,
 * raises the observation generation and subscribes to the new client's events; the handlers ignore
 * any sender that is no longer current. Diagnostic report keys pair that generation with the
 * device's session generation.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Owns the application's one operational Ethernet client and its settings. Connect, disconnect and
/// settings changes hold the gate exclusively; device operations share it, so a client is never
/// replaced under a running operation.
/// </summary>
public sealed class EthernetConnectionService :
    IEthernetConnectionService,
    IMountOperations,
    IWeatherOperations,
    IGpsPolicyOperations,
    IDarkModeOperations,
    IAutoSyncOperations,
    IPowerOperations,
    IPowerScheduleOperations,
    IMountDiagnosticGateway
{
    /// <summary>
    /// Pause between attempts in ConnectAndVerifyFreshDeviceAsync. It is awaited on _timeProvider,
    /// like the deadline, so both advance with the same clock.
    /// </summary>
    private static readonly TimeSpan VerificationRetryDelay = TimeSpan.FromSeconds(1);

    private readonly IOperationalDeviceClientFactory _clientFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<EthernetConnectionService> _logger;
    /// <summary>
    /// Device operations take shared leases and may overlap. Anything that creates or disposes a
    /// client takes an exclusive lease, which waits until every shared lease has ended.
    /// </summary>
    private readonly AsyncSharedExclusiveGate _gate = new();
    /// <summary>
    /// Guards every field below; events are raised only after it is released.
    /// </summary>
    private readonly object _stateGate = new();
    private ApplicationConnectionSettings _settings = ApplicationConnectionSettings.Default;
    /// <summary>
    /// Starts Disconnected at the default endpoint; ApplySettings moves the endpoint once settings
    /// are loaded.
    /// </summary>
    private EthernetConnectionStatus _status = new(EthernetConnectionState.Disconnected, ApplicationConnectionSettings.Default.Endpoint);
    private DeviceSnapshot _snapshot = DeviceSnapshot.Empty;
    private IOperationalDeviceClient? _client;
    /// <summary>
    /// True once the current client has opened a session, so a later connecting phase reads as a
    /// reconnect.
    /// </summary>
    private bool _clientConnected;
    /// <summary>
    /// Set only from the client's events and cleared whenever no session is confirmed; while it is
    /// null, CaptureReport returns no key.
    /// </summary>
    private long? _sessionGeneration;
    /// <summary>
    /// Rises on every connect and on every disconnect that actually released a client. Followers
    /// compare generations to discard late notifications; for example, a client built at 5 and then
    /// released leaves 6.
    /// </summary>
    private long _observationSourceGeneration;
    private IDeviceObservationSource? _observationSource;
    private bool _firmwareUpdateInProgress;
    /// <summary>
    /// Cancelled by DisconnectAsync, so a connect that waits on an absent device does not hold the
    /// exclusive gate against it.
    /// </summary>
    private CancellationTokenSource _connectCancellation = new();

    public EthernetConnectionService(
        IOperationalDeviceClientFactory clientFactory,
        IApplicationSettingsStore settingsStore,
        TimeProvider? timeProvider = null,
        ILogger<EthernetConnectionService>? logger = null)
    {
        _clientFactory = clientFactory;
        _settingsStore = settingsStore;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<EthernetConnectionService>.Instance;
    }

    public ApplicationConnectionSettings Settings { get { lock (_stateGate) return _settings; } }

    public EthernetConnectionStatus Status { get { lock (_stateGate) return _status; } }

    public DeviceSnapshot Snapshot { get { lock (_stateGate) return _snapshot; } }

    public long ObservationSourceGeneration { get { lock (_stateGate) return _observationSourceGeneration; } }

    public IDeviceObservationSource? ObservationSource { get { lock (_stateGate) return _observationSource; } }

    public bool IsFirmwareUpdateInProgress { get { lock (_stateGate) return _firmwareUpdateInProgress; } }

    public event EventHandler<ApplicationConnectionSettingsChangedEventArgs>? SettingsChanged;
    public event EventHandler<EthernetConnectionStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<DeviceSnapshot>? SnapshotChanged;
    public event EventHandler<ObservationSourceChangedEventArgs>? ObservationSourceChanged;
    public event EventHandler<bool>? FirmwareUpdateStateChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Exclusive, so loaded settings cannot interleave with a concurrent UpdateSettingsAsync;
        // it applies the settings but never connects.
        using var lease = await _gate.EnterExclusiveAsync(cancellationToken).ConfigureAwait(false);
        var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        ApplySettings(settings);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The token is read before waiting on the gate, so a DisconnectAsync that runs afterwards
        // cancels both the gate wait and the client's connect. A disconnect that ran earlier has
        // already swapped in a new source, so it does not cancel this connect.
        var connectCancellation = ConnectCancellation();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, connectCancellation);
        using var lease = await _gate.EnterExclusiveAsync(linked.Token).ConfigureAwait(false);
        await ConnectCoreAsync(linked.Token).ConfigureAwait(false);
    }

    public async Task DisconnectAsync()
    {
        // Cancel before waiting on the gate; otherwise a connect still waiting for an absent
        // device would keep the exclusive lease and block this disconnect until it gave up.
        CancelPendingConnect();
        using var lease = await _gate.EnterExclusiveAsync().ConfigureAwait(false);
        await DisconnectCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Saves first; a client that is running is replaced when the endpoint or the reconnect choice
    /// changed. A failed reconnect is reported through Status, since the settings are saved.
    /// </summary>
    public async Task UpdateSettingsAsync(
        ApplicationConnectionSettings settings,
        CancellationToken cancellationToken = default)
    {
        using var lease = await _gate.EnterExclusiveAsync(cancellationToken).ConfigureAwait(false);
        // If saving throws, the in-memory settings stay as they were and no reconnect is
        // attempted.
        await _settingsStore.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        // Read after the save but before ApplySettings, so the comparison below sees the old
        // values.
        var previous = Settings;
        ApplySettings(settings);
        bool running;
        // Only a client that already exists is replaced. Without one, the new settings simply wait
        // for the next ConnectAsync.
        lock (_stateGate) running = _client is not null;
        if (running &&
            (previous.Endpoint != settings.Endpoint || previous.ReconnectAutomatically != settings.ReconnectAutomatically))
        {
            try
            {
                // ConnectCoreAsync releases the old client itself. Any failure, including a
                // missing address, is logged and swallowed here and shows only in Status;
                // cancellation still propagates to the caller.
                await ConnectCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "Reconnect to the new endpoint failed. Endpoint={Endpoint}", settings.Endpoint);
            }
        }
    }

    public void SetFirmwareUpdateInProgress(bool inProgress)
    {
        lock (_stateGate)
        {
            // Setting the same value again raises no event.
            if (_firmwareUpdateInProgress == inProgress) return;
            _firmwareUpdateInProgress = inProgress;
        }

        _logger.LogInformation("Firmware update in progress={InProgress}", inProgress);
        FirmwareUpdateStateChanged?.Invoke(this, inProgress);
    }

    /// <summary>
    /// Connects until the device answers with fresh identity that the verifier accepts, retrying
    /// while it restarts. The timeout runs on the injected clock; a device seen only with another
    /// identity fails with InvalidDataException, one never reached with TimeoutException.
    /// </summary>
    public async Task<DeviceInfo> ConnectAndVerifyFreshDeviceAsync(
        Func<DeviceInfo, bool> verifier,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // The deadline timer runs on the injected clock. The wait for the gate also counts against
        // it.
        using var deadline = new CancellationTokenSource(timeout, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        // Holds the last fresh identity the verifier rejected, so an expired deadline can be
        // reported as the wrong device rather than as a plain timeout.
        DeviceInfo? mismatch = null;
        try
        {
            // The lease is held across every attempt and every delay, so no device operation runs
            // against a client that has not yet been verified.
            using var lease = await _gate.EnterExclusiveAsync(linked.Token).ConfigureAwait(false);
            while (true)
            {
                try
                {
                    await ConnectCoreAsync(linked.Token).ConfigureAwait(false);
                    // Only Fresh identity counts. A connect that succeeds with stale or missing
                    // DeviceInfo just waits and tries again.
                    if (Snapshot.DeviceInfo is { Quality: DataQuality.Fresh, Value: { } device })
                    {
                        if (verifier(device)) return device;
                        // A mismatch does not end the loop, because the device may still restart
                        // into the expected identity before the deadline.
                        mismatch = device;
                    }
                }
                catch (Exception exception) when (!linked.IsCancellationRequested)
                {
                    // Connect failures are retried while neither token is cancelled. Once one is,
                    // the filter lets the OperationCanceledException reach the outer handler.
                    _logger.LogDebug(exception, "Device not yet verifiable; retrying");
                }

                // The delay is cancellable too, so a deadline that expires during the pause also
                // ends in the outer handler.
                await Task.Delay(VerificationRetryDelay, _timeProvider, linked.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when the deadline, not the caller, cancelled. Caller cancellation
            // rethrows unchanged. A mismatch seen on any attempt wins over a timeout, even if
            // later attempts failed to connect.
            if (mismatch is not null)
            {
                throw new InvalidDataException(
                    $"The reconnected device reported {mismatch.ProductId} {mismatch.SerialNumber} firmware {mismatch.FirmwareVersion}, which does not match the expected device.");
            }

            throw new TimeoutException("The device did not reconnect with fresh identity before the deadline.");
        }
    }

    /// <summary>
    /// This and every operation below go through RunAsync, which holds a shared lease, takes the
    /// current client and throws InvalidOperationException if there is none.
    /// </summary>
    public Task<MountState> RefreshMountAsync(CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.RefreshMountAsync(token), cancellationToken);

    public Task<MountTestResult> TestMountAsync(CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.TestMountAsync(token), cancellationToken);

    public Task<WeatherState> RefreshWeatherAsync(CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.RefreshWeatherAsync(token), cancellationToken);

    public Task<RefractionResult> SetRefractionAsync(string mode, CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.SetRefractionAsync(mode, token), cancellationToken);

    public Task<WeatherOffsetsResult> SetWeatherOffsetsAsync(
        double temperatureCelsius,
        double pressureHpa,
        double humidityPercent,
        CancellationToken cancellationToken = default)
        => RunAsync(
            (client, token) => client.SetWeatherOffsetsAsync(temperatureCelsius, pressureHpa, humidityPercent, token),
            cancellationToken);

    public Task<DarkModeResult> SetDarkModeAsync(bool enabled, CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.SetDarkModeAsync(enabled, token), cancellationToken);

    public Task<GpsPolicyResult> SetGpsPolicyAsync(
        int minimumSatellites,
        double maximumHdop,
        int maximumPositionAgeSeconds,
        double maximumUtcAgeSeconds,
        int requiredStableFixSeconds,
        bool requireValidElevation,
        CancellationToken cancellationToken = default)
        => RunAsync(
            (client, token) => client.SetGpsPolicyAsync(
                minimumSatellites,
                maximumHdop,
                maximumPositionAgeSeconds,
                maximumUtcAgeSeconds,
                requiredStableFixSeconds,
                requireValidElevation,
                token),
            cancellationToken);

    public Task<AutoSyncResult> SetAutoSyncAsync(bool enabled, CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.SetAutoSyncAsync(enabled, token), cancellationToken);

    public Task<AutoSyncResult> SetAutoSyncConfigurationAsync(AutoSyncSettings settings, CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.SetAutoSyncConfigurationAsync(settings, token), cancellationToken);

    public Task<ManualSynchronizationResult> SynchronizeTimeAsync(CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.SynchronizeTimeAsync(token), cancellationToken);

    public Task<ManualSynchronizationResult> SynchronizeLocationAsync(
        double latitudeDegrees,
        double longitudeDegrees,
        double elevationMeters,
        CancellationToken cancellationToken = default)
        => RunAsync(
            (client, token) => client.SynchronizeLocationAsync(latitudeDegrees, longitudeDegrees, elevationMeters, token),
            cancellationToken);

    public Task<OperationStatus> ToggleMountPowerAsync(bool retryConfirmed, CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.ToggleMountPowerAsync(retryConfirmed, token), cancellationToken);

    public Task<PowerScheduleState> GetPowerScheduleAsync(CancellationToken cancellationToken = default)
        => RunAsync((client, token) => client.GetPowerScheduleAsync(token), cancellationToken);

    public Task<PowerScheduleWriteResult> SetPowerScheduleAsync(
        uint operationId,
        uint expectedRevision,
        PowerScheduleConfiguration configuration,
        CancellationToken cancellationToken = default)
        => RunAsync(
            (client, token) => client.SetPowerScheduleAsync(operationId, expectedRevision, configuration, token),
            cancellationToken);

    /// <summary>
    /// The key pairs the client generation with the device session generation, so a reconnect of
    /// either invalidates a running report.
    /// </summary>
    public DiagnosticConnection CaptureReport()
    {
        // All checks and the snapshot are read under one lock, so the key and the message describe
        // the same moment.
        lock (_stateGate)
        {
            // A key needs a client, a Connected status and a known session generation; without any
            // of them the key is null.
            if (_client is null || _status.State != EthernetConnectionState.Connected || _sessionGeneration is not { } session)
            {
                return new(null, "Connect QuavaNor over Ethernet to generate a mount report", _snapshot);
            }

            // The firmware must report Fresh identity that lists the mount report capability.
            if (_snapshot.DeviceInfo is not { Quality: DataQuality.Fresh, Value: { } device } ||
                !device.Capabilities.Contains(DeviceClient.MountReportCapability))
            {
                return new(null, "Mount diagnostic report requires compatible firmware", _snapshot);
            }

            // For example, observation generation 5 and session 12 give the key (5, 12). The
            // device's own reconnect changes the session, and a new client raises the generation,
            // so either one makes an older key unequal.
            return new(new DeviceSessionKey(_observationSourceGeneration, session), "Ready", _snapshot);
        }
    }

    public Task<MountDiagnosticReply> RequestReportAsync(
        DeviceSessionKey key,
        string command,
        uint id,
        int? index = null,
        CancellationToken token = default)
        => RunAsync(
            (client, cancellationToken) =>
            {
                // The key is checked again inside the shared lease. The client cannot be replaced
                // here, but its session can change between capture and request, and then the
                // request fails instead of reaching another session.
                if (CaptureReport().Key != key)
                {
                    throw new InvalidOperationException("Mount connection changed during report.");
                }

                // Report support is decided by the client's runtime type; a client without
                // IMountDiagnosticClient gets NotSupportedException.
                return client is IMountDiagnosticClient diagnostics
                    ? diagnostics.MountReportAsync(command, id, index, cancellationToken)
                    : throw new NotSupportedException("Mount diagnostic report requires compatible firmware.");
            },
            token);

    public async ValueTask DisposeAsync()
    {
        // Same steps as DisconnectAsync: cancel a pending connect, then release the client under
        // the exclusive lease.
        CancelPendingConnect();
        using var lease = await _gate.EnterExclusiveAsync().ConfigureAwait(false);
        await DisconnectCoreAsync().ConfigureAwait(false);
    }

    private async Task<T> RunAsync<T>(
        Func<IOperationalDeviceClient, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // Many operations may run at once, but connect and disconnect wait until they all finish,
        // so the client taken below is not disposed while this operation uses it.
        using var lease = await _gate.EnterSharedAsync(cancellationToken).ConfigureAwait(false);
        IOperationalDeviceClient? client;
        // While the shared lease is held, _client can change only to null after a failed connect
        // has already finished, never under this operation.
        lock (_stateGate) client = _client;
        if (client is null)
        {
            throw new InvalidOperationException("QuavaNor is not connected over Ethernet.");
        }

        return await operation(client, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs under the exclusive lease. Any running client is released first, and a client whose
    /// connect fails is released again, leaving a Failed status with the error.
    /// </summary>
    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        // Always releases the current client first, so at most one client exists. As a result, a
        // Disconnected status is published before Connecting.
        await DisconnectCoreAsync().ConfigureAwait(false);
        var settings = Settings;
        var endpoint = settings.Endpoint;
        // Without an address the factory is never called. The status turns Disconnected with the
        // reason, and the caller gets an exception.
        if (!settings.HasDeviceAddress)
        {
            SetStatus(new(EthernetConnectionState.Disconnected, endpoint, "No device IP address is configured."));
            throw new InvalidOperationException("No device IP address is configured.");
        }

        _logger.LogInformation("Connecting over Ethernet. Endpoint={Endpoint} Reconnect={Reconnect}", endpoint, settings.ReconnectAutomatically);
        var client = _clientFactory.Create(endpoint, settings.ReconnectAutomatically);
        // Handlers are attached before the client is published or connected, so none of its early
        // state or snapshot changes is missed.
        client.SnapshotChanged += OnClientSnapshotChanged;
        client.ConnectionStateChanged += OnClientConnectionStateChanged;
        long generation;
        // The client is published before it connects. _clientConnected is false so its first
        // connecting phases map to Connecting, and the session stays unknown until an event
        // supplies one.
        lock (_stateGate)
        {
            _client = client;
            _clientConnected = false;
            _sessionGeneration = null;
            _snapshot = client.Snapshot;
            _observationSource = client.Observations;
            generation = ++_observationSourceGeneration;
        }

        // Raised outside the lock; followers can subscribe to the new observations before the
        // connect completes.
        ObservationSourceChanged?.Invoke(this, new ObservationSourceChangedEventArgs(generation, client.Observations));
        SetStatus(new(EthernetConnectionState.Connecting, endpoint));
        try
        {
            // A DisconnectAsync can cancel this through the linked token, and the cancellation
            // then takes the catch below.
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Ethernet connection failed. Endpoint={Endpoint}", endpoint);
            // Releases the failed client, which raises the generation again and publishes
            // Disconnected. The status is then overwritten with Failed and the message, or left
            // Disconnected for a cancellation.
            await DisconnectCoreAsync().ConfigureAwait(false);
            SetStatus(exception is OperationCanceledException
                ? new(EthernetConnectionState.Disconnected, endpoint)
                : new(EthernetConnectionState.Failed, endpoint, exception.Message));
            throw;
        }

        DeviceSnapshot snapshot;
        lock (_stateGate)
        {
            // If the client was replaced meanwhile, nothing is published for this one.
            if (!ReferenceEquals(_client, client)) return;
            _clientConnected = true;
            // From now on a connecting phase reads as Reconnecting, and the snapshot is read again
            // because it may have changed during the connect.
            snapshot = _snapshot = client.Snapshot;
        }

        SnapshotChanged?.Invoke(this, snapshot);
        SetStatus(new(EthernetConnectionState.Connected, endpoint));
        _logger.LogInformation("Ethernet connected. Endpoint={Endpoint}", endpoint);
    }

    /// <summary>
    /// Runs under the exclusive lease. The observation source is withdrawn before the client is
    /// disposed, so followers see a source change rather than a broken stream.
    /// </summary>
    private async Task DisconnectCoreAsync()
    {
        IOperationalDeviceClient? client;
        // Zero is only a placeholder; it is raised only when a client is released.
        long generation = 0;
        DeviceSnapshot snapshot;
        EthernetEndpoint endpoint;
        lock (_stateGate)
        {
            client = _client;
            _client = null;
            _clientConnected = false;
            _sessionGeneration = null;
            // With no client, the generation and snapshot stay untouched. A repeated disconnect
            // therefore raises no observation or snapshot event, and SetStatus drops the unchanged
            // status.
            if (client is not null)
            {
                _observationSource = null;
                generation = ++_observationSourceGeneration;
                _snapshot = _snapshot.MarkDisconnected();
            }

            snapshot = _snapshot;
            endpoint = _settings.Endpoint;
        }

        if (client is not null)
        {
            // Unsubscribed before dispose, so anything the client raises while closing is not
            // handled; the handlers also ignore non-current senders.
            client.SnapshotChanged -= OnClientSnapshotChanged;
            client.ConnectionStateChanged -= OnClientConnectionStateChanged;
            ObservationSourceChanged?.Invoke(this, new ObservationSourceChangedEventArgs(generation, null));
            try
            {
                // A disposal failure is only logged, so the disconnect always completes and the
                // status still reaches Disconnected.
                await client.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Ethernet client disposal failed");
            }

            SnapshotChanged?.Invoke(this, snapshot);
            _logger.LogInformation("Ethernet disconnected. Endpoint={Endpoint}", endpoint);
        }

        SetStatus(new(EthernetConnectionState.Disconnected, endpoint));
    }

    private void ApplySettings(ApplicationConnectionSettings settings)
    {
        EthernetConnectionStatus? status = null;
        lock (_stateGate)
        {
            _settings = settings;
            // Without a client the status follows the configured endpoint.
            if (_client is null)
            {
                // The record copy keeps the state and message and changes only the endpoint. While
                // a client exists, the status keeps the endpoint the client uses until the next
                // connect.
                status = _status with { Endpoint = settings.Endpoint };
            }
        }

        // Raised on every call, even when the settings are unchanged.
        SettingsChanged?.Invoke(this, new ApplicationConnectionSettingsChangedEventArgs(settings));
        if (status is not null) SetStatus(status);
    }

    private void OnClientSnapshotChanged(object? sender, OperationalDeviceSnapshotChangedEventArgs args)
    {
        lock (_stateGate)
        {
            // Events from a client that has been replaced or released are dropped.
            if (!ReferenceEquals(sender, _client)) return;
            _snapshot = args.Snapshot;
            // Every snapshot event also carries the device's current session generation.
            _sessionGeneration = args.SessionGeneration;
        }

        SnapshotChanged?.Invoke(this, args.Snapshot);
    }

    /// <summary>
    /// For example, a first Connecting maps to Connecting, a Connecting after Connected maps to
    /// Reconnecting, and Stopped after a session maps to Reconnecting or Disconnected, depending on
    /// ReconnectAutomatically.
    /// </summary>
    private void OnClientConnectionStateChanged(object? sender, OperationalConnectionStateChangedEventArgs args)
    {
        EthernetConnectionStatus status;
        lock (_stateGate)
        {
            if (!ReferenceEquals(sender, _client)) return;
            var endpoint = _settings.Endpoint;
            // Once the client has been connected, losing and regaining the link reads as a
            // reconnect.
            var state = args.State switch
            {
                OperationalConnectionState.Connecting or OperationalConnectionState.Identifying =>
                    _clientConnected ? EthernetConnectionState.Reconnecting : EthernetConnectionState.Connecting,
                OperationalConnectionState.Connected => EthernetConnectionState.Connected,
                OperationalConnectionState.Reconnecting => EthernetConnectionState.Reconnecting,
                OperationalConnectionState.Faulted => EthernetConnectionState.Failed,
                // Stopped comes from a live client only between phases: while it first connects,
                // or after a lost session that it may retry.
                _ => !_clientConnected
                    ? EthernetConnectionState.Connecting
                    : _settings.ReconnectAutomatically
                        ? EthernetConnectionState.Reconnecting
                        : EthernetConnectionState.Disconnected,
            };
            if (args.State == OperationalConnectionState.Connected)
            {
                _clientConnected = true;
                // An event without a session generation keeps the last known one.
                _sessionGeneration = args.SessionGeneration ?? _sessionGeneration;
            }
            else
            {
                // A key captured for the lost session must not match the next one.
                _sessionGeneration = null;
            }

            // Only Failed carries a message.
            status = new(state, endpoint, state == EthernetConnectionState.Failed ? "The device connection was lost." : null);
        }

        SetStatus(status);
    }

    private void SetStatus(EthernetConnectionStatus status)
    {
        lock (_stateGate)
        {
            // Record equality: an unchanged status raises no event.
            if (_status == status) return;
            _status = status;
        }

        StatusChanged?.Invoke(this, new EthernetConnectionStatusChangedEventArgs(status));
    }

    private CancellationToken ConnectCancellation()
    {
        // Read under the lock because CancelPendingConnect swaps the source.
        lock (_stateGate) return _connectCancellation.Token;
    }

    private void CancelPendingConnect()
    {
        CancellationTokenSource previous;
        lock (_stateGate)
        {
            previous = _connectCancellation;
            // A fresh source means connects started after this call are not cancelled by it.
            _connectCancellation = new CancellationTokenSource();
        }

        // Not disposed: a connect may still be linking to its token.
        previous.Cancel();
    }
}
