/*
 * Delivers client events and turns device JSON responses into domain state. Snapshot notifications
 * are merged under a lock so that at most one caller at a time dispatches them, and it always
 * delivers the newest pending revision. Each event handler runs in its own try block. Requests go
 * through the transport with the client's timeout, and every reply's `data` tree is walked to log
 * operation read-back changes once per state, using a bounded cache keyed by session generation.
 * Static mappers build records from JSON, telemetry mappers merge partial updates into the current
 * record with `with`, and validators enforce ranges with one-decimal precision.
 */
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// Works in two phases. Under the gate, the snapshot is stored as the single pending
    /// notification, unless its revision is not newer than the last one delivered or the one
    /// already pending. If no one is dispatching yet, this caller becomes the dispatcher and drains
    /// the pending slot outside the lock. Example: while revision 4 is being delivered, revision 5
    /// and then revision 6 arrive. Revision 6 replaces 5 in the slot, the dispatcher delivers 6
    /// next, and consumers never see 5.
    /// </summary>
    private void RaiseSnapshotChanged(
        DeviceSnapshot snapshot,
        long sessionGeneration,
        long snapshotRevision)
    {
        lock (_snapshotNotificationGate)
        {
            // `&&` binds tighter than `||`. The call is dropped when the revision was already
            // delivered, or when a pending notification with an equal or newer revision is
            // waiting.
            if (snapshotRevision <= _lastSnapshotNotificationRevision ||
                _pendingSnapshotNotification is { } pending &&
                pending.Revision >= snapshotRevision)
            {
                return;
            }

            // Coalesce bursts to the most recent committed state so slow
            // consumers observe bounded latency rather than an unbounded
            // backlog of intermediate snapshots.
            _pendingSnapshotNotification = new SnapshotNotification(
                new DeviceSnapshotSessionEventArgs(snapshot, sessionGeneration), snapshotRevision);
            // Another caller is already inside the drain loop below. It will pick up this pending
            // value on its next pass, so this caller returns without invoking any handlers.
            if (_snapshotNotificationDispatching)
            {
                return;
            }

            _snapshotNotificationDispatching = true;
        }

        // Handlers run outside the lock, so slow consumers never block producers. If a handler
        // raises a snapshot change again, that call only queues it and returns, because the
        // dispatching flag is still set.
        while (true)
        {
            SnapshotNotification notification;
            lock (_snapshotNotificationGate)
            {
                // The pending check and the flag reset happen under the same lock that producers
                // use. A producer therefore either sees the flag still set, and its value is
                // drained here, or sees it cleared and starts dispatching itself. No notification
                // is stranded.
                if (_pendingSnapshotNotification is not { } pending)
                {
                    _snapshotNotificationDispatching = false;
                    return;
                }

                notification = pending;
                // The delivered revision is recorded when it is taken, not after the handlers
                // finish. A newer revision raised while handlers run is still accepted, and equal
                // or older ones are rejected.
                _lastSnapshotNotificationRevision = pending.Revision;
                _pendingSnapshotNotification = null;
            }

            // Both events are raised for every drained notification. SnapshotChanged receives only
            // the snapshot. SessionSnapshotChanged receives the arguments that also carry the
            // session generation.
            if (SnapshotChanged is { } eventHandler)
            {
                // A server-driven snapshot notification is an application
                // event. Isolate handlers so one broken consumer cannot
                // abort transport cleanup or starve later consumers.
                foreach (EventHandler<DeviceSnapshot> handler
                    in eventHandler.GetInvocationList().Cast<EventHandler<DeviceSnapshot>>())
                {
                    try
                    {
                        handler(this, notification.EventArgs.Snapshot);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(
                            exception,
                            "Device snapshot consumer failed.");
                    }
                }
            }
            if (SessionSnapshotChanged is { } sessionEventHandler)
            {
                foreach (EventHandler<DeviceSnapshotSessionEventArgs> handler
                    in sessionEventHandler.GetInvocationList()
                        .Cast<EventHandler<DeviceSnapshotSessionEventArgs>>())
                {
                    try
                    {
                        handler(this, notification.EventArgs);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(
                            exception,
                            "Device session snapshot consumer failed.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raised synchronously once per call, with no merging or revision check. Each subscriber is
    /// invoked separately so that an exception is logged and the rest still run.
    /// </summary>
    private void RaiseSessionGenerationChanged(
        long sessionGeneration,
        bool connected)
    {
        if (SessionGenerationChanged is not { } eventHandler)
        {
            return;
        }

        var eventArgs = new DeviceSessionGenerationChangedEventArgs(
            sessionGeneration,
            connected);
        foreach (EventHandler<DeviceSessionGenerationChangedEventArgs> handler
            in eventHandler.GetInvocationList()
                .Cast<EventHandler<DeviceSessionGenerationChangedEventArgs>>())
        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Device session-generation consumer failed.");
            }
        }
    }

    /// <summary>
    /// Sends the command with the client-wide request timeout. It reads the top-level `data`
    /// property, which throws if it is absent, and returns it with the reply's `uptime_ms` and
    /// `seq`. Operation read-back logging sees the same cloned data that is returned.
    /// </summary>
    private async Task<ResponseData> GetDataAsync(
        string command,
        object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        WireMessage response = await _transport.SendAsync(command, parameters, _requestTimeout, cancellationToken:
            cancellationToken).ConfigureAwait(false);

        JsonElement data = response.Root.GetProperty("data");
        // Clone makes the returned element independent of the lifetime of the response's
        // JsonDocument, so callers can keep it after the reply is gone.
        JsonElement copiedData = data.Clone();
        LogOperationReadback(command, copiedData);
        return new ResponseData(copiedData, UInt64(response.Root, "uptime_ms")) { Sequence = UInt32(response.Root, "seq") };
    }

    /// <summary>
    /// Unlike GetDataAsync, this returns the whole wire message without cloning. Read-back is
    /// logged against the live `data` element before return.
    /// </summary>
    private async Task<WireMessage> SendOperationAsync(
        string command,
        object parameters,
        CancellationToken cancellationToken)
    {
        WireMessage response = await _transport.SendAsync(command, parameters, _requestTimeout, cancellationToken:
            cancellationToken).ConfigureAwait(false);
        LogOperationReadback(command, response.Root.GetProperty("data"));
        return response;
    }

    /// <summary>
    /// The walk starts at path `data`, so the paths built below look like
    /// `data.items[0].auto_sync.runtime`. Those paths are part of the dedupe key.
    /// </summary>
    private void LogOperationReadback(string command, JsonElement data)
    {
        // Operation coordinates can be returned by the manual response or by
        // the unified auto_sync.runtime projection. Both deliberately share
        // one firmware-session operation-ID space; neither is globally
        // monotonic or unique across device restarts or client sessions.
        VisitOperationReadback(command, data, "data");
    }

    /// <summary>
    /// A depth-first walk. Arrays recurse with an indexed path, scalars are ignored, and each
    /// object is checked for its own operation fields before the walk descends into its object- and
    /// array-valued properties.
    /// </summary>
    private void VisitOperationReadback(string command, JsonElement element, string path)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (JsonElement child in element.EnumerateArray())
            {
                VisitOperationReadback(command, child, $"{path}[{index++}]");
            }
            return;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var operationId = UInt32(element, "operation_id");
        // State is taken from the first of `status`, `state` or `result` that yields a value, and
        // reason from `reason`, `failure_code` or `error` in the same way, so differing payload
        // shapes feed one key.
        var state = String(element, "status") ?? String(element, "state") ?? String(element, "result");
        var reason = String(element, "reason") ?? String(element, "failure_code") ?? String(element, "error");
        // Only objects that carry both an operation_id and a non-blank state are logged. Other
        // objects are still searched for nested operations.
        if (operationId.HasValue && !string.IsNullOrWhiteSpace(state))
        {
            // The session generation, command and path are part of the key because operation IDs
            // repeat across sessions and between projections. Example:
            // `3|status|data.auto_sync.runtime|17`.
            var operationKey =
                $"{Volatile.Read(ref _sessionGeneration)}|{command}|{path}|{operationId.Value}";
            var stateKey = $"{state}|{reason}";
            bool shouldLog;
            lock (_operationLogGate)
            {
                // A line is logged when the key is new or its state-and-reason pair differs from
                // the one last logged. Repeated polls that report the same state stay silent.
                shouldLog = !_loggedOperationStates.TryGetValue(operationKey, out var previous)
                    || !string.Equals(previous, stateKey, StringComparison.Ordinal);
                if (shouldLog)
                {
                    // The cache is cleared completely when it holds 1024 entries and a new key
                    // arrives. After that, every operation seen again logs once more. Updating an
                    // existing key never triggers the clear.
                    if (_loggedOperationStates.Count >= 1024 &&
                        !_loggedOperationStates.ContainsKey(operationKey))
                    {
                        // The device result vocabulary is small, but malformed
                        // or third-party payloads must not retain an unbounded
                        // correlation cache.
                        _loggedOperationStates.Clear();
                    }
                    _loggedOperationStates[operationKey] = stateKey;
                }
            }
            if (shouldLog)
            {
                // Only FAILED, REJECTED and RESULT_UNKNOWN are raised to Warning. Every other
                // state, including unknown text, logs at Information.
                var level = state is "FAILED" or "REJECTED" or "RESULT_UNKNOWN"
                    ? LogLevel.Warning
                    : LogLevel.Information;
                // Matches objects reached through an `auto_sync` property's `runtime` child at any
                // depth, for example `data.auto_sync.runtime`. These get the detailed
                // synchronization record.
                if (path.EndsWith(".auto_sync.runtime", StringComparison.Ordinal))
                {
                    // operation_id is scoped to the active firmware runtime,
                    // not globally stable. Log the projection path as well as
                    // the ID to avoid conflating runtime and manual results.
                        JsonElement cycles = Object(element, "cycles");
                        // Placeholders bind by position. The 21 arguments must stay in template
                        // order. The JSON `path` field fills SyncPath, `offset_us` fills
                        // GpsMinusMountOffsetUs, and the walk path fills JsonPath.
                        _logger.Log(level,
                            "UTC synchronization runtime read-back changed. Command={Command} OperationId={OperationId} State={State} Reason={Reason} SyncPath={SyncPath} TimestampReference={TimestampReference} EffectsArmed={EffectsArmed} Samples={Samples} ValidSamples={ValidSamples} MinimumRttUs={MinimumRttUs} MedianRttUs={MedianRttUs} UncertaintyUs={UncertaintyUs} GpsMinusMountOffsetUs={GpsMinusMountOffsetUs} ResidualUs={ResidualUs} CyclesStarted={CyclesStarted} CyclesVerified={CyclesVerified} CyclesCorrected={CyclesCorrected} CyclesDeferred={CyclesDeferred} CyclesFailed={CyclesFailed} CyclesResultUnknown={CyclesResultUnknown} JsonPath={JsonPath}",
                            command,
                            operationId.Value,
                            state,
                            reason,
                            String(element, "path"),
                            String(element, "timestamp_reference"),
                            Bool(element, "effects_armed"),
                            UInt32(element, "samples"),
                            UInt32(element, "valid_samples"),
                            UInt32(element, "minimum_rtt_us"),
                            UInt32(element, "median_rtt_us"),
                            UInt32(element, "uncertainty_us"),
                            Int64(element, "offset_us"),
                            Int64(element, "residual_us"),
                            UInt64(cycles, "started"),
                            UInt64(cycles, "verified"),
                            UInt64(cycles, "corrected"),
                            UInt64(cycles, "deferred"),
                            UInt64(cycles, "failed"),
                            UInt64(cycles, "result_unknown"),
                            path);
                }
                else
                {
                    // Every other operation-bearing object gets a compact line with the same
                    // command, ID, state, reason and walk path.
                    _logger.Log(level,
                        "Operation read-back changed. Command={Command} OperationId={OperationId} State={State} Reason={Reason} Path={Path}",
                        command, operationId.Value, state, reason, path);
                }
            }
        }

        // The walk descends even after an object was logged, so operations nested inside another
        // operation's object are found as well.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                VisitOperationReadback(command, property.Value, path + "." + property.Name);
            }
        }
    }

    /// <summary>
    /// Stamps the value as Fresh, with the local receive time and the device uptime it came with.
    /// RefreshQuality later ages it using that receive time.
    /// </summary>
    private static SnapshotValue<T> Fresh<T>(T value, DateTimeOffset now, ulong? uptimeMs) =>
        new(value, DataQuality.Fresh, now, uptimeMs);

    /// <summary>
    /// Returns the largest non-null uptime, or null when all of them are null or none were passed.
    /// Example: (null, 500, 200) gives 500.
    /// </summary>
    private static ulong? MaximumUptime(params ulong?[] values)
    {
        ulong? maximum = null;
        foreach (ulong? value in values)
        {
            if (value is { } candidate && (maximum is null || candidate > maximum.Value))
            {
                maximum = candidate;
            }
        }
        return maximum;
    }

    /// <summary>
    /// Only a Fresh value strictly older than maximumAge becomes Stale. Null and non-Fresh values
    /// are returned unchanged. Example: received at 10:00:00, checked at 10:00:06 with a 5 s limit,
    /// gives Stale. At exactly 5 s it stays Fresh.
    /// </summary>
    private static SnapshotValue<T> RefreshQuality<T>(
        SnapshotValue<T> value,
        DateTimeOffset now,
        TimeSpan maximumAge) =>
        value is not null &&
        value.Quality == DataQuality.Fresh &&
        now - value.ReceivedAt > maximumAge
            ? value.WithQuality(DataQuality.Stale)
            : value;

    /// <summary>
    /// Reads the top level together with the nested `clock` and `build` objects. The clock state is
    /// checked against three named values, and a clone of the full payload is kept as raw data on
    /// the record.
    /// </summary>
    private static DeviceInfo MapDeviceInfo(JsonElement data)
    {
        JsonElement clock = Object(data, "clock");
        JsonElement build = Object(data, "build");
        return new DeviceInfo(
            RequiredString(data, "product_id"),
            String(data, "product"),
            String(data, "firmware_version"),
            String(data, "hardware_revision"),
            String(data, "serial_number"),
            String(data, "protocol_version"),
            DomainEnum.Parse(String(clock, "state"), "TRUSTED_HSE", "DEGRADED_HSI", "FAULT"),
            Bool(clock, "pps_utc_allowed"),
            Strings(data, "capabilities"),
            data.Clone())
        {
            BuildProfile = String(build, "profile"),
            FirmwareTarget = String(build, "target"),
            SourceRevision = String(build, "source_revision"),
            Toolchain = String(build, "toolchain"),
            ConfiguredMountVariant = String(build, "configured_mount_variant"),
            SerialNumberValid = Bool(data, "serial_number_valid"),
            DevelopmentMode = Bool(data, "development_mode"),
            AuthorizationMode = String(data, "authorization_mode")
        };
    }

    /// <summary>
    /// The network record is built positionally, so the argument order must follow the constructor.
    /// A clone of the payload is kept alongside the parsed fields.
    /// </summary>
    private static NetworkState MapNetwork(JsonElement data) => new(
        DomainEnum.Parse(String(data, "state"), "ONLINE", "OFFLINE", "DEGRADED", "CONFIGURATION_REQUIRED"),
        DomainEnum.Parse(String(data, "link"), "UP", "DOWN"),
        String(data, "mac"),
        String(data, "ip"),
        String(data, "gateway"),
        String(data, "dns"),
        Int32(data, "app_server_port"),
        data.Clone());

    /// <summary>
    /// A write state is produced only when `last_write` is a JSON object, and otherwise it is null.
    /// A missing operation_id in it becomes 0.
    /// </summary>
    private static ConfigurationState MapConfiguration(JsonElement data)
    {
        JsonElement lastWrite = Object(data, "last_write");
        ConfigurationWriteState? write = lastWrite.ValueKind == JsonValueKind.Object
            ? new ConfigurationWriteState(
                UInt32(lastWrite, "operation_id") ?? 0,
                DomainEnum.Parse(String(lastWrite, "status"), "ACCEPTED", "SAVING", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN"),
                UInt32(lastWrite, "base_revision"),
                UInt32(lastWrite, "applied_revision"),
                Bool(lastWrite, "restart_required"),
                Bool(lastWrite, "network_rebind_required"),
                String(lastWrite, "error"))
            : null;

        JsonElement weather = Object(data, "weather");
        JsonElement policy = Object(data, "gps_policy");
        JsonElement sync = Object(data, "auto_sync");
        JsonElement runtime = Object(sync, "runtime");
        JsonElement cycles = Object(runtime, "cycles");
        ulong? lastVerified = UInt64(sync, "last_time_verified_at");
        // The constructor arguments are positional. Adding or reordering fields in the record
        // requires matching changes here.
        return new ConfigurationState(
            DomainEnum.Parse(String(data, "state"), "ACTIVE", "DEFAULTS", "INVALID", "LOADING", "FAULT", "CONFIGURATION_REQUIRED"),
            Int32(data, "schema_version"),
            Bool(data, "using_defaults"),
            UInt32(data, "revision"),
            String(data, "static_ip"),
            String(data, "static_subnet"),
            NormalizeOptionalAddress(String(data, "static_gateway")),
            NormalizeOptionalAddress(String(data, "static_dns")),
            Int32(data, "app_server_port"),
            String(data, "mount_ip"),
            Int32(data, "mount_port"),
            DomainEnum.Parse(String(data, "mount_variant"), "V2", "V3"),
            Bool(data, "dark_mode"),
            write,
            data.Clone())
        {
            // Nested `weather`, `gps_policy`, `auto_sync`, `auto_sync.runtime` and
            // `runtime.cycles` objects fill the init-only sub-records. Runtime state names pass
            // through the same normalizers used for telemetry.
            NetworkConfigured = Bool(data, "network_configured"),
            Weather = new WeatherConfigurationState(
                Double(weather, "temperature_offset_celsius"),
                Double(weather, "pressure_offset_hpa"),
                Double(weather, "humidity_offset_percent"),
                RefractionMode(String(weather, "refraction_mode"))),
            GpsPolicy = new GpsPolicyState(
                Int32(policy, "minimum_satellites"),
                Double(policy, "maximum_hdop"),
                Int32(policy, "maximum_position_age_s"),
                Double(policy, "maximum_utc_age_s"),
                Int32(policy, "required_stable_fix_s"),
                Bool(policy, "require_valid_elevation")),
            AutoSync = new AutoSyncConfigurationState(
                Bool(sync, "enabled"),
                Bool(sync, "sync_utc_enabled"),
                Bool(sync, "sync_location_enabled"),
                DomainEnum.Parse(String(sync, "time_sync_mode"), "STATIONARY_FULL", "TRACKING_FINE_ALLOWED"),
                Int32(sync, "time_sync_interval_s"),
                lastVerified,
                UInt64(sync, "last_time_corrected_at"),
                false,
                UtcSynchronizationState(String(runtime, "state")),
                UtcSynchronizationReason(String(runtime, "reason")))
            {
                RuntimeOperationId = UInt32(runtime, "operation_id"),
                RuntimeTimestampReference = String(runtime, "timestamp_reference"),
                Cycles = new AutoSyncCycleCounters(
                    UInt64(cycles, "started"),
                    UInt64(cycles, "verified"),
                    UInt64(cycles, "corrected"),
                    UInt64(cycles, "deferred"),
                    UInt64(cycles, "failed"),
                    UInt64(cycles, "result_unknown"))
            }
        };
    }

    /// <summary>
    /// The all-zero address is treated as "not configured" and becomes null. Any other text,
    /// including an empty string, passes through unchanged.
    /// </summary>
    private static string? NormalizeOptionalAddress(string? value) =>
        value == "0.0.0.0" ? null : value;

    /// <summary>
    /// Every progress state collapses to Active. Any unrecognised text maps to ResultUnknown
    /// rather than throwing.
    /// </summary>
    private static OperationState ParseOperationState(string value) => value switch
    {
        "ACCEPTED" => OperationState.Accepted,
        "INITIALIZING" or "IDLE" or "ACTIVE" or "SAVING" => OperationState.Active,
        "SUCCEEDED" => OperationState.Succeeded,
        "DEFERRED" or "EFFECTS_DISARMED" => OperationState.Deferred,
        "FAILED" => OperationState.Failed,
        "RESULT_UNKNOWN" => OperationState.ResultUnknown,
        _ => OperationState.ResultUnknown
    };

    /// <summary>
    /// Active serves as the "not terminal" marker. Any unlisted value returns false and is
    /// treated as still running, so a new terminal state name must be added here.
    /// </summary>
    private static bool TryParseManualTerminalState(
        string value,
        out OperationState state)
    {
        // HISTORY_FAILED counts as Failed only in this manual-terminal parse, and REJECTED yields
        // Rejected. Progress names such as SAVING fall to Active, which makes the method return
        // false.
        state = value switch
        {
            "SUCCEEDED" => OperationState.Succeeded,
            "DEFERRED" or "EFFECTS_DISARMED" => OperationState.Deferred,
            "FAILED" or "HISTORY_FAILED" => OperationState.Failed,
            "REJECTED" => OperationState.Rejected,
            "RESULT_UNKNOWN" => OperationState.ResultUnknown,
            _ => OperationState.Active
        };
        return state != OperationState.Active;
    }

    /// <summary>
    /// Accepts finite values in the inclusive range -limit to +limit with at most one decimal
    /// place. Example: 1.25 gives 12.5, which rounds to 12, and the 0.5 gap throws. 1.2 gives
    /// 11.999…8, and the tiny gap passes because the tolerance absorbs binary floating-point error.
    /// </summary>
    private static void ValidateOffset(double value, double limit, string parameterName)
    {
        if (!double.IsFinite(value) || value < -limit || value > limit ||
            Math.Abs(value * 10 - Math.Round(value * 10, MidpointRounding.ToEven)) > 0.0000001)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"Value must be between {-limit:0.0} and {limit:0.0} with one decimal place.");
        }
    }

    /// <summary>
    /// Both bounds are inclusive. Example: with 1..30, both 1 and 30 pass, and 0 and 31 throw.
    /// </summary>
    private static void ValidateIntegerRange(
        int value,
        int minimum,
        int maximum,
        string parameterName)
    {
        if (value < minimum || value > maximum)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                $"Value must be between {minimum} and {maximum}.");
        }
    }

    /// <summary>
    /// Same finite check and one-decimal test as ValidateOffset, but with independent minimum and
    /// maximum bounds instead of a symmetric limit.
    /// </summary>
    private static void ValidateTenthRange(
        double value,
        double minimum,
        double maximum,
        string parameterName)
    {
        if (!double.IsFinite(value) || value < minimum || value > maximum ||
            Math.Abs(value * 10 - Math.Round(value * 10, MidpointRounding.ToEven)) > 0.0000001)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                $"Value must be between {minimum:0.0} and {maximum:0.0} with one decimal place.");
        }
    }

    /// <summary>
    /// Integer fields must match exactly. HDOP and UTC age are compared at one decimal, so
    /// read-back float noise does not cause a mismatch.
    /// </summary>
    private static bool PolicyMatches(
        GpsPolicyState actual,
        int minimumSatellites,
        double maximumHdop,
        int maximumPositionAgeSeconds,
        double maximumUtcAgeSeconds,
        int requiredStableFixSeconds,
        bool requireValidElevation) =>
        actual.MinimumSatellites == minimumSatellites &&
        SameTenth(actual.MaximumHdop, maximumHdop) &&
        actual.MaximumPositionAgeSeconds == maximumPositionAgeSeconds &&
        SameTenth(actual.MaximumUtcAgeSeconds, maximumUtcAgeSeconds) &&
        actual.RequiredStableFixSeconds == requiredStableFixSeconds &&
        actual.RequireValidElevation == requireValidElevation;

    /// <summary>
    /// A null actual value never matches. Otherwise both sides are rounded to one decimal with
    /// banker's rounding. Example: 1.96 and 2.04 both become 2.0 and match.
    /// </summary>
    private static bool SameTenth(double? actual, double expected)
    {
        return actual is { } value &&
               Math.Round(value, 1, MidpointRounding.ToEven) ==
               Math.Round(expected, 1, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Derives the activity, result and reject reason from one event `state`. Example: REJECTED
    /// with reason COOLDOWN gives activity COOLDOWN, no result, reject reason COOLDOWN and Active
    /// false. STARTED gives ACTIVE and Active true. Unknown states leave Active null.
    /// </summary>
    private static MountPulseState MapPowerOperationEvent(
        JsonElement data,
        MountPulseState current)
    {
        var eventState = String(data, "state");
        var activity = eventState switch
        {
            "STARTED" => "ACTIVE",
            "SUCCEEDED" => "COOLDOWN",
            "REJECTED" when String(data, "reason") == "COOLDOWN" => "COOLDOWN",
            _ => null
        };
        var result = eventState switch
        {
            "SUCCEEDED" => "SUCCEEDED",
            "FAILED" => "FAILED",
            "RESULT_UNKNOWN" => "RESULT_UNKNOWN",
            _ => null
        };
        var rejectReason = eventState == "REJECTED" ? String(data, "reason") : null;
        // The operation ID falls back to the current one when the event omits it. Both
        // remaining-time fields are cleared because an event carries no countdowns.
        return current with
        {
            State = DomainEnum.Parse(activity, "BOOT_INHIBIT", "READY", "ACTIVE", "COOLDOWN"),
            Result = DomainEnum.Parse(result, "SUCCEEDED", "FAILED", "RESULT_UNKNOWN", "NONE"),
            RejectReason = DomainEnum.Parse(rejectReason, "NONE", "INVALID_OPERATION_ID", "STALE_OPERATION_ID",
                "BOOT_INHIBIT", "POWER_STATE_UNKNOWN", "SERVICE", "BUSY", "COOLDOWN", "STORAGE_FAILURE"),
            Active = eventState switch
            {
                "STARTED" => true,
                "SUCCEEDED" or "FAILED" or "RESULT_UNKNOWN" or "REJECTED" => false,
                _ => null
            },
            OperationId = UInt32(data, "operation_id") ?? current.OperationId,
            BootInhibitRemainingMs = null,
            CooldownRemainingMs = null
        };
    }

    /// <summary>
    /// REJECTED is deliberately excluded, so only start and outcome states count as accepted. Any
    /// other or missing state gives false.
    /// </summary>
    private static bool IsAcceptedPowerOperationEvent(JsonElement data) =>
        String(data, "state") is "STARTED" or "SUCCEEDED" or "FAILED" or "RESULT_UNKNOWN";

    /// <summary>
    /// The step state is checked against the shared workflow vocabulary. The round-trip time and
    /// failure code are copied as read.
    /// </summary>
    private static WorkflowStepState MapWorkflowStep(JsonElement data) => new(
        WorkflowState(String(data, "state")),
        UInt64(data, "rtt_ms"),
        String(data, "failure_code"));

    private static DomainEnum WorkflowState(string value) => DomainEnum.Parse(
        value,
        "INITIALIZING",
        "IDLE",
        "ACTIVE",
        "SAVING",
        "SUCCEEDED",
        "FAILED",
        "RESULT_UNKNOWN");

    /// <summary>
    /// Aliases are rewritten to canonical names first, for example COLLECTING to MEASURING and
    /// SAVING to SAVING_HISTORY. An unrecognised name keeps its text in the second argument, with a
    /// null first argument.
    /// </summary>
    private static DomainEnum UtcSynchronizationState(string value)
    {
        var normalized = value switch
        {
            "ACTIVE" or "COLLECTING" => "MEASURING",
            "RECHECKING" => "RECHECKING_MOUNT",
            "WAITING_COARSE_PHASE" => "WAITING_PPS_PHASE",
            "SETTING_COARSE" => "SETTING_COARSE_UTC",
            "ADJUSTING" => "ADJUSTING_TIME",
            "SAVING" => "SAVING_HISTORY",
            _ => value
        };
        return new DomainEnum(
            UtcSynchronizationStates.IsKnown(normalized) ? normalized : null,
            normalized);
    }

    /// <summary>
    /// LEAP_BLACKOUT is renamed to LEAP_SECOND_BLACKOUT before parsing, and no list of allowed
    /// values is supplied.
    /// </summary>
    private static DomainEnum UtcSynchronizationReason(string value) => DomainEnum.Parse(
        value == "LEAP_BLACKOUT" ? "LEAP_SECOND_BLACKOUT" : value);

    private static DomainEnum RefractionMode(string value) => DomainEnum.Parse(
        value,
        "DISABLED",
        "WHEN_NOT_TRACKING",
        "CONTINUOUS_15S_FILTER");

    /// <summary>
    /// Merges the `utc` sub-object into the current state. Each field is replaced only when its
    /// property is present. Example: verified_at 0 marks completion false and sets the session
    /// value to 0, while the last verified time keeps its earlier nonzero value.
    /// </summary>
    private static AutoSyncConfigurationState MapAutoSyncTelemetry(
        JsonElement data,
        AutoSyncConfigurationState current)
    {
        JsonElement utc = Object(data, "utc");
        var hasVerifiedAt = utc.TryGetProperty("verified_at", out _);
        var verifiedAt = hasVerifiedAt ? UInt64(utc, "verified_at") : current.SessionTimeVerifiedAtUnixSeconds;
        return current with
        {
            TimeSynchronizationCompleted = hasVerifiedAt
                ? verifiedAt is > 0
                : current.TimeSynchronizationCompleted,
            RuntimeState = utc.TryGetProperty("state", out _)
                ? UtcSynchronizationState(String(utc, "state"))
                : current.RuntimeState,
            RuntimeReason = utc.TryGetProperty("reason", out _)
                ? UtcSynchronizationReason(String(utc, "reason"))
                : current.RuntimeReason,
            RuntimeOperationId = utc.TryGetProperty("operation_id", out _)
                ? UInt32(utc, "operation_id")
                : current.RuntimeOperationId,
            SessionTimeVerifiedAtUnixSeconds = verifiedAt,
            LastTimeVerifiedAtUnixSeconds = verifiedAt is > 0 ? verifiedAt : current.LastTimeVerifiedAtUnixSeconds
        };
    }

    /// <summary>
    /// A non-object payload leaves the state untouched. Unlike the other fields, State is always
    /// overwritten, even when `state` is absent.
    /// </summary>
    private static LocationSynchronizationState MapLocationSynchronizationTelemetry(
        JsonElement data,
        LocationSynchronizationState current)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return current;
        }

        // `at` is read once and drives both the completion flag and the last-synchronized time.
        // Only a value above zero updates that time.
        var at = UInt64(data, "at");
        LocationSynchronizationState updated = current with
        {
            State = WorkflowState(String(data, "state")),
            CompletedAgeMs = data.TryGetProperty("completed_age_ms", out _)
                ? UInt64(data, "completed_age_ms")
                : current.CompletedAgeMs,
            // Firmware schema 1 omitted `at` for a never-completed session.
            // Preserve that compatibility without deriving authority from
            // `code`, which also names terminal failures.
            SynchronizationCompleted = data.TryGetProperty("at", out _)
                ? at is > 0
                : data.TryGetProperty("synchronized", out _)
                    ? Bool(data, "synchronized")
                    : current.SynchronizationCompleted,
            LastSynchronizedAtUnixSeconds = at is > 0 ? at : current.LastSynchronizedAtUnixSeconds
        };
        // The completion flag set above is then replaced with IsCurrentSynchronizationConfirmed,
        // evaluated on the updated record.
        return updated with
        {
            SynchronizationCompleted = updated.IsCurrentSynchronizationConfirmed
        };
    }
}
