/*
 * Keeps the client's cached device snapshot in step with the device session. It does this through
 * a serialized full read-back, handlers for session-established, session-lost, telemetry and event
 * messages from the transport, and background read-backs that those handlers schedule. Each
 * handler builds a candidate snapshot under _snapshotGate, passes it to PublishObservation, and
 * stores it and bumps _snapshotRevision only when that returns an update. A session generation
 * counter, incremented on every establish and loss, lets in-flight work notice that its session is
 * gone and drop its results. Background work is tracked in _backgroundTasks under
 * _backgroundTaskGate so DisposeAsync can await it after setting _disposed.
 */
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;
using System.Text.Json;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// Reads all seven device data sets one after another and installs them as a single fresh
    /// snapshot. Callers and the reconnect path are serialized by _refreshLock. The first outcome,
    /// success or failure, settles _firstRefresh; later calls cannot change it because only TrySet
    /// methods are used.
    /// </summary>
    public async Task RefreshAllAsync(CancellationToken cancellationToken = default)
    {
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var sessionGeneration = Volatile.Read(ref _sessionGeneration);
        try
        {
            var refreshStartedAt = _timeProvider.GetUtcNow();
            MountReadbackContext readbackContext = CaptureMountReadbackContext();
            // Requests are awaited in sequence, not in parallel; any transport failure or
            // cancellation skips the snapshot update entirely and reaches the catch blocks.
            var deviceInfoResponse = await GetDataAsync("GET_DEVICE_INFO", cancellationToken: cancellationToken).ConfigureAwait(false);
            var networkResponse = await GetDataAsync("GET_NETWORK", cancellationToken: cancellationToken).ConfigureAwait(false);
            var configResponse = await GetDataAsync("GET_CONFIG", cancellationToken: cancellationToken).ConfigureAwait(false);
            var mountResponse = await GetDataAsync("GET_MOUNT", cancellationToken: cancellationToken).ConfigureAwait(false);
            var weatherResponse = await GetDataAsync("GET_WEATHER", cancellationToken: cancellationToken).ConfigureAwait(false);
            var gpsResponse = await GetDataAsync("GET_GPS", cancellationToken: cancellationToken).ConfigureAwait(false);
            var eventResponse = await GetDataAsync("GET_EVENTS", new { after_seq = 0 }, cancellationToken).ConfigureAwait(false);
            var deviceInfoValue = MapDeviceInfo(deviceInfoResponse.Data);
            var networkValue = MapNetwork(networkResponse.Data);
            var configValue = MapConfiguration(configResponse.Data);
            var mountValue = MapMount(mountResponse.Data);
            var weatherValue = MapWeather(weatherResponse.Data);
            var gpsValue = MapGps(gpsResponse.Data);
            var eventValue = MapEvents(eventResponse.Data);
            var observedAt = _timeProvider.GetUtcNow();
            // MaximumUptime gets every response's device uptime, for example 1200, 1250 and 1310
            // ms give a combined value of 1310, so the snapshot is tied to the latest device time
            // seen during the read-back.
            var combinedUptime = MaximumUptime(deviceInfoResponse.UptimeMs, networkResponse.UptimeMs, configResponse.UptimeMs, mountResponse.UptimeMs, weatherResponse.UptimeMs, gpsResponse.UptimeMs, eventResponse.UptimeMs);
            // A false result means the session generation no longer matches, and the whole
            // read-back is rejected rather than stored for a session it does not belong to.
            if (!UpdateSnapshotPreservingNewerTelemetry(
                    new DeviceSnapshot(
                        Fresh(deviceInfoValue, observedAt, deviceInfoResponse.UptimeMs),
                        Fresh(networkValue, observedAt, networkResponse.UptimeMs),
                        Fresh(configValue, observedAt, configResponse.UptimeMs),
                        Fresh(mountValue, observedAt, mountResponse.UptimeMs),
                        Fresh(weatherValue, observedAt, weatherResponse.UptimeMs),
                        Fresh(gpsValue, observedAt, gpsResponse.UptimeMs),
                        Fresh(eventValue, observedAt, eventResponse.UptimeMs),
                        null),
                    refreshStartedAt,
                    combinedUptime,
                    gpsValue.Utc.EstimateAtSnapshot(gpsValue.Timing),
                    readbackContext,
                    sessionGeneration))
                throw new SessionLostException("The device session changed during the complete read-back.");
            // The auto_sync.runtime object from the same configuration response drives a
            // diagnostic log when its state is one of the terminal UTC-sync failure states.
            var autoSync = Object(Object(configResponse.Data, "auto_sync"), "runtime");
            var autoSyncState = String(autoSync, "state");
            if (IsUtcSyncDiagnosticTerminalState(autoSyncState))
                LogUtcSyncDiagnosticSnapshot(UInt32(autoSync, "operation_id"), autoSyncState, configResponse.Data, mountResponse.Data);
            // Reached only after the snapshot was accepted, so waiters on _firstRefresh see a
            // populated snapshot.
            _firstRefresh.TrySetResult();
        }
        catch (SessionLostException) when (Volatile.Read(ref _sessionGeneration) != sessionGeneration) { throw; }
        catch (Exception exception) { _firstRefresh.TrySetException(exception); throw; }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// Unsubscribes first so the transport stops delivering new messages. It then sets _disposed
    /// and cancels _lifetime under the gate, so no new background task can be admitted. A second
    /// call still unsubscribes but returns at the _disposed check.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _transport.SessionEstablished -= OnSessionEstablished;
        _transport.SessionLost -= OnSessionLost;
        _transport.TelemetryReceived -= OnTelemetryReceived;
        _transport.EventReceived -= OnEventReceived;
        Task[] scheduledRefreshes;
        lock (_backgroundTaskGate)
        {
            if (_disposed) return;
            _disposed = true;
            _lifetime.Cancel();
            // Copies the tracked tasks while still holding the gate; tasks remove themselves under
            // the same gate, so the copy is a consistent set.
            scheduledRefreshes = [.. _backgroundTasks.Values];
        }
        // Wait only for tasks that were already admitted before the disposed
        // flag became visible. No new reconnect refresh can start afterwards.
        await Task.WhenAll(scheduledRefreshes).ConfigureAwait(false);
        // Acquiring and releasing the refresh lock waits out any RefreshAllAsync or diagnostic
        // read-back still holding it, so the semaphore is not disposed while in use.
        await _refreshLock.WaitAsync().ConfigureAwait(false);
        _refreshLock.Release();
        _refreshLock.Dispose();
        _lifetime.Dispose();
        await Observations.DisposeAsync().ConfigureAwait(false);
        // The transport is disposed only when this client owns the session; a shared transport
        // stays open.
        if (_ownsSession) await _transport.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a new session generation, resets power-pulse and mount-model tracking and the cached
    /// weather delivery, then either schedules a tracked full read-back or, when that option is
    /// off, completes _firstRefresh at once. No snapshot-changed event is raised here; the
    /// read-back raises its own.
    /// </summary>
    private void OnSessionEstablished(object? sender, EventArgs args)
    {
        lock (_backgroundTaskGate) { if (_disposed) return; }
        CancelWeatherDeliveryRefresh();
        // Incrementing the generation invalidates any read-back or scheduled task that captured
        // the previous value.
        var generation = Interlocked.Increment(ref _sessionGeneration);
        _logger.LogInformation("Device session established. Generation={Generation}", generation);
        RaiseSessionGenerationChanged(generation, true);
        lock (_snapshotGate)
        {
            _powerPulseReadbackPending = false;
            _powerPulseExpectedOperationId = null;
            // Bumping the epoch tells any pending power-pulse read-back that its expectation
            // belongs to an earlier session.
            _powerPulseReadbackEpoch++;
            // The firmware may have restarted while this host was reconnecting.
            // Do not retain uptimeMs from the previous TCP session as a monotonic
            // floor for observations accepted after the handshake.
            ClearMountModelForSessionChange();
            _snapshot = ClearCachedWeatherDelivery(_snapshot);
            // ObservationComponents.None publishes the session boundary without claiming any
            // component as observed; the revision only moves if the publication is accepted.
            var update = PublishObservation(_snapshot, ObservationSource.SessionEstablished, ObservationComponents.None, _timeProvider.GetUtcNow());
            if (update is not null)
            {
                _snapshot = update.Snapshot;
                _snapshotRevision++;
            }
        }
        if (_refreshAllOnSessionEstablished)
        {
            lock (_backgroundTaskGate)
            {
                // Checked again because _disposed may have been set between the first check and
                // here.
                if (_disposed) return;
                var taskId = ++_nextBackgroundTaskId;
                // Registration completes only after the task is in _backgroundTasks, and the
                // task awaits it first, so its removal in finally can never precede the Add.
                // RunContinuationsAsynchronously keeps that continuation from running inline while
                // this thread still holds the gate.
                var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The task is created before it is added to the dictionary, but it first waits on
                // registered, which is completed only after the Add.
                var refreshTask = RunTrackedReconnectRefreshAsync(taskId, generation, registered.Task);
                _backgroundTasks.Add(taskId, refreshTask);
                registered.TrySetResult();
            }
        }
        else
        {
            _firstRefresh.TrySetResult();
        }
    }

    /// <summary>
    /// Runs one reconnect refresh for the given generation, then removes its own entry from
    /// _backgroundTasks.
    /// </summary>
    private async Task RunTrackedReconnectRefreshAsync(long taskId, long sessionGeneration, Task registered)
    {
        await registered.ConfigureAwait(false);
        try { await RefreshAfterReconnectAsync(sessionGeneration).ConfigureAwait(false); }
        finally { lock (_backgroundTaskGate) _backgroundTasks.Remove(taskId); }
    }

    /// <summary>
    /// Runs the full read-back, then, if the session is still the one that triggered it, keeps
    /// polling the mount while its power pulse is in BOOT_INHIBIT. No exception escapes, so the
    /// tracked task never faults DisposeAsync's wait.
    /// </summary>
    private async Task RefreshAfterReconnectAsync(long sessionGeneration)
    {
        try { await RefreshAllAsync(_lifetime.Token).ConfigureAwait(false); if (Volatile.Read(ref _sessionGeneration) == sessionGeneration) await RefreshMountAfterBootInhibitAsync(sessionGeneration, _lifetime.Token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is TransportException || (exception is OperationCanceledException && _lifetime.IsCancellationRequested))
        { if (exception is not OperationCanceledException) _logger.LogWarning(exception, "Complete read-back after reconnect failed. Generation={Generation}", sessionGeneration); }
        catch (Exception exception)
        { _logger.LogError(exception, "Unexpected complete read-back failure after reconnect. Generation={Generation}", sessionGeneration); }
    }

    /// <summary>
    /// Polls the mount until the cached pulse leaves BOOT_INHIBIT, the session stops being active,
    /// or the generation changes.
    /// </summary>
    private async Task RefreshMountAfterBootInhibitAsync(long sessionGeneration, CancellationToken cancellationToken)
    {
        while (_transport.State == SessionState.Active && Volatile.Read(ref _sessionGeneration) == sessionGeneration)
        {
            var pulse = Snapshot.Mount?.Value?.Pulse;
            if (pulse?.State.KnownValue != "BOOT_INHIBIT") return;
            // Waits for the reported remaining inhibit plus 100 ms, capped at 30 s before the
            // margin; for example 4500 gives 4600 ms, 90000 gives 30100 ms, and a missing or zero
            // value gives 250 ms.
            var delayMs = pulse.BootInhibitRemainingMs is { } value && value > 0 ? Math.Min(value, 30000UL) + 100 : 250UL;
            await Task.Delay(TimeSpan.FromMilliseconds(delayMs), _timeProvider, cancellationToken).ConfigureAwait(false);
            // The session may have dropped during the delay; the read is skipped so no request is
            // sent for a stale generation.
            if (_transport.State != SessionState.Active || Volatile.Read(ref _sessionGeneration) != sessionGeneration) return;
            await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts a new generation and replaces the snapshot with its disconnected form. Unlike other
    /// handlers, it stores the snapshot and increments the revision even when PublishObservation
    /// rejects the update, so subscribers always learn of the loss.
    /// </summary>
    private void OnSessionLost(object? sender, EventArgs args)
    {
        CancelWeatherDeliveryRefresh();
        var generation = Interlocked.Increment(ref _sessionGeneration);
        _logger.LogWarning("Device session lost. Generation={Generation}", generation);
        RaiseSessionGenerationChanged(generation, false);
        DeviceSnapshot snapshot;
        long revision;
        lock (_snapshotGate)
        {
            _powerPulseReadbackPending = false;
            _powerPulseExpectedOperationId = null;
            _powerPulseReadbackEpoch++;
            ClearMountModelForSessionChange();
            // All components are declared observed because marking disconnected affects every part
            // of the snapshot.
            var update = PublishObservation(_snapshot.MarkDisconnected(), ObservationSource.SessionLost, ObservationComponents.All, _timeProvider.GetUtcNow());
            snapshot = update?.Snapshot ?? _snapshot.MarkDisconnected();
            _snapshot = snapshot;
            revision = ++_snapshotRevision;
        }
        // Raised after leaving the lock, with the generation and revision captured inside it.
        RaiseSnapshotChanged(snapshot, generation, revision);
    }

    /// <summary>
    /// Merges mount, weather, GPS and auto-sync telemetry into the snapshot as a single
    /// observation. It ignores messages received while the session is not active and messages
    /// carrying none of the four objects. Follow-up read-backs are scheduled only after the lock is
    /// released.
    /// </summary>
    private void OnTelemetryReceived(object? sender, WireMessage message)
    {
        if (_transport.State != SessionState.Active) return;
        var data = Object(message.Root, "data");
        var mountPayload = Object(data, "mount");
        var weatherPayload = Object(data, "weather");
        var gpsPayload = Object(data, "gps");
        var autoSyncPayload = Object(data, "auto_sync");
        if (mountPayload.ValueKind != JsonValueKind.Object
            && weatherPayload.ValueKind != JsonValueKind.Object
            && gpsPayload.ValueKind != JsonValueKind.Object
            && autoSyncPayload.ValueKind != JsonValueKind.Object) return;
        DeviceObservation? updateRecord;
        DeviceSnapshot telemetrySnapshot;
        long telemetryGeneration;
        long telemetryRevision = 0;
        var refreshMountAfterAuthoritativeTcpLoss = false;
        var schedulableWeather = false;
        lock (_snapshotGate)
        {
            // Generation and snapshot are read together under the gate so the raised event matches
            // the state they were derived from.
            telemetryGeneration = Volatile.Read(ref _sessionGeneration);
            telemetrySnapshot = _snapshot;
            var stamp = _timeProvider.GetUtcNow();
            var observationUptime = UInt64(message.Root, "uptime_ms");
            var observedComponents = ObservationComponents.None;
            // Higher uptime may be observed before authoritative DEVICE_UP is
            // processed. The mount command and probe identities are delivered in
            // separate publication operations; committing only mount would treat
            // their inevitably later uptime difference as monotonicity failure.
            var preserveMountModel = PrepareMountModelForUptimeReset(ref telemetrySnapshot, ref observedComponents, observationUptime);
            if (mountPayload.ValueKind == JsonValueKind.Object)
            {
                // Mapping is given the previous mount state so fields absent from this message can
                // be carried over.
                var mount = MapMountTelemetry(mountPayload, telemetrySnapshot.Mount?.Value);
                if (preserveMountModel)
                    mount = mount with { Probe = mount.Probe with { MountModel = telemetrySnapshot.Mount?.Value?.Probe.MountModel } };
                // True only on a transition: the previous snapshot had the mount reachable and
                // this telemetry reports it unreachable. A repeated unreachable report does not
                // trigger a refresh.
                refreshMountAfterAuthoritativeTcpLoss = mount.Transport.Reachable == false
                    && telemetrySnapshot.Mount?.Value?.Transport.Reachable == true;
                telemetrySnapshot = telemetrySnapshot with { Mount = new SnapshotValue<MountState>(mount, DataQuality.Fresh, stamp, observationUptime) };
                observedComponents |= ObservationComponents.Mount;
            }
            if (weatherPayload.ValueKind == JsonValueKind.Object)
            {
                var weather = MapWeatherTelemetry(weatherPayload, telemetrySnapshot.Weather?.Value);
                telemetrySnapshot = telemetrySnapshot with { Weather = new SnapshotValue<WeatherState>(weather, DataQuality.Fresh, stamp, observationUptime) };
                observedComponents |= ObservationComponents.Weather;
            }
            if (gpsPayload.ValueKind == JsonValueKind.Object)
            {
                var gps = MapGpsTelemetry(gpsPayload, telemetrySnapshot.Gps?.Value);
                telemetrySnapshot = telemetrySnapshot with { Gps = new SnapshotValue<GpsState>(gps, DataQuality.Fresh, stamp, observationUptime) };
                observedComponents |= ObservationComponents.Gps;
            }
            if (autoSyncPayload.ValueKind == JsonValueKind.Object)
            {
                // Auto-sync runtime telemetry is folded into the existing configuration; when no
                // configuration has been read yet, that part is skipped.
                var configuration = telemetrySnapshot.Configuration?.Value;
                if (configuration is not null)
                {
                    var updatedConfiguration = configuration with { AutoSync = MapAutoSyncTelemetry(autoSyncPayload, configuration.AutoSync) };
                    telemetrySnapshot = telemetrySnapshot with { Configuration = new SnapshotValue<ConfigurationState>(updatedConfiguration, DataQuality.Fresh, stamp, observationUptime) };
                    observedComponents |= ObservationComponents.Configuration;
                }

                // Uses the mount from this snapshot, which may already be the one set from this
                // same message, so location synchronization is layered on top of it.
                var mount = telemetrySnapshot.Mount?.Value;
                if (mount is not null)
                {
                    var updatedMount = mount with { LocationSynchronization = MapLocationSynchronizationTelemetry(Object(autoSyncPayload, "location"), mount.LocationSynchronization) };
                    telemetrySnapshot = telemetrySnapshot with { Mount = new SnapshotValue<MountState>(updatedMount, DataQuality.Fresh, stamp, observationUptime) };
                    observedComponents |= ObservationComponents.Mount;
                }
            }
            var observedGps = telemetrySnapshot.Gps?.Value;
            // The message's seq and uptime_ms travel with the observation so PublishObservation
            // can order it against other observations.
            updateRecord = PublishObservation(telemetrySnapshot, ObservationSource.Telemetry, observedComponents, stamp, observationUptime, observedGps?.Utc.EstimateAtSnapshot(observedGps.Timing), observationSequence: UInt32(message.Root, "seq"));
            if (updateRecord is not null)
            {
                _snapshot = telemetrySnapshot = updateRecord.Snapshot;
                if (mountPayload.ValueKind == JsonValueKind.Object
                    && mountPayload.TryGetProperty("weather_push_state", out _))
                {
                    // Firmware additionally supplies a per-state and per-attempt
                    // monotonic age under weather_push (most importantly while
                    // DELIVERING). Without a firmware restart identity, read-back
                    // alone cannot establish device-clock freshness, so the host
                    // records only the terminal-edge trigger. Every mount
                    // telemetry tick can at most schedule one at-most-once GET and
                    // cannot create an age-polling loop.
                    _weatherTelemetryRevision++;
                    _weatherTelemetryUptime = observationUptime;
                    var weatherDeliveryState = telemetrySnapshot.Mount?.Value?.WeatherDelivery.State.KnownValue;
                    // Only the three terminal delivery states schedule a read-back; intermediate
                    // states only advance the weather revision and uptime.
                    schedulableWeather = weatherDeliveryState is "SUCCEEDED" or "FAILED" or "RESULT_UNKNOWN";
                }
                // When the mount model was carried across an uptime reset, the model revision and
                // its uptime advance to this observation.
                if (preserveMountModel)
                {
                    _mountModelRevision++;
                    _mountModelUptimeMs = observationUptime;
                }
                // telemetryRevision stays 0 when the update was rejected, but it is then never
                // used.
                telemetryRevision = ++_snapshotRevision;
            }
        }
        if (updateRecord is not null)
        {
            RaiseSnapshotChanged(telemetrySnapshot, telemetryGeneration, telemetryRevision);
            // Firmware may replace TCP before mount telemetry publication
            // catches up. Read the fresh daemon-owned identity without
            // awaiting inside the compatibility receiver; the detailed probe
            // has its own background cadence while TCP remains degraded.
            if (refreshMountAfterAuthoritativeTcpLoss)
                ScheduleMountDetailsRefresh();
            if (schedulableWeather)
                ScheduleWeatherDeliveryRefresh(telemetryGeneration);
        }
    }

    /// <summary>
    /// Starts at most one detailed GET_MOUNT per session generation to fill in the probe identity
    /// after TCP loss. The task is added to _backgroundTasks while the gate is held, and its
    /// finally takes the same gate on another thread, so its removal cannot run before the Add.
    /// </summary>
    private void ScheduleMountDetailsRefresh()
    {
        long generation;
        lock (_backgroundTaskGate)
        {
            generation = Volatile.Read(ref _sessionGeneration);
            if (_disposed || _mountRefreshGeneration == generation) return;
            _mountRefreshGeneration = generation;
            var taskId = ++_nextBackgroundTaskId;
            _backgroundTasks.Add(taskId, Task.Run(async delegate
            {
                try
                {
                    var response = await GetDataAsync("GET_MOUNT", cancellationToken: _lifetime.Token).ConfigureAwait(false);
                    // Cancellation and generation are checked both before and inside the snapshot
                    // lock, because either can change while waiting for the lock.
                    _lifetime.Token.ThrowIfCancellationRequested();
                    if (Volatile.Read(ref _sessionGeneration) != generation) return;
                    lock (_snapshotGate)
                    {
                        _lifetime.Token.ThrowIfCancellationRequested();
                        if (Volatile.Read(ref _sessionGeneration) != generation) return;
                        var probe = _snapshot.Mount?.Value?.Probe;
                        // A concurrent full response may already provide a
                        // newer model. A concurrent identity reset must not
                        // carry a model from the old service/device identity.
                        if (probe?.MountModel is not null
                            || probe?.TotalProtocolQueriesSinceReset != 0
                            || probe.FirmwareReceiveCorruptionRecoveriesSinceReset != 0)
                            return;
                        // The detailed read-back supplies the probe identity; the cached mount keeps
                        // its live telemetry fields.
                        var detailed = _snapshot with { Mount = _snapshot.Mount! with { Value = _snapshot.Mount.Value! with { Probe = MapMount(response.Data).Probe } } };
                        var update = PublishObservation(detailed, ObservationSource.MountReadback, ObservationComponents.Mount, _timeProvider.GetUtcNow(), response.UptimeMs, observationSequence: response.Sequence);
                        if (update is null) return;
                        _snapshot = update.Snapshot;
                        _mountModelRevision++;
                        _mountModelUptimeMs = response.UptimeMs;
                        var snapshot = update.Snapshot;
                        var revision = ++_snapshotRevision;
                        if (!_lifetime.IsCancellationRequested)
                            RaiseSnapshotChanged(snapshot, generation, revision);
                    }
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
                catch (TransportException exception) { _logger.LogWarning(exception, "Detailed mount read-back after TCP telemetry loss failed. Generation={Generation}", generation); }
                catch (Exception exception) { _logger.LogError(exception, "Unexpected detailed mount read-back failure. Generation={Generation}", generation); }
                finally { lock (_backgroundTaskGate) _backgroundTasks.Remove(taskId); }
            }));
        }
    }

    /// <summary>
    /// Turns a device event into an observation and, for power operations, applies it to the
    /// mount's pulse state. It also logs and schedules diagnostics for UTC auto-sync events. Events
    /// with no seq are dropped before anything else happens.
    /// </summary>
    private void OnEventReceived(object? sender, WireMessage message)
    {
        var seq = UInt32(message.Root, "seq");
        if (seq is not { } eventSeq) return;
        var observedUptime = UInt64(message.Root, "uptime_ms");
        var code = String(message.Root, "code");
        var powerOperationEvent = string.Equals(code, "POWER_OPERATION", StringComparison.Ordinal);
        // Clone makes the data element independent of the message's JsonDocument, since it is kept
        // in the DeviceEvent and used after this handler returns.
        var data = message.Root.TryGetProperty("data", out var detailProperty)
            ? detailProperty.Clone()
            : default;
        var utcSyncEvent = string.Equals(code, "AUTO_SYNC", StringComparison.Ordinal)
            && string.Equals(String(data, "scope"), "UTC", StringComparison.Ordinal);
        var utcSyncState = utcSyncEvent ? String(data, "state") : null;
        var utcOperationId = utcSyncEvent ? UInt32(data, "operation_id") : null;
        if (utcSyncEvent)
        {
            // Terminal failure states are logged as warnings; every other UTC sync state is logged
            // as information.
            var level = IsUtcSyncDiagnosticTerminalState(utcSyncState) ? LogLevel.Warning : LogLevel.Information;
            _logger.Log(level, "UTC synchronization event. OperationId={OperationId} State={State} EventSequence={EventSequence} DeviceUptimeMs={DeviceUptimeMs}", utcOperationId, utcSyncState, eventSeq, observedUptime);
        }
        var deviceEvent = new DeviceEvent(eventSeq, observedUptime, DomainEnum.Parse(code), data);
        var powerOperationAccepted = false;
        DeviceObservation? updateRecord = null;
        long updateGeneration;
        long updateRevision = 0;
        DeviceSnapshot snapshot;
        lock (_snapshotGate)
        {
            updateGeneration = Volatile.Read(ref _sessionGeneration);
            snapshot = _snapshot;
            var observedAt = _timeProvider.GetUtcNow();
            // The pulse is updated only when a mount value is cached; otherwise the event is still
            // published, but with no components observed.
            if (powerOperationEvent && snapshot.Mount?.Value is { } mount)
            {
                var pulse = MapPowerOperationEvent(data, mount.Pulse);
                snapshot = snapshot with { Mount = snapshot.Mount with { Value = mount with { Pulse = pulse } } };
                powerOperationAccepted = true;
            }
            updateRecord = PublishObservation(
                snapshot,
                ObservationSource.Event,
                powerOperationAccepted ? ObservationComponents.Mount : ObservationComponents.None,
                observedAt,
                observedUptime,
                observationSequence: eventSeq,
                deviceEvent: deviceEvent);
            if (updateRecord is not null)
            {
                _snapshot = snapshot = updateRecord.Snapshot;
                updateRevision = ++_snapshotRevision;
                // Any accepted power-operation event marks a pulse read-back as pending; an
                // expected operation id is recorded only for events that
                // IsAcceptedPowerOperationEvent accepts, otherwise it is cleared.
                if (powerOperationEvent)
                {
                    _powerPulseReadbackPending = true;
                    _powerPulseExpectedOperationId = IsAcceptedPowerOperationEvent(data) ? UInt32(data, "operation_id") : null;
                    _powerPulseReadbackEpoch++;
                }
            }
        }
        // The diagnostic is scheduled even when the observation was rejected, since it depends
        // only on the event's state.
        if (utcSyncEvent && IsUtcSyncDiagnosticTerminalState(utcSyncState))
            ScheduleUtcSyncDiagnosticRefresh(eventSeq, utcOperationId, utcSyncState!);
        if (updateRecord is null) return;
        // Reads as powerOperationAccepted || (DeviceUptimeReset && Mount != null); other accepted
        // events update the snapshot and revision without raising a change.
        if (powerOperationAccepted || updateRecord.DeviceUptimeReset && snapshot.Mount is not null)
            RaiseSnapshotChanged(snapshot, updateGeneration, updateRevision);
        if (powerOperationEvent) SchedulePowerPulseRefresh();
    }

    private static bool IsUtcSyncDiagnosticTerminalState(string? state) =>
        state is "FAILED" or "RESULT_UNKNOWN" or "HISTORY_FAILED";

    /// <summary>
    /// Schedules one tracked config-and-mount diagnostic capture per session generation, operation
    /// and terminal state. Events without an operation id are keyed by their sequence instead, for
    /// example "3|EVENT-17|FAILED".
    /// </summary>
    private void ScheduleUtcSyncDiagnosticRefresh(uint eventSequence, uint? operationId, string terminalState)
    {
        lock (_backgroundTaskGate)
        {
            var sessionGeneration = Volatile.Read(ref _sessionGeneration);
            // A repeated device event must not amplify into repeated telemetry
            // fetches.
            var operation = operationId?.ToString() ?? $"EVENT-{eventSequence}";
            var key = $"{sessionGeneration}|{operation}|{terminalState}";
            // HashSet.Add returns false for a key already present, so a repeated event with the
            // same key schedules nothing.
            if (_disposed || _transport.State != SessionState.Active || !_scheduledUtcSyncDiagnostics.Add(key)) return;
            // Once the set grows past 1024 keys it is emptied except for the current key, so older
            // keys can be scheduled again later.
            if (_scheduledUtcSyncDiagnostics.Count > 1024)
            {
                _scheduledUtcSyncDiagnostics.Clear();
                _scheduledUtcSyncDiagnostics.Add(key);
            }
            var taskId = ++_nextBackgroundTaskId;
            var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var refreshTask = RunTrackedUtcSyncDiagnosticRefreshAsync(
                taskId, sessionGeneration, operationId, terminalState, key, registered.Task);
            _backgroundTasks.Add(taskId, refreshTask);
            registered.TrySetResult();
        }
    }

    /// <summary>
    /// Captures configuration and mount under _refreshLock so the reads do not interleave with a
    /// full read-back. It tries at most twice, retrying only after a transport error on the first
    /// attempt.
    /// </summary>
    private async Task RunTrackedUtcSyncDiagnosticRefreshAsync(
        long taskId,
        long sessionGeneration,
        uint? triggerOperationId,
        string triggerState,
        string diagnosticKey,
        Task registered)
    {
        await registered.ConfigureAwait(false);
        var captured = false;
        try
        {
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    await _refreshLock.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                    try
                    {
                        // Active state and generation are checked before and after the reads, so
                        // nothing is logged for a session that ended in between.
                        if (_transport.State != SessionState.Active || Volatile.Read(ref _sessionGeneration) != sessionGeneration)
                            return;
                        var configuration = await GetDataAsync("GET_CONFIG", cancellationToken: _lifetime.Token).ConfigureAwait(false);
                        var mount = await GetDataAsync("GET_MOUNT", cancellationToken: _lifetime.Token).ConfigureAwait(false);
                        if (_transport.State != SessionState.Active || Volatile.Read(ref _sessionGeneration) != sessionGeneration)
                            return;
                        LogUtcSyncDiagnosticSnapshot(triggerOperationId, triggerState, configuration.Data, mount.Data);
                        captured = true;
                        return;
                    }
                    finally { _refreshLock.Release(); }
                }
                catch (TransportException exception) when (attempt < 2)
                {
                    _logger.LogWarning(exception, "UTC synchronization diagnostic read-back will be retried. OperationId={OperationId} State={State} Attempt={Attempt}", triggerOperationId, triggerState, attempt);
                    await Task.Delay(TimeSpan.FromMilliseconds(250), _timeProvider, _lifetime.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "UTC synchronization diagnostic read-back failed. OperationId={OperationId} State={State}", triggerOperationId, triggerState);
        }
        finally
        {
            lock (_backgroundTaskGate)
            {
                _backgroundTasks.Remove(taskId);
                // A failed or aborted fetch must not suppress a later capture
                // of the same still-unchanged terminal diagnostic.
                if (!captured) _scheduledUtcSyncDiagnostics.Remove(diagnosticKey);
            }
        }
    }
}
