using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Tests.Application;

/// <summary>
/// Until the desktop (010) builds here: the SDK's DeviceClient over TcpDeviceSession joined the way
/// 010's TcpOperationalDeviceClient joins them (same state mapping, same power-toggle scope).
/// </summary>
internal sealed class SdkOperationalDeviceClientFactory : IOperationalDeviceClientFactory
{
    public IOperationalDeviceClient Create(EthernetEndpoint endpoint, bool reconnectAutomatically)
        => new SdkOperationalDeviceClient(endpoint, reconnectAutomatically);
}

internal sealed class SdkOperationalDeviceClient : IOperationalDeviceClient, IMountDiagnosticClient
{
    private readonly TcpDeviceSession _transport;
    private readonly DeviceClient _client;
    private readonly PowerToggleWorkflow _powerToggle;

    public SdkOperationalDeviceClient(EthernetEndpoint endpoint, bool reconnectAutomatically)
    {
        _transport = new TcpDeviceSession(new TcpSessionOptions
        {
            Host = endpoint.Host,
            Port = endpoint.Port,
            ReconnectAutomatically = reconnectAutomatically,
            ConnectDeadline = TimeSpan.FromSeconds(2),
        });
        // The client's polling delays run on a fast clock, as the desktop's smoke modes do.
        _client = new DeviceClient(_transport, FastClock.Instance);
        _powerToggle = new PowerToggleWorkflow(
            new OperationCoordinator(_transport, new JsonFilePowerOperationStore(Path.Combine(Path.GetTempPath(), $"power-{Guid.NewGuid():N}.json"))),
            _client.RefreshMountAsync,
            FastClock.Instance);
        _transport.StateChanged += (_, args) =>
        {
            OperationalConnectionState? state = args.State switch
            {
                SessionState.Connecting => OperationalConnectionState.Connecting,
                SessionState.Active => OperationalConnectionState.Identifying,
                SessionState.Stopped => null,
                SessionState.Faulted => OperationalConnectionState.Faulted,
                _ => OperationalConnectionState.Stopped,
            };
            if (state is { } value) ConnectionStateChanged?.Invoke(this, new(value));
        };
        _client.SessionSnapshotChanged += (_, args) => SnapshotChanged?.Invoke(this, new(args.Snapshot, args.SessionGeneration));
        _client.SessionGenerationChanged += (_, args) =>
        {
            if (args.Connected) ConnectionStateChanged?.Invoke(this, new(OperationalConnectionState.Connected, args.SessionGeneration));
        };
    }

    public event EventHandler<OperationalDeviceSnapshotChangedEventArgs>? SnapshotChanged;
    public event EventHandler<OperationalConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public DeviceSnapshot Snapshot => _client.Snapshot;
    public IDeviceObservationSource Observations => _client.Observations;
    public Task ConnectAsync(CancellationToken cancellationToken = default) => _client.ConnectAsync(cancellationToken);
    public Task<MountDiagnosticReply> MountReportAsync(string command, uint id, int? index, CancellationToken token) => _client.MountReportAsync(command, id, index, token);
    public Task<MountState> RefreshMountAsync(CancellationToken cancellationToken = default) => _client.RefreshMountAsync(cancellationToken);
    public Task<MountTestResult> TestMountAsync(CancellationToken cancellationToken = default) => _client.TestMountAsync(cancellationToken);
    public Task<WeatherState> RefreshWeatherAsync(CancellationToken cancellationToken = default) => _client.RefreshWeatherAsync(cancellationToken);
    public Task<RefractionResult> SetRefractionAsync(string mode, CancellationToken cancellationToken = default) => _client.SetRefractionAsync(mode, cancellationToken);
    public Task<WeatherOffsetsResult> SetWeatherOffsetsAsync(double temperatureCelsius, double pressureHpa, double humidityPercent, CancellationToken cancellationToken = default)
        => _client.SetWeatherOffsetsAsync(temperatureCelsius, pressureHpa, humidityPercent, cancellationToken);
    public Task<DarkModeResult> SetDarkModeAsync(bool enabled, CancellationToken cancellationToken = default) => _client.SetDarkModeAsync(enabled, cancellationToken);
    public Task<GpsPolicyResult> SetGpsPolicyAsync(int minimumSatellites, double maximumHdop, int maximumPositionAgeSeconds, double maximumUtcAgeSeconds,
        int requiredStableFixSeconds, bool requireValidElevation, CancellationToken cancellationToken = default)
        => _client.SetGpsPolicyAsync(minimumSatellites, maximumHdop, maximumPositionAgeSeconds, maximumUtcAgeSeconds, requiredStableFixSeconds, requireValidElevation, cancellationToken);
    public Task<AutoSyncResult> SetAutoSyncAsync(bool enabled, CancellationToken cancellationToken = default) => _client.SetAutoSyncAsync(enabled, cancellationToken);
    public Task<AutoSyncResult> SetAutoSyncConfigurationAsync(AutoSyncSettings settings, CancellationToken cancellationToken = default) => _client.SetAutoSyncConfigurationAsync(settings, cancellationToken);
    public Task<ManualSynchronizationResult> SynchronizeTimeAsync(CancellationToken cancellationToken = default) => _client.SynchronizeTimeAsync(cancellationToken);
    public Task<ManualSynchronizationResult> SynchronizeLocationAsync(double latitudeDegrees, double longitudeDegrees, double elevationMeters, CancellationToken cancellationToken = default)
        => _client.SynchronizeLocationAsync(latitudeDegrees, longitudeDegrees, elevationMeters, cancellationToken);
    public Task<PowerScheduleState> GetPowerScheduleAsync(CancellationToken cancellationToken = default) => _client.GetPowerScheduleAsync(cancellationToken);
    public Task<PowerScheduleWriteResult> SetPowerScheduleAsync(uint operationId, uint expectedRevision, PowerScheduleConfiguration configuration, CancellationToken cancellationToken = default)
        => _client.SetPowerScheduleAsync(operationId, expectedRevision, configuration, cancellationToken);

    public Task<OperationStatus> ToggleMountPowerAsync(bool retryConfirmed, CancellationToken cancellationToken = default)
    {
        var snapshot = _client.Snapshot;
        return _powerToggle.ExecuteAsync($"{snapshot.DeviceInfo!.Value.SerialNumber}|{snapshot.Network!.Value.Mac}", retryConfirmed, cancellationToken);
    }

    public ValueTask DisposeAsync() => _client.DisposeAsync();

    /// <summary>Timers run twenty times faster; infinite values pass unchanged.</summary>
    private sealed class FastClock : TimeProvider
    {
        public static readonly FastClock Instance = new();

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
            => System.CreateTimer(callback, state,
                dueTime == Timeout.InfiniteTimeSpan ? dueTime : dueTime / 20,
                period == Timeout.InfiniteTimeSpan ? period : period / 20);
    }
}
