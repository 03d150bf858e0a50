/*
 * Defines the contract for a device client that keeps a current snapshot, raises events when the
 * snapshot or connection state changes, and runs device commands asynchronously. Each command
 * takes an optional cancellation token and returns its own result type. The power schedule members
 * have default bodies, so implementers can leave them out. When they do, callers get a task that
 * has already failed rather than an exception at the call.
 */
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.DeviceSdk;

namespace QuavaNor.DraroDex.Application;

public sealed class OperationalConnectionStateChangedEventArgs(
    OperationalConnectionState state,
    long? sessionGeneration = null) : EventArgs
{
    public OperationalConnectionState State { get; } = state;
    /// <summary>
    /// Null unless one is supplied, so connection-state events can be raised without a generation.
    /// </summary>
    public long? SessionGeneration { get; } = sessionGeneration;
}

/// <summary>
/// Unlike connection-state events, snapshot events always carry a generation, so their generation
/// is not nullable.
/// </summary>
public sealed class OperationalDeviceSnapshotChangedEventArgs(DeviceSnapshot snapshot, long sessionGeneration) : EventArgs
{
    public DeviceSnapshot Snapshot { get; } = snapshot;
    public long SessionGeneration { get; } = sessionGeneration;
}

public interface IOperationalDeviceClient : IAsyncDisposable
{
    event EventHandler<OperationalDeviceSnapshotChangedEventArgs> SnapshotChanged;
    DeviceSnapshot Snapshot { get; }
    IDeviceObservationSource Observations { get; }
    event EventHandler<OperationalConnectionStateChangedEventArgs> ConnectionStateChanged;
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task<MountState> RefreshMountAsync(CancellationToken cancellationToken = default);
    Task<MountTestResult> TestMountAsync(CancellationToken cancellationToken = default);
    Task<WeatherState> RefreshWeatherAsync(CancellationToken cancellationToken = default);
    Task<RefractionResult> SetRefractionAsync(string mode, CancellationToken cancellationToken = default);
    Task<WeatherOffsetsResult> SetWeatherOffsetsAsync(
        double temperatureCelsius,
        double pressureHpa,
        double humidityPercent,
        CancellationToken cancellationToken = default);
    Task<DarkModeResult> SetDarkModeAsync(bool enabled, CancellationToken cancellationToken = default);
    Task<GpsPolicyResult> SetGpsPolicyAsync(
        int minimumSatellites,
        double maximumHdop,
        int maximumPositionAgeSeconds,
        double maximumUtcAgeSeconds,
        int requiredStableFixSeconds,
        bool requireValidElevation,
        CancellationToken cancellationToken = default);
    Task<AutoSyncResult> SetAutoSyncAsync(bool enabled, CancellationToken cancellationToken = default);
    Task<AutoSyncResult> SetAutoSyncConfigurationAsync(
        AutoSyncSettings settings,
        CancellationToken cancellationToken = default);
    Task<ManualSynchronizationResult> SynchronizeTimeAsync(CancellationToken cancellationToken = default);
    Task<ManualSynchronizationResult> SynchronizeLocationAsync(
        double latitudeDegrees,
        double longitudeDegrees,
        double elevationMeters,
        CancellationToken cancellationToken = default);
    Task<OperationStatus> ToggleMountPowerAsync(
        bool retryConfirmed,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The default returns a faulted task, so the NotSupportedException is thrown where the caller
    /// awaits the task, not where it calls the method.
    /// </summary>
    Task<PowerScheduleState> GetPowerScheduleAsync(CancellationToken cancellationToken = default) =>
        Task.FromException<PowerScheduleState>(
            new NotSupportedException("Power schedule is not supported by this client."));
    /// <summary>
    /// The default ignores operationId, expectedRevision and configuration. It fails the same way
    /// as GetPowerScheduleAsync.
    /// </summary>
    Task<PowerScheduleWriteResult> SetPowerScheduleAsync(
        uint operationId,
        uint expectedRevision,
        PowerScheduleConfiguration configuration,
        CancellationToken cancellationToken = default) =>
        Task.FromException<PowerScheduleWriteResult>(
            new NotSupportedException("Power schedule is not supported by this client."));
}
