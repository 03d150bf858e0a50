/*
 * Wraps an IDeviceTransport as a device client. It reads the device with GET_* requests, maps the
 * JSON data into domain states and merges each result into a DeviceSnapshot that is held under a
 * lock. The constructor subscribes to the transport's session, telemetry and event callbacks.
 * ConnectAsync starts the transport and waits on the _firstRefresh signal. Commands such as
 * TEST_MOUNT, MEASURE_JD and SET_REFRACTION first check that the device accepted them, then poll
 * GET_MOUNT until the mount state shows a terminal state for the same operation id or a deadline
 * passes. Those outcomes come back as result objects instead of exceptions.
 */
using System.Text.Json;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    public const string MountReportCapability = "MOUNT_REPORT_V1";
    public const string MountReportFastCapability = "MOUNT_REPORT_FAST_V1";
    private readonly IDeviceTransport _transport;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Chosen by the first constructor's argument. The configuration-session constructor always
    /// passes false here.
    /// </summary>
    private readonly bool _refreshAllOnSessionEstablished;
    /// <summary>
    /// Starts true. Only the configuration-session constructor can set it to false.
    /// </summary>
    private readonly bool _ownsSession = true;
    /// <summary>
    /// Stays null unless the configuration-session constructor supplies a value.
    /// </summary>
    private readonly TimeSpan? _requestTimeout;
    private readonly Microsoft.Extensions.Logging.ILogger<DeviceClient> _logger;
    /// <summary>
    /// A single-slot semaphore, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly object _backgroundTaskGate = new();
    /// <summary>
    /// Tasks are keyed by an id taken from _nextBackgroundTaskId. Access goes through
    /// _backgroundTaskGate.
    /// </summary>
    private readonly Dictionary<long, Task> _backgroundTasks = [];
    /// <summary>
    /// Source of the keys for _backgroundTasks. Read and advanced together with that dictionary
    /// under _backgroundTaskGate.
    /// </summary>
    private long _nextBackgroundTaskId;
    private long? _mountRefreshGeneration;
    private long? _powerPulseRefreshGeneration;
    /// <summary>
    /// Token source for the client's lifetime, separate from the per-call tokens that callers pass
    /// in.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    /// <summary>
    /// Replaced as a whole rather than edited in place (the record is copied with `with`). Readers
    /// therefore take the reference under _snapshotGate and then use it without holding the lock.
    /// </summary>
    private DeviceSnapshot _snapshot = DeviceSnapshot.Empty;
    private readonly object _snapshotGate = new();
    private readonly object _snapshotNotificationGate = new();
    private readonly object _operationLogGate = new();
    /// <summary>
    /// Both this map and the set below compare keys ordinally, so keys that differ only by case are
    /// kept apart.
    /// </summary>
    private readonly Dictionary<string, string> _loggedOperationStates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _scheduledUtcSyncDiagnostics = new(StringComparer.Ordinal);
    private SnapshotNotification? _pendingSnapshotNotification;
    private bool _snapshotNotificationDispatching;
    private long _snapshotRevision;
    private long _lastSnapshotNotificationRevision;
    private bool _powerPulseReadbackPending;
    private long _powerPulseReadbackEpoch;
    private uint? _powerPulseExpectedOperationId;
    private long _mountModelRevision;
    private long _mountModelResetRevision;
    private ulong? _mountModelUptimeMs;
    /// <summary>
    /// Read with Volatile.Read before a mount request so that UpdateMount can compare it with the
    /// value at the time the response arrives.
    /// </summary>
    private long _sessionGeneration;
    private bool _weatherDeliveryRefreshRunning;
    private CancellationTokenSource? _weatherDeliveryRefreshCancellation;
    private long? _weatherDeliveryAttemptGeneration;
    private long _weatherDeliveryAttemptTimestamp;
    private long _weatherDeliveryRevision;
    private ulong? _weatherDeliveryUptime;
    private long _weatherTelemetryRevision;
    private ulong? _weatherTelemetryUptime;
    /// <summary>
    /// Completed elsewhere when the first full read-back finishes. ConnectAsync replaces it with a
    /// new signal once it has faulted.
    /// </summary>
    private TaskCompletionSource _firstRefresh = NewSignal();

    /// <summary>
    /// A null transport throws at once. A null timeProvider falls back to the system clock, and a
    /// null logger falls back to a no-op logger. The four transport handlers are attached here,
    /// before any StartAsync call, so that a session established during ConnectAsync is seen.
    /// </summary>
    public DeviceClient(
        IDeviceTransport transport,
        TimeProvider? timeProvider = null,
        bool refreshAllOnSessionEstablished = true,
        DeviceObservationPipelineOptions? observationOptions = null,
        Microsoft.Extensions.Logging.ILogger<DeviceClient>? logger = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _refreshAllOnSessionEstablished = refreshAllOnSessionEstablished;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DeviceClient>.Instance;
        Observations = new DeviceObservationPipeline(observationOptions);
        _transport.SessionEstablished += OnSessionEstablished;
        _transport.SessionLost += OnSessionLost;
        _transport.TelemetryReceived += OnTelemetryReceived;
        _transport.EventReceived += OnEventReceived;
    }

    /// <summary>
    /// The configuration-session client: establishing the session completes ConnectAsync without the
    /// full read-back, since a USB service session allows only GET_DEVICE_INFO, GET_NETWORK,
    /// GET_CONFIG and PATCH_CONFIG. A client that does not own the session leaves it undisposed.
    /// </summary>
    public DeviceClient(
        IDeviceTransport transport,
        TimeSpan? requestTimeout,
        bool ownsSession,
        Microsoft.Extensions.Logging.ILogger<DeviceClient>? logger = null)
        : this(transport, null, false, null, logger)
    {
        // Set after the chained constructor has run with the system clock, no automatic full
        // refresh and default observation options.
        _requestTimeout = requestTimeout;
        _ownsSession = ownsSession;
    }

    public DeviceObservationPipeline Observations { get; }

    /// <summary>
    /// Returns the current snapshot reference. The lock keeps the read ordered with writers that
    /// swap in a new snapshot.
    /// </summary>
    public DeviceSnapshot Snapshot
    {
        get
        {
            lock (_snapshotGate)
            {
                return _snapshot;
            }
        }
    }

    /// <summary>
    /// Zero is allowed and only negative ages throw. Each of the eight components is passed through
    /// RefreshQuality with the same `now`, so they are all judged against one instant. The `with`
    /// expression builds a copy, so the stored snapshot and its quality flags stay unchanged.
    /// </summary>
    public DeviceSnapshot SnapshotWithFreshness(TimeSpan maximumAge)
    {
        if (maximumAge < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAge));
        }

        var snapshot = Snapshot;
        var now = _timeProvider.GetUtcNow();
        return snapshot with
        {
            DeviceInfo = RefreshQuality(snapshot.DeviceInfo, now, maximumAge),
            Network = RefreshQuality(snapshot.Network, now, maximumAge),
            Configuration = RefreshQuality(snapshot.Configuration, now, maximumAge),
            Mount = RefreshQuality(snapshot.Mount, now, maximumAge),
            Weather = RefreshQuality(snapshot.Weather, now, maximumAge),
            Gps = RefreshQuality(snapshot.Gps, now, maximumAge),
            Events = RefreshQuality(snapshot.Events, now, maximumAge),
            PowerSchedule = RefreshQuality(snapshot.PowerSchedule, now, maximumAge)
        };
    }

    public event EventHandler<DeviceSnapshot>? SnapshotChanged;
    public event EventHandler<DeviceSnapshotSessionEventArgs>? SessionSnapshotChanged;
    public event EventHandler<DeviceSessionGenerationChangedEventArgs>? SessionGenerationChanged;

    /// <summary>
    /// True only while the transport reports SessionState.Active.
    /// </summary>
    public bool IsConnected => _transport.State == SessionState.Active;

    /// <summary>
    /// Handlers added here attach straight to the transport's event, next to the client's own
    /// OnSessionLost handler from the constructor. Removing one therefore also goes through the
    /// transport.
    /// </summary>
    public event EventHandler? SessionLost
    {
        add => _transport.SessionLost += value;
        remove => _transport.SessionLost -= value;
    }

    public event EventHandler<WireMessage>? TelemetryReceived
    {
        add => _transport.TelemetryReceived += value;
        remove => _transport.TelemetryReceived -= value;
    }

    public event EventHandler<WireMessage>? EventReceived
    {
        add => _transport.EventReceived += value;
        remove => _transport.EventReceived -= value;
    }

    /// <summary>
    /// Example: the first connect's read-back faults. On the next call, retry is true and a fresh
    /// signal is created. If StartAsync finds the session already Active and nothing has completed
    /// the new signal, this method runs RefreshAllAsync itself. If the first read-back succeeded
    /// earlier, the final await finishes at once after StartAsync.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A failed first read-back is not final: a later connect waits on a new signal, and reads
        // back again itself when the session is already up.
        var retry = _firstRefresh.Task.IsFaulted;
        if (retry) _firstRefresh = NewSignal();
        await _transport.StartAsync(cancellationToken).ConfigureAwait(false);
        // The IsCompleted check skips a second read-back when session handling during StartAsync
        // has already completed the new signal.
        if (retry && _transport.State == SessionState.Active && !_firstRefresh.Task.IsCompleted)
            await RefreshAllAsync(cancellationToken).ConfigureAwait(false);
        // The cancellation token stops only this wait; the signal itself keeps its state for later
        // callers.
        await _firstRefresh.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The read pattern: send GET_DEVICE_INFO, map the data, then hand UpdateReadback the source,
    /// component, device uptime and a function that stores the value as Fresh with the current
    /// time. The caller gets the mapped value, not the merged snapshot.
    /// </summary>
    public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_DEVICE_INFO", cancellationToken: cancellationToken).ConfigureAwait(false);
        var value = MapDeviceInfo(response.Data);
        UpdateReadback(ObservationSource.DeviceInfoReadback, ObservationComponents.DeviceInfo, response.UptimeMs,
            (current, now) => current with { DeviceInfo = Fresh(value, now, response.UptimeMs) });
        return value;
    }

    /// <summary>
    /// Same read pattern as GetDeviceInfoAsync, applied to the network component.
    /// </summary>
    public async Task<NetworkState> GetNetworkAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_NETWORK", cancellationToken: cancellationToken).ConfigureAwait(false);
        var value = MapNetwork(response.Data);
        UpdateReadback(ObservationSource.NetworkReadback, ObservationComponents.Network, response.UptimeMs,
            (current, now) => current with { Network = Fresh(value, now, response.UptimeMs) });
        return value;
    }

    /// <summary>
    /// Same read pattern, for configuration. RefreshConfigAsync sends the same request but stores
    /// the result another way.
    /// </summary>
    public async Task<ConfigurationState> GetConfigAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_CONFIG", cancellationToken: cancellationToken).ConfigureAwait(false);
        var value = MapConfiguration(response.Data);
        UpdateReadback(ObservationSource.ConfigurationReadback, ObservationComponents.Configuration, response.UptimeMs,
            (current, now) => current with { Configuration = Fresh(value, now, response.UptimeMs) });
        return value;
    }

    /// <summary>
    /// Stores through UpdateConfiguration with DataQuality.Fresh rather than through UpdateReadback
    /// with an observation source.
    /// </summary>
    public async Task<ConfigurationState> RefreshConfigAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_CONFIG", cancellationToken: cancellationToken).ConfigureAwait(false);
        var config = MapConfiguration(response.Data);
        UpdateConfiguration(config, DataQuality.Fresh, response.UptimeMs);
        return config;
    }

    /// <summary>
    /// An operationId of 0 is refused before anything is sent. The changes are written with
    /// snake_case member names under changes.network, and expectedRevision is sent as
    /// expected_revision. This method catches nothing, so DeviceRejectedException and
    /// TransportException reach the caller, unlike in the mount operations below.
    /// </summary>
    public async Task<ConfigurationWriteResult> PatchNetworkAsync(
        uint operationId, uint expectedRevision,
        NetworkConfiguration network, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(network);
        if (operationId == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(operationId));
        }

        var response = await SendOperationAsync("PATCH_CONFIG", new
        {
            operation_id = operationId,
            expected_revision = expectedRevision,
            changes = new
            {
                network = new
                {
                    static_ip = network.StaticIp,
                    static_subnet = network.StaticSubnet,
                    static_gateway = network.StaticGateway,
                    static_dns = network.StaticDns,
                    app_server_port = network.AppServerPort,
                    mount_ip = network.MountIp,
                    mount_port = network.MountPort
                }
            }
        }, cancellationToken).ConfigureAwait(false);
        // JsonElement.GetProperty throws KeyNotFoundException when the response has no data
        // member.
        var data = response.Root.GetProperty("data");
        // Falls back to the caller's operationId when the reply has none. applied_revision stays
        // null when it is absent.
        return new ConfigurationWriteResult(
            UInt32(data, "operation_id") ?? operationId,
            ParseOperationState(String(data, "status")),
            UInt32(data, "applied_revision"),
            null);
    }

    // --- Mount & Weather ---
    public async Task<MountState> GetMountAsync(CancellationToken cancellationToken = default)
    {
        // The generation and readback context are captured before the request. UpdateMount can
        // then see that the session changed while the request was in flight, and a null result
        // from it becomes SessionLostException.
        var sessionGeneration = Volatile.Read(ref _sessionGeneration);
        var readbackContext = CaptureMountReadbackContext();
        var response = await GetDataAsync("GET_MOUNT", cancellationToken: cancellationToken).ConfigureAwait(false);
        var mount = MapMount(response.Data);
        return UpdateMount(
            mount,
            DataQuality.Fresh,
            response.UptimeMs,
            readbackContext,
            sessionGeneration)
            ?? throw new SessionLostException("The device session changed while reading mount state.");
    }

    /// <summary>
    /// Same as GetMountAsync apart from the exception message. The polling loops below call this
    /// method.
    /// </summary>
    public async Task<MountState> RefreshMountAsync(CancellationToken cancellationToken = default)
    {
        var sessionGeneration = Volatile.Read(ref _sessionGeneration);
        var readbackContext = CaptureMountReadbackContext();
        var response = await GetDataAsync("GET_MOUNT", cancellationToken: cancellationToken).ConfigureAwait(false);
        var mount = MapMount(response.Data);
        return UpdateMount(
            mount,
            DataQuality.Fresh,
            response.UptimeMs,
            readbackContext,
            sessionGeneration)
            ?? throw new SessionLostException("The device session changed while refreshing mount state.");
    }

    /// <summary>
    /// A rejection yields Rejected with no operation id and the device's code, or UNKNOWN_ERROR if
    /// there is none. A transport failure yields ResultUnknown. Acceptance needs both status
    /// ACCEPTED and an operation_id, otherwise the result is INVALID_ACCEPTANCE. Cancellation is
    /// not caught and propagates.
    /// </summary>
    public async Task<MountTestResult> TestMountAsync(CancellationToken cancellationToken = default)
    {
        uint? operationId = null;
        try
        {
            var acceptance = await SendOperationAsync("TEST_MOUNT", null, cancellationToken).ConfigureAwait(false);
            var data = acceptance.Root.GetProperty("data");
            operationId = UInt32(data, "operation_id");
            if (String(data, "status") != "ACCEPTED" || operationId is null)
            {
                return new MountTestResult(OperationState.ResultUnknown, operationId, null, null, "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            return new MountTestResult(OperationState.Rejected, null, null, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new MountTestResult(OperationState.ResultUnknown, operationId, null, null, exception.Message);
        }

        // The deadline comes from _timeProvider, so a fake clock drives the five-second limit. It
        // is checked only before each poll, so a poll that is already in flight can finish after
        // the deadline.
        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(5);
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                // The id comparison makes the loop ignore a test result left over from an earlier
                // operation. Any other state, including one still running, falls through to the
                // delay and the next poll.
                if (mount.Test.OperationId == operationId &&
                    mount.Test.State.KnownValue == "SUCCEEDED")
                {
                    return new MountTestResult(
                        OperationState.Succeeded,
                        operationId,
                        mount.Test.MountFirmware,
                        mount.Test.RttMs,
                        null);
                }
                if (mount.Test.OperationId == operationId &&
                    mount.Test.State.KnownValue == "FAILED")
                {
                    return new MountTestResult(
                        OperationState.Failed,
                        operationId,
                        mount.Test.MountFirmware,
                        mount.Test.RttMs,
                        mount.Test.FailureCode ?? "UNKNOWN_FAILURE");
                }
            }
            catch (TransportException exception)
            {
                // A transport failure while polling ends the wait at once as ResultUnknown,
                // keeping the accepted id.
                return new MountTestResult(OperationState.ResultUnknown, operationId, null, null, exception.Message);
            }
            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        // Reached when no poll within five seconds showed SUCCEEDED or FAILED for this id.
        return new MountTestResult(OperationState.ResultUnknown, operationId, null, null, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Follows the same accept-then-poll shape as TestMountAsync, with
    /// MountJulianDateMeasurementTimeout as the limit. It recognizes three terminal states for the
    /// accepted id: SUCCEEDED, FAILED and RESULT_UNKNOWN.
    /// </summary>
    public async Task<MountJulianDateMeasurementResult> MeasureMountJulianDateAsync(
        CancellationToken cancellationToken = default)
    {
        uint? operationId = null;
        try
        {
            var acceptance = await SendOperationAsync(
                "MEASURE_JD",
                null,
                cancellationToken).ConfigureAwait(false);
            var data = acceptance.Root.GetProperty("data");
            operationId = UInt32(data, "operation_id");
            if (String(data, "status") != "ACCEPTED" || operationId is null)
            {
                return new MountJulianDateMeasurementResult(
                    OperationState.ResultUnknown,
                    operationId,
                    null,
                    "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            return new MountJulianDateMeasurementResult(
                OperationState.Rejected,
                null,
                null,
                exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new MountJulianDateMeasurementResult(
                OperationState.ResultUnknown,
                operationId,
                null,
                exception.Message);
        }

        var deadline = _timeProvider.GetUtcNow() + MountJulianDateMeasurementTimeout;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var state = (await RefreshMountAsync(cancellationToken).ConfigureAwait(false))
                    .JulianDateMeasurement;
                // operationId is non-null at this point because acceptance required it. States for
                // other ids are skipped.
                if (state.OperationId == operationId)
                {
                    if (state.State.KnownValue == "SUCCEEDED")
                    {
                        // SUCCEEDED counts only when the sample carries MountJulianMicroseconds.
                        // Without it the result is Failed with MISSING_MEASUREMENT_SAMPLE.
                        return state.Sample?.MountJulianMicroseconds is null
                            ? new MountJulianDateMeasurementResult(
                                OperationState.Failed,
                                operationId,
                                null,
                                "MISSING_MEASUREMENT_SAMPLE")
                            : new MountJulianDateMeasurementResult(
                                OperationState.Succeeded,
                                operationId,
                                state.Sample,
                                null);
                    }
                    // Unlike the success-without-sample case, a FAILED result still returns
                    // whatever sample the device reported.
                    if (state.State.KnownValue == "FAILED")
                    {
                        return new MountJulianDateMeasurementResult(
                            OperationState.Failed,
                            operationId,
                            state.Sample,
                            state.FailureCode ?? "UNKNOWN_FAILURE");
                    }
                    if (state.State.KnownValue == "RESULT_UNKNOWN")
                    {
                        return new MountJulianDateMeasurementResult(
                            OperationState.ResultUnknown,
                            operationId,
                            state.Sample,
                            state.FailureCode ?? "RESULT_UNKNOWN");
                    }
                }
            }
            catch (TransportException exception)
            {
                return new MountJulianDateMeasurementResult(
                    OperationState.ResultUnknown,
                    operationId,
                    null,
                    exception.Message);
            }

            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken)
                .ConfigureAwait(false);
        }
        return new MountJulianDateMeasurementResult(
            OperationState.ResultUnknown,
            operationId,
            null,
            "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Same read pattern as GetDeviceInfoAsync, for weather.
    /// </summary>
    public async Task<WeatherState> GetWeatherAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_WEATHER", cancellationToken: cancellationToken).ConfigureAwait(false);
        var value = MapWeather(response.Data);
        UpdateReadback(ObservationSource.WeatherReadback, ObservationComponents.Weather, response.UptimeMs,
            (current, now) => current with { Weather = Fresh(value, now, response.UptimeMs) });
        return value;
    }

    /// <summary>
    /// Stores through UpdateWeather with DataQuality.Fresh instead of UpdateReadback.
    /// </summary>
    public async Task<WeatherState> RefreshWeatherAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_WEATHER", cancellationToken: cancellationToken).ConfigureAwait(false);
        var weather = MapWeather(response.Data);
        UpdateWeather(weather, DataQuality.Fresh, response.UptimeMs);
        return weather;
    }

    public async Task<RefractionResult> SetRefractionAsync(
        string mode,
        CancellationToken cancellationToken = default)
    {
        // Only these three modes are accepted, and any other string throws before a command is
        // sent. The check is ordinal and case-sensitive.
        if (mode is not ("DISABLED" or "WHEN_NOT_TRACKING" or "CONTINUOUS_15S_FILTER"))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), "Unsupported refraction mode.");
        }

        uint? operationId = null;
        try
        {
            var acceptance = await SendOperationAsync(
                "SET_REFRACTION",
                new { mode },
                cancellationToken).ConfigureAwait(false);
            var data = acceptance.Root.GetProperty("data");
            operationId = UInt32(data, "operation_id");
            if (String(data, "status") != "ACCEPTED" || operationId is null)
            {
                return new RefractionResult(
                    OperationState.ResultUnknown,
                    operationId,
                    null,
                    "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            return new RefractionResult(
                OperationState.Rejected,
                null,
                null,
                exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new RefractionResult(
                OperationState.ResultUnknown,
                operationId,
                null,
                exception.Message);
        }

        // SET_REFRACTION is given twelve seconds, measured on _timeProvider, before the loop gives
        // up with TERMINAL_STATUS_TIMEOUT.
        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(12);
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                var setState = mount.Refraction.Set;
                if (setState.OperationId == operationId)
                {
                    if (setState.State.KnownValue == "SUCCEEDED")
                    {
                        var observedMode = mount.Refraction.Mode.KnownValue;
                        // SUCCEEDED is not trusted alone: the mode read back must equal the
                        // requested one. For example, a request for CONTINUOUS_15S_FILTER that
                        // reads back DISABLED gives Failed with READBACK_MISMATCH.
                        return observedMode == mode
                            ? new RefractionResult(
                                OperationState.Succeeded,
                                operationId,
                                observedMode,
                                null)
                            : new RefractionResult(
                                OperationState.Failed,
                                operationId,
                                observedMode,
                                "READBACK_MISMATCH");
                    }
                    if (setState.State.KnownValue == "FAILED")
                    {
                        // The readback failure code takes precedence over the write failure code,
                        // and UNKNOWN_FAILURE is used when neither is set.
                        return new RefractionResult(
                            OperationState.Failed,
                            operationId,
                            mount.Refraction.Mode.KnownValue,
                            setState.Readback.FailureCode ?? setState.Write.FailureCode ?? "UNKNOWN_FAILURE");
                    }
                    if (setState.State.KnownValue == "RESULT_UNKNOWN")
                    {
                        return new RefractionResult(
                            OperationState.ResultUnknown,
                            operationId,
                            mount.Refraction.Mode.KnownValue,
                            setState.Readback.FailureCode ?? setState.Write.FailureCode ?? "RESULT_UNKNOWN");
                    }
                }
            }
            catch (TransportException exception)
            {
                // Here the mode field is null, whereas terminal results from the poll carry the
                // mode read back.
                return new RefractionResult(OperationState.ResultUnknown, operationId, null, exception.Message);
            }

            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken)
                .ConfigureAwait(false);
        }
        return new RefractionResult(
            OperationState.ResultUnknown,
            operationId,
            null,
            "TERMINAL_STATUS_TIMEOUT");
    }
}
