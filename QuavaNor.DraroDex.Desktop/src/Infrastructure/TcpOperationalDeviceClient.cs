/*
 * Presents one TCP-connected device to the application: a TcpDeviceSession carries the traffic, a
 * DeviceClient built on it does the device work, and a PowerToggleWorkflow runs power toggles
 * through an OperationCoordinator on the same session. Most calls are passed straight to the
 * DeviceClient. Power toggle and power schedule calls first check the client's current snapshot
 * for fresh identity data and an advertised capability. Transport state changes and client session
 * events are turned into this class's own ConnectionStateChanged and SnapshotChanged events, with
 * Connected raised only from the session-generation event.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Transport;
using Microsoft.Extensions.Logging;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

public sealed class TcpOperationalDeviceClient : IOperationalDeviceClient, IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// The same session object is handed to the DeviceClient and to the OperationCoordinator, and
    /// its StateChanged event is read here directly.
    /// </summary>
    private readonly TcpDeviceSession _transport;
    private readonly DeviceClient _client;
    private readonly PowerToggleWorkflow _powerToggle;

    public TcpOperationalDeviceClient(
        EthernetEndpoint endpoint,
        bool reconnectAutomatically,
        IPowerOperationStore powerStore,
        ILoggerFactory loggerFactory,
        TimeProvider? timeProvider = null)
    {
        _transport = new TcpDeviceSession(
            new TcpSessionOptions
            {
                Host = endpoint.Host,
                Port = endpoint.Port,
                ReconnectAutomatically = reconnectAutomatically
            },
            timeProvider,
            logger: loggerFactory.CreateLogger<TcpDeviceSession>());
        _client = new DeviceClient(
            _transport,
            timeProvider,
            logger: loggerFactory.CreateLogger<DeviceClient>());
        // The workflow gets the client's RefreshMountAsync as a delegate and its own coordinator
        // over the shared transport and the supplied power store.
        _powerToggle = new PowerToggleWorkflow(
            new OperationCoordinator(
                _transport,
                powerStore,
                loggerFactory.CreateLogger<OperationCoordinator>()),
            _client.RefreshMountAsync,
            timeProvider,
            loggerFactory.CreateLogger<PowerToggleWorkflow>());
        // Handlers are attached only after all three objects exist. DisposeAsync detaches these
        // same three handlers before it disposes the client, so forwarding stops first.
        _transport.StateChanged += OnTransportStateChanged;
        _client.SessionSnapshotChanged += OnSessionSnapshotChanged;
        _client.SessionGenerationChanged += OnSessionGenerationChanged;
    }

    public event EventHandler<OperationalDeviceSnapshotChangedEventArgs>? SnapshotChanged;
    public event EventHandler<OperationalConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public Task<MountDiagnosticReply> MountReportAsync(string command, uint id, int? index, CancellationToken token)
        => _client.MountReportAsync(command, id, index, token);

    /// <summary>
    /// Read on every access, so the guards in the power methods check the snapshot as it is at call
    /// time.
    /// </summary>
    public DeviceSnapshot Snapshot => _client.Snapshot;
    public IDeviceObservationSource Observations => _client.Observations;

    public Task ConnectAsync(CancellationToken cancellationToken = default)
        => _client.ConnectAsync(cancellationToken);

    public Task<MountState> RefreshMountAsync(CancellationToken cancellationToken = default)
        => _client.RefreshMountAsync(cancellationToken);

    public Task<MountTestResult> TestMountAsync(CancellationToken cancellationToken = default)
        => _client.TestMountAsync(cancellationToken);

    public Task<WeatherState> RefreshWeatherAsync(CancellationToken cancellationToken = default)
        => _client.RefreshWeatherAsync(cancellationToken);

    public Task<RefractionResult> SetRefractionAsync(
        string mode,
        CancellationToken cancellationToken = default)
        => _client.SetRefractionAsync(mode, cancellationToken);

    public Task<WeatherOffsetsResult> SetWeatherOffsetsAsync(
        double temperatureCelsius,
        double pressureHpa,
        double humidityPercent,
        CancellationToken cancellationToken = default)
        => _client.SetWeatherOffsetsAsync(
            temperatureCelsius,
            pressureHpa,
            humidityPercent,
            cancellationToken);

    public Task<DarkModeResult> SetDarkModeAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
        => _client.SetDarkModeAsync(enabled, cancellationToken);

    public Task<GpsPolicyResult> SetGpsPolicyAsync(
        int minimumSatellites,
        double maximumHdop,
        int maximumPositionAgeSeconds,
        double maximumUtcAgeSeconds,
        int requiredStableFixSeconds,
        bool requireValidElevation,
        CancellationToken cancellationToken = default)
        => _client.SetGpsPolicyAsync(
            minimumSatellites,
            maximumHdop,
            maximumPositionAgeSeconds,
            maximumUtcAgeSeconds,
            requiredStableFixSeconds,
            requireValidElevation,
            cancellationToken);

    public Task<AutoSyncResult> SetAutoSyncAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
        => _client.SetAutoSyncAsync(enabled, cancellationToken);

    public Task<AutoSyncResult> SetAutoSyncConfigurationAsync(
        AutoSyncSettings settings,
        CancellationToken cancellationToken = default)
        => _client.SetAutoSyncConfigurationAsync(settings, cancellationToken);

    public Task<ManualSynchronizationResult> SynchronizeTimeAsync(
        CancellationToken cancellationToken = default)
        => _client.SynchronizeTimeAsync(cancellationToken);

    public Task<ManualSynchronizationResult> SynchronizeLocationAsync(
        double latitudeDegrees,
        double longitudeDegrees,
        double elevationMeters,
        CancellationToken cancellationToken = default)
        => _client.SynchronizeLocationAsync(
            latitudeDegrees,
            longitudeDegrees,
            elevationMeters,
            cancellationToken);

    public Task<OperationStatus> ToggleMountPowerAsync(
        bool retryConfirmed,
        CancellationToken cancellationToken = default)
    {
        // The method is not async, so every check below throws straight from the call rather than
        // through the returned task.
        var snapshot = _client.Snapshot;
        var device = snapshot.DeviceInfo?.Value;
        var network = snapshot.Network?.Value;
        // Both sections must be present and Fresh, and serial and MAC must not be null, empty or
        // whitespace. A fresh DeviceInfo with a stale Network still fails.
        if (device is null ||
            network is null ||
            snapshot.DeviceInfo?.Quality != DataQuality.Fresh ||
            snapshot.Network?.Quality != DataQuality.Fresh ||
            string.IsNullOrWhiteSpace(device.SerialNumber) ||
            string.IsNullOrWhiteSpace(network.Mac))
        {
            throw new InvalidOperationException(
                "A fresh device serial number and MAC address are required.");
        }

        // Ordinal comparison makes the match case-sensitive, so "power_toggle" does not count.
        if (!device.Capabilities.Contains(
                "POWER_TOGGLE",
                StringComparer.Ordinal))
        {
            throw new NotSupportedException(
                "The connected device does not advertise POWER_TOGGLE.");
        }

        // The scope joins the two identity values with a bar: serial "SN1" and MAC "M1" give
        // "SN1|M1".
        var scope = $"{device.SerialNumber}|{network.Mac}";
        return _powerToggle.ExecuteAsync(scope, retryConfirmed, cancellationToken);
    }

    public Task<PowerScheduleState> GetPowerScheduleAsync(
        CancellationToken cancellationToken = default)
    {
        // Throws before any request is sent if capabilities are stale or POWER_SCHEDULE_V1 is not
        // advertised.
        EnsurePowerScheduleSupported();
        return _client.GetPowerScheduleAsync(cancellationToken);
    }

    public Task<PowerScheduleWriteResult> SetPowerScheduleAsync(
        uint operationId,
        uint expectedRevision,
        PowerScheduleConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        EnsurePowerScheduleSupported();
        return _client.SetPowerScheduleAsync(
            operationId,
            expectedRevision,
            configuration,
            cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        _transport.StateChanged -= OnTransportStateChanged;
        _client.SessionSnapshotChanged -= OnSessionSnapshotChanged;
        _client.SessionGenerationChanged -= OnSessionGenerationChanged;
        // Handlers are already detached here, so anything the client raises while disposing is not
        // forwarded.
        await _client.DisposeAsync().ConfigureAwait(false);
    }

    private void EnsurePowerScheduleSupported()
    {
        // Only DeviceInfo is needed here. Network freshness, which the toggle requires, is not
        // checked.
        var device = _client.Snapshot.DeviceInfo;
        // Fails when DeviceInfo is null, its quality is not Fresh, or its Value is null.
        if (device is not { Quality: DataQuality.Fresh, Value: { } value })
        {
            throw new InvalidOperationException(
                "Fresh device capabilities are required.");
        }

        if (!value.Capabilities.Contains(
                "POWER_SCHEDULE_V1",
                StringComparer.Ordinal))
        {
            throw new NotSupportedException(
                "The connected device does not advertise POWER_SCHEDULE_V1.");
        }
    }

    private void OnTransportStateChanged(
        object? sender,
        SessionStateChangedEventArgs args)
    {
        // Transport Active maps only to Identifying. Connected is raised later, from the
        // session-generation event. Stopped raises nothing, and any unlisted state is reported as
        // Stopped.
        var state = args.State switch
        {
            SessionState.Connecting => (OperationalConnectionState?)
                OperationalConnectionState.Connecting,
            SessionState.Active => OperationalConnectionState.Identifying,
            SessionState.Stopped => null,
            SessionState.Faulted => OperationalConnectionState.Faulted,
            _ => OperationalConnectionState.Stopped
        };
        if (state is { } publicState)
        {
            ConnectionStateChanged?.Invoke(
                this,
                new OperationalConnectionStateChangedEventArgs(publicState));
        }
    }

    private void OnSessionSnapshotChanged(object? sender, DeviceSnapshotSessionEventArgs args)
    {
        // The session generation is passed through unchanged with the snapshot.
        SnapshotChanged?.Invoke(
            this,
            new OperationalDeviceSnapshotChangedEventArgs(args.Snapshot, args.SessionGeneration));
    }

    private void OnSessionGenerationChanged(
        object? sender,
        DeviceSessionGenerationChangedEventArgs args)
    {
        // Disconnecting generation changes raise nothing here. Loss of connection reaches
        // listeners only through the transport-state mapping above.
        if (!args.Connected)
        {
            return;
        }

        // Unlike the transport-derived states, Connected carries the session generation.
        ConnectionStateChanged?.Invoke(
            this,
            new OperationalConnectionStateChangedEventArgs(
                OperationalConnectionState.Connected,
                args.SessionGeneration));
    }
}
