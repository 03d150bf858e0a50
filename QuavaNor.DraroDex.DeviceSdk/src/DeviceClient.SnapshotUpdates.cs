/*
 * Keeps the client's cached DeviceSnapshot current as read-backs arrive, and runs a bounded pulse
 * read-back after power events. Each update takes _snapshotGate, merges the incoming section with
 * cached state, passes the result through PublishObservation, stores it, increments
 * _snapshotRevision, and raises the change after leaving the lock. Mount and full-snapshot updates
 * drop results whose session generation no longer matches. Epoch and revision counters captured in
 * a MountReadbackContext before a request let the reconcile methods tell a stale mount model or
 * pulse read-back from a current one. A separate warning log lines up the auto-sync runtime state
 * with the mount's synchronization state.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient {
    /// <summary>Writes one required-field correlation record around UTC synchronization.</summary>
    private void LogUtcSyncDiagnosticSnapshot(uint? triggerOperationId, string triggerState,
        JsonElement configuration, JsonElement mount) {
        // The nested objects pulled from configuration and mount here feed the structured fields
        // of the single warning below.
        var autoSync = Object(Object(configuration, "auto_sync"),
            "runtime");
        var cycles = Object(autoSync, "cycles");
        var mountStatus = Object(mount, "mount_status");
        var transport = Object(mount, "transport");
        var currentOperation = Object(mount, "current_operation");
        var probe = Object(mount, "probe");
        var counters = Object(mount, "counters");
        var syncTime = Object(mount, "sync_time");
        var runtimeOperation = UInt32(autoSync, "operation_id");
        var syncOperation = UInt32(syncTime, "operation_id");
        // Null when either operation id is missing. Otherwise true only when the runtime and mount
        // sync ids agree and, if a trigger id was given, it matches as well. Example: runtime 7
        // and sync 7 with no trigger gives true, the same with trigger 8 gives false, and a
        // missing sync id gives null.
        var correlationMatched = runtimeOperation.HasValue && syncOperation.HasValue
            ? runtimeOperation.Value == syncOperation.Value &&
              (!triggerOperationId.HasValue || triggerOperationId.Value == runtimeOperation.Value)
            : (bool?)null;
        // Microsoft.Extensions.Logging binds these arguments to the template placeholders by
        // position, so the argument order must follow the placeholder order exactly.
        _logger.LogWarning(
            "UTC synchronization diagnostic snapshot. TriggerOperationId={TriggerOperationId} RuntimeOperationId={RuntimeOperationId} " +
            "MountSyncOperationId={MountSyncOperationId} CorrelationMatched={CorrelationMatched} TriggerState={TriggerState} " +
            "State={State} Reason={Reason} SyncPath={SyncPath} TimestampReference={TimestampReference} EffectsArmed={EffectsArmed} " +
            "Samples={Samples} ValidSamples={ValidSamples} MinimumRttUs={MinimumRttUs} MedianRttUs={MedianRttUs} " +
            "UncertaintyUs={UncertaintyUs} GpsMinusMountOffsetUs={GpsMinusMountOffsetUs} ResidualUs={ResidualUs} " +
            "CyclesStarted={CyclesStarted} CyclesVerified={CyclesVerified} CyclesCorrected={CyclesCorrected} " +
            "CyclesDeferred={CyclesDeferred} CyclesFailed={CyclesFailed} CyclesResultUnknown={CyclesResultUnknown} " +
            "MountStatusCode={MountStatusCode} MountStatus={MountStatus} MountStatusAgeMs={MountStatusAgeMs} " +
            "MountReachable={MountReachable} MountTcpConnected={MountTcpConnected} MountOperationType={MountOperationType} " +
            "MountOperationCommand={MountOperationCommand} MountOperationStage={MountOperationStage} MountLastFailure={MountLastFailure} " +
            "ProbeTimeouts={ProbeTimeouts} ProbeInvalidResponses={ProbeInvalidResponses} MountTimeoutsTotal={MountTimeoutsTotal} " +
            "MountInvalidResponses={MountInvalidResponses} MountConnectionLosses={MountConnectionLosses} " +
            "EffectsStarted={EffectsStarted} EffectsSucceeded={EffectsSucceeded} EffectsFailed={EffectsFailed} " +
            "EffectsResultUnknown={EffectsResultUnknown} SyncTimeState={SyncTimeState} SyncTimeFailureCode={SyncTimeFailureCode}",
            triggerOperationId, runtimeOperation, syncOperation, correlationMatched, triggerState,
            String(autoSync, "state"), String(autoSync, "reason"),
            String(autoSync, "path"), String(autoSync, "timestamp_reference"),
            Bool(autoSync, "effects_armed"), UInt32(autoSync, "samples"),
            UInt32(autoSync, "valid_samples"), UInt32(autoSync, "minimum_rtt_us"),
            UInt32(autoSync, "median_rtt_us"), UInt32(autoSync, "uncertainty_us"),
            Int64(autoSync, "offset_us"), Int64(autoSync, "residual_us"),
            UInt64(cycles, "started"), UInt64(cycles, "verified"),
            UInt64(cycles, "corrected"), UInt64(cycles, "deferred"),
            UInt64(cycles, "failed"), UInt64(cycles, "result_unknown"),
            Int32(mountStatus, "code"), String(mountStatus, "name"),
            UInt64(mountStatus, "age_ms"), Bool(transport, "reachable"),
            Bool(transport, "tcp_connected"), String(currentOperation, "type"),
            String(currentOperation, "command"), String(currentOperation, "stage"),
            String(mount, "last_failure"), UInt64(probe, "timeouts"),
            UInt64(probe, "invalid_responses"), UInt64(counters, "mount_timeouts_total"),
            UInt64(counters, "invalid_responses"), UInt64(counters, "connection_losses"),
            UInt64(counters, "effects_started"), UInt64(counters, "effects_succeeded"),
            UInt64(counters, "effects_failed"), UInt64(counters, "effects_result_unknown"),
            String(syncTime, "state"), String(syncTime, "failure_code"));
    }

    /// <summary>Schedules one tracked fail-bounded PPS pulse read-back.</summary>
    private void SchedulePowerPulseRefresh() {
        // Captured before the worker starts so that, when the worker ends,
        // ShouldRestartPowerPulseRefresh can tell whether a newer power event moved the epoch
        // while it ran.
        var workerEpoch = CapturePowerPulseReadbackEpoch();
        lock (_backgroundTaskGate) {
            var sessionGeneration = Volatile.Read(ref _sessionGeneration);
            // Allows one worker per session generation: a matching marker means a worker already
            // runs for this session. Nothing new is scheduled after disposal.
            if (_disposed || _powerPulseRefreshGeneration == sessionGeneration) {
                return;
            }
            _powerPulseRefreshGeneration = sessionGeneration;
            var taskId = ++_nextBackgroundTaskId;
            // The worker first awaits this registration, so it cannot reach its cleanup and remove
            // taskId before the Add below has run. RunContinuationsAsynchronously keeps that
            // continuation from running inline inside TrySetResult while the gate is held.
            var registration =
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = RunTrackedPowerPulseRefreshAsync(taskId, sessionGeneration, workerEpoch, registration.Task);
            _backgroundTasks.Add(taskId, task);
            registration.TrySetResult();
        }
    }

    /// <summary>Runs a tracked pulse read-back worker and removes it from tracking when it ends.</summary>
    private async Task RunTrackedPowerPulseRefreshAsync(
        long taskId, long sessionGeneration, long workerEpoch, Task registered) {
        // Waits until SchedulePowerPulseRefresh has added this task to _backgroundTasks.
        await registered.ConfigureAwait(false);
        try {
            // Uses the lifetime token, so closing or disposing the client cancels the read-back.
            await RefreshPowerPulseUntilReadyAsync(sessionGeneration, _lifetime.Token)
                .ConfigureAwait(false);
        } finally {
            try {
                lock (_backgroundTaskGate) {
                    // Clears the marker only if it still holds this worker's generation, so a
                    // marker set for a newer session is left alone.
                    if (_powerPulseRefreshGeneration == sessionGeneration) {
                        _powerPulseRefreshGeneration = null;
                    }
                }

                // Restarts only for the same active session when a read-back is still pending
                // under a different epoch. The marker was cleared above, so the new schedule can
                // claim it. Example: a worker started at epoch 3, a power event moved the epoch to
                // 4 and the read-back is still pending, so one more worker runs.
                if (_transport.State == SessionState.Active &&
                    Volatile.Read(ref _sessionGeneration) == sessionGeneration &&
                    ShouldRestartPowerPulseRefresh(workerEpoch)) {
                    SchedulePowerPulseRefresh();
                }
            } finally {
                // The inner finally removes the task from tracking even if the restart check or
                // scheduling throws.
                lock (_backgroundTaskGate) {
                    _backgroundTasks.Remove(taskId);
                }
            }
        }
    }

    /// <summary>Confirms the pulse off/not-ready state through the current session's GET_MOUNT request.</summary>
    private async Task RefreshPowerPulseUntilReadyAsync(
        long sessionGeneration, CancellationToken cancellationToken) {
        // Kept so the final warning can carry the last transport failure. It stays null if no
        // attempt failed in transport.
        TransportException? lastTransportError = null;
        try {
            // At most 40 GET_MOUNT read-backs. Each one after the first waits
            // OperationPollingInterval on _timeProvider, and the wait is cancellable.
            for (var attempt = 0; attempt < 40; attempt++) {
                if (attempt > 0) {
                    await Task.Delay(
                        OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
                }

                // Checked before waiting for the lock and again after taking it, because the
                // session can end or change while this code waits.
                if (_transport.State != SessionState.Active ||
                    Volatile.Read(ref _sessionGeneration) != sessionGeneration) {
                    return;
                }

                // Serializes this read-back with other holders of _refreshLock, so their mount
                // requests and snapshot writes do not interleave.
                await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try {
                    if (_transport.State != SessionState.Active ||
                        Volatile.Read(ref _sessionGeneration) != sessionGeneration) {
                        return;
                    }

                    // Captured before the request, so reconciliation can see whether epochs or
                    // revisions moved while the request was in flight.
                    var readbackContext = CaptureMountReadbackContext();
                    ResponseData response;
                    try {
                        response = await GetDataAsync("GET_MOUNT", null, cancellationToken)
                            .ConfigureAwait(false);
                    } catch (TransportException exception) {
                        lastTransportError = exception;
                        // A transport failure uses up one attempt. The finally releases the lock,
                        // and the loop then delays and retries.
                        continue;
                    }
                    // Checked again after the await, because the response may come from a session
                    // that has since ended.
                    if (_transport.State != SessionState.Active ||
                        Volatile.Read(ref _sessionGeneration) != sessionGeneration) {
                        return;
                    }
                    var mount = MapMount(response.Data);
                    var updated = UpdateMount(mount, DataQuality.Fresh, response.UptimeMs,
                        readbackContext, sessionGeneration);
                    // UpdateMount returns null when the session generation moved, which ends this
                    // worker.
                    if (updated is null) {
                        return;
                    }

                    // READY alone is not enough. The pending flag must also be cleared, and
                    // ReconcilePowerPulseReadback clears it only for a current-epoch read-back
                    // with the expected operation id.
                    if (updated.Pulse.State.KnownValue == "READY" && !IsPowerPulseReadbackPending()) {
                        return;
                    }
                } finally {
                    _refreshLock.Release();
                }
            }

            // Reached only when all 40 attempts finished without confirming readiness or leaving
            // early.
            _logger.LogWarning(lastTransportError,
                "Mount pulse readiness was not confirmed after {Attempts} read-backs.", 40);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Close or dispose supersedes this bounded read-back.
        } catch (Exception exception) {
            // Any other failure is logged and swallowed, so the tracked task does not complete
            // faulted.
            _logger.LogWarning(exception, "Mount pulse read-back after a power event failed.");
        }
    }

    /// <summary>
    /// Stores a full-snapshot read-back but keeps cached sections that were received after
    /// refreshStartedAt. When a cached section is newer, its wrapper, including receipt time and
    /// quality, is kept, and only the fields listed below come from the cache. Returns false
    /// without storing anything if the session generation changed.
    /// </summary>
    private bool UpdateSnapshotPreservingNewerTelemetry(DeviceSnapshot snapshot, DateTimeOffset refreshStartedAt,
        ulong? deviceUptimeMs, DateTimeOffset? deviceTime,
        MountReadbackContext readbackContext, long sessionGeneration) {
        // Read before any merge, so weather delivery reconciliation gets the read-back's own mount
        // uptime even if the mount wrapper is later replaced by the cached one.
        ulong? previousMountUptime = snapshot.Mount?.DeviceUptimeMs;
        long? snapshotRevision;
        lock (_snapshotGate) {
            if (Volatile.Read(ref _sessionGeneration) != sessionGeneration) {
                return false;
            }
            // The power schedule always comes from the cache and is never taken from a read-back.
            snapshot = snapshot with { PowerSchedule = _snapshot.PowerSchedule };
            // Reconciles the mount model against the revision captured before the request. The
            // snapshot-level uptime is passed only as a fallback for detecting an uptime reset.
            if (snapshot.Mount is { } readbackMount && readbackMount.Value is { } readbackMountState) {
                snapshot = snapshot with {
                    Mount = readbackMount with {
                        Value = ReconcileMountModelReadback(readbackMountState, readbackMount.DeviceUptimeMs,
                            readbackContext.ModelRevision, deviceUptimeMs)
                    }
                };
            }
            // For a newer cached configuration, only AutoSync comes from the cache and the rest
            // comes from the read-back. The null-forgiving access assumes the read-back carries a
            // configuration.
            if (_snapshot.Configuration is { } configuration && configuration.ReceivedAt > refreshStartedAt) {
                var capturedConfiguration = snapshot.Configuration!.Value!;
                snapshot = snapshot with {
                    Configuration = configuration with {
                        Value = capturedConfiguration with { AutoSync = configuration.Value!.AutoSync }
                    }
                };
            }

            // For a newer cached mount, the power, status, transport link and location
            // synchronization fields come from the cache. Other mount fields, such as the probe
            // and pulse, stay from the read-back.
            if (_snapshot.Mount is { } mount && mount.ReceivedAt > refreshStartedAt) {
                var capturedMount = snapshot.Mount!.Value!;
                var cachedMount = mount.Value!;
                snapshot = snapshot with {
                    Mount = mount with {
                        Value = capturedMount with {
                            PowerState = cachedMount.PowerState,
                            Status = cachedMount.Status,
                            Transport = capturedMount.Transport with {
                                State = cachedMount.Transport.State,
                                TcpConnected = cachedMount.Transport.TcpConnected,
                                Reachable = cachedMount.Transport.Reachable
                            },
                            StatusDetail = cachedMount.StatusDetail,
                            LocationSynchronization = cachedMount.LocationSynchronization
                        }
                    }
                };
            }
            // Runs after the cache merge, so pulse and weather delivery reconciliation apply to
            // the merged mount.
            if (snapshot.Mount is { } capturedPulseMount && capturedPulseMount.Value is { } pulseMountState) {
                snapshot = snapshot with {
                    Mount = capturedPulseMount with {
                        Value = ReconcilePowerPulseReadback(pulseMountState,
                            readbackContext.PowerPulseEpoch) with {
                            WeatherDelivery = ReconcileWeatherDeliveryReadback(
                                pulseMountState.WeatherDelivery, previousMountUptime, readbackContext, true)
                        }
                    }
                };
            }

            // For a newer cached weather section, the measurement and freshness fields come from
            // the cache, and any other weather fields stay from the read-back.
            if (_snapshot.Weather is { } weather && weather.ReceivedAt > refreshStartedAt) {
                var capturedWeather = snapshot.Weather!.Value!;
                var cachedWeather = weather.Value!;
                snapshot = snapshot with {
                    Weather = weather with {
                        Value = capturedWeather with {
                            State = cachedWeather.State, SampleValid = cachedWeather.SampleValid,
                            Freshness = cachedWeather.Freshness, AgeMs = cachedWeather.AgeMs,
                            TemperatureCelsius = cachedWeather.TemperatureCelsius,
                            PressureHpa = cachedWeather.PressureHpa,
                            HumidityPercent = cachedWeather.HumidityPercent
                        }
                    }
                };
            }

            // For a newer cached GPS section, the fix, PPS, position, timing, readiness and policy
            // fields come from the cache, and the rest stay from the read-back.
            if (_snapshot.Gps is { } gps && gps.ReceivedAt > refreshStartedAt) {
                var capturedGps = snapshot.Gps!.Value!;
                var cachedGps = gps.Value!;
                snapshot = snapshot with {
                    Gps = gps with {
                        Value = capturedGps with {
                            State = cachedGps.State, PpsState = cachedGps.PpsState,
                            PpsAvailable = cachedGps.PpsAvailable,
                            TimeValid = cachedGps.TimeValid, PpsAgeUsAtSnapshot = cachedGps.PpsAgeUsAtSnapshot,
                            BackupBattery = cachedGps.BackupBattery,
                            LatitudeDegrees = cachedGps.LatitudeDegrees,
                            LongitudeDegrees = cachedGps.LongitudeDegrees,
                            ElevationMeters = cachedGps.ElevationMeters,
                            Navigation = cachedGps.Navigation, Utc = cachedGps.Utc, Timing = cachedGps.Timing,
                            Fix = cachedGps.Fix,
                            QualityValid = cachedGps.QualityValid, QualityScore = cachedGps.QualityScore,
                            SynchronizationReady = cachedGps.SynchronizationReady,
                            IndicatorMode = cachedGps.IndicatorMode, TimeReady = cachedGps.TimeReady,
                            LocationReady = cachedGps.LocationReady,
                            TimePolicyGeneration = cachedGps.TimePolicyGeneration,
                            LocationPolicyGeneration = cachedGps.LocationPolicyGeneration,
                            TimeReason = cachedGps.TimeReason, LocationReason = cachedGps.LocationReason,
                            Qualification = cachedGps.Qualification
                        }
                    }
                };
            }
            // Passes mountModelResetChecked true because ReconcileMountModelReadback has already
            // handled any uptime reset for this read-back.
            var observation = PublishObservation(
                snapshot,
                ObservationSource.SnapshotReadback,
                ObservationComponents.All,
                _timeProvider.GetUtcNow(),
                deviceUptimeMs,
                deviceTime,
                mountModelResetChecked: true);
            // A read-back the pipeline does not publish is still stored, as the raised change
            // carries it.
            _snapshot = snapshot = observation?.Snapshot ?? snapshot;
            // Incremented under the gate, so each raised change carries a revision that matches
            // the order in which snapshots were stored.
            snapshotRevision = ++_snapshotRevision;
        }
        // Raised after the gate is released, so change handlers do not run while _snapshotGate is
        // held.
        RaiseSnapshotChanged(snapshot, sessionGeneration, snapshotRevision.Value);
        return true;
    }

    /// <summary>
    /// Returns null despite the non-nullable return type when the session generation changed, so
    /// callers must check for null before use. Otherwise it returns the mount as stored.
    /// </summary>
    private MountState UpdateMount(MountState mount, DataQuality quality, ulong? uptimeMs,
        MountReadbackContext readbackContext, long sessionGeneration) {
        DeviceSnapshot updated;
        long snapshotRevision;
        lock (_snapshotGate) {
            if (Volatile.Read(ref _sessionGeneration) != sessionGeneration) {
                return null!;
            }
            // The mount model is reconciled first because an uptime reset clears model state.
            // Pulse and weather delivery reconciliation then work on that result.
            mount = ReconcileMountModelReadback(mount, uptimeMs, readbackContext.ModelRevision);
            mount = ReconcilePowerPulseReadback(mount, readbackContext.PowerPulseEpoch) with {
                WeatherDelivery = ReconcileWeatherDeliveryReadback(
                    mount.WeatherDelivery, uptimeMs, readbackContext, true)
            };
            // Completion carries over: the flag is true if the read-back reports it or the cached
            // state confirms a current synchronization. The last synchronization time falls back
            // to the cached one when the read-back has none.
            var cachedSync = _snapshot.Mount?.Value?.LocationSynchronization;
            var synchronization = mount.LocationSynchronization with {
                SynchronizationCompleted = mount.LocationSynchronization.SynchronizationCompleted == true ||
                                           cachedSync?.IsCurrentSynchronizationConfirmed == true,
                LastSynchronizedAtUnixSeconds = mount.LocationSynchronization.LastSynchronizedAtUnixSeconds ??
                                                cachedSync?.LastSynchronizedAtUnixSeconds
            };
            // The final flag is then taken from IsCurrentSynchronizationConfirmed on the merged
            // value, not from the OR computed above.
            mount = mount with {
                LocationSynchronization = synchronization with {
                    SynchronizationCompleted = synchronization.IsCurrentSynchronizationConfirmed
                }
            };
            var receivedAt = _timeProvider.GetUtcNow();
            updated = _snapshot with {
                Mount = new SnapshotValue<MountState>(mount, quality, receivedAt, uptimeMs)
            };
            var observation = PublishObservation(
                updated, ObservationSource.MountReadback, ObservationComponents.Mount, receivedAt, uptimeMs,
                mountModelResetChecked: true);
            if (observation is not null) {
                updated = observation.Snapshot;
            }
            _snapshot = updated;
            snapshotRevision = ++_snapshotRevision;
        }
        RaiseSnapshotChanged(updated, sessionGeneration, snapshotRevision);
        // Returns the published mount, or the reconciled mount when the published snapshot has no
        // mount value.
        return updated.Mount?.Value ?? mount;
    }

    /// <summary>
    /// Read under the gate, so the value is consistent with writers that change the epoch while
    /// holding it.
    /// </summary>
    private long CapturePowerPulseReadbackEpoch() {
        lock (_snapshotGate) {
            return _powerPulseReadbackEpoch;
        }
    }

    /// <summary>
    /// Reads all staleness counters and the current observation session id together under one lock,
    /// so they describe the same moment.
    /// </summary>
    private MountReadbackContext CaptureMountReadbackContext() {
        lock (_snapshotGate) {
            return new MountReadbackContext(
                _powerPulseReadbackEpoch, _mountModelRevision, _weatherDeliveryRevision,
                _weatherTelemetryRevision, Observations.GetSnapshot().SessionId);
        }
    }

    /// <summary>
    /// Decides whether a read-back may keep its MountModel. Callers hold _snapshotGate, because
    /// this method reads and advances shared model counters and may clear the cached model.
    /// </summary>
    private MountState ReconcileMountModelReadback(MountState readback, ulong? uptimeMs, long requestRevision,
        ulong? snapshotUptimeMs = null) {
        // Detects an uptime reset from the read-back's uptime, or from the snapshot uptime when
        // that is missing.
        var sessionChanged = Observations.IsUptimeReset(uptimeMs ?? snapshotUptimeMs);
        if (sessionChanged) {
            // ownedRequest is computed before the clear bumps the revision. A read-back requested
            // under an older revision loses its model. A matching one skips the staleness test
            // below and is accepted.
            var ownedRequest = requestRevision == _mountModelRevision;
            ClearMountModelForSessionChange();
            if (!ownedRequest) {
                return readback with { Probe = readback.Probe with { MountModel = null } };
            }
        }

        // Null when either uptime is unknown. In C#, lifted comparisons with null are false, so an
        // unknown uptime never counts as older or newer.
        var comparison = uptimeMs is { } value && _mountModelUptimeMs is { } cached
            ? value.CompareTo(cached)
            : (int?)null;
        var readbackOlderByUptime = comparison < 0;
        var revisionChangedSinceRequest = requestRevision != _mountModelRevision;
        var revisionChangedWithNewerUptime = revisionChangedSinceRequest && comparison > 0;
        // Keeps the cached model when the request predates the last reset, the read-back is older
        // by uptime, or the revision moved since the request without a newer uptime. Example:
        // request revision 5, current revision 6, read-back uptime 1000 against cached 900 is
        // accepted, while 800 keeps the cached model.
        if (!sessionChanged &&
            (requestRevision < _mountModelResetRevision || readbackOlderByUptime ||
             revisionChangedSinceRequest && !revisionChangedWithNewerUptime)) {
            return readback with { Probe = readback.Probe with { MountModel = _snapshot.Mount?.Value?.Probe.MountModel } };
        }

        // An accepted read-back becomes the new reference. The revision bump makes requests
        // already in flight compare against this uptime.
        _mountModelRevision++;
        _mountModelUptimeMs = uptimeMs;
        return readback;
    }

    /// <summary>
    /// Shared entry into Observations.Publish. It first applies the side effects of an uptime reset
    /// to the snapshot and the set of changed components.
    /// </summary>
    private DeviceObservation? PublishObservation(
        DeviceSnapshot snapshot,
        ObservationSource source,
        ObservationComponents changedComponents,
        DateTimeOffset receivedAt,
        ulong? deviceUptimeMs = null,
        DateTimeOffset? deviceTime = null,
        uint? observationSequence = null,
        DeviceEvent? deviceEvent = null,
        bool mountModelResetChecked = false,
        bool useQualityTimestamps = false) {
        // Evaluated once and reused below for clearing weather delivery.
        var uptimeReset = Observations.IsUptimeReset(deviceUptimeMs);
        if (!mountModelResetChecked) {
            PrepareMountModelForUptimeReset(ref snapshot, ref changedComponents, deviceUptimeMs);
        }

        // The mount and full-snapshot read-back paths reconcile weather delivery themselves, so
        // they are skipped here. Other sources clear cached delivery on a reset and pass whether
        // the source is telemetry.
        if (uptimeReset && source != ObservationSource.MountReadback &&
            source != ObservationSource.SnapshotReadback) {
            snapshot = ClearCachedWeatherDelivery(snapshot, source == ObservationSource.Telemetry);
            if (snapshot.Mount is not null) {
                changedComponents |= ObservationComponents.Mount;
            }
        }
        // With quality timestamps, a changed mount section is stamped with this observation's
        // receipt time, so its freshness counts from this read-back.
        if (useQualityTimestamps && snapshot.Mount is { } stampedMount && changedComponents.HasFlag(ObservationComponents.Mount)) {
            snapshot = snapshot with { Mount = stampedMount with { ReceivedAt = receivedAt } };
        }
        var observation = Observations.Publish(
            snapshot, source, changedComponents, receivedAt, deviceUptimeMs,
            deviceTime, observationSequence, deviceEvent);
        // On a new observation session, the weather revisions advance and their uptimes are
        // cleared, so contexts captured earlier no longer match.
        if (observation?.BeginsNewSession == true) {
            _weatherDeliveryRevision++;
            _weatherTelemetryRevision++;
            _weatherDeliveryUptime = null;
            _weatherTelemetryUptime = null;
        }

        return observation;
    }

    /// <summary>
    /// Returns true when an uptime reset is detected. The mount is then forced into the changed
    /// components and marked Unknown quality if it was not already part of this change, since its
    /// cached content belongs to the earlier device session.
    /// </summary>
    private bool PrepareMountModelForUptimeReset(
        ref DeviceSnapshot snapshot, ref ObservationComponents changedComponents,
        ulong? deviceUptimeMs) {
        if (!Observations.IsUptimeReset(deviceUptimeMs)) {
            return false;
        }

        ClearMountModelForSessionChange();
        snapshot = ClearCachedMountModel(snapshot);
        if (snapshot.Mount is { } mount) {
            if (!changedComponents.HasFlag(ObservationComponents.Mount)) {
                snapshot = snapshot with { Mount = mount.WithQuality(DataQuality.Unknown) };
            }

            changedComponents |= ObservationComponents.Mount;
        }

        return true;
    }

    /// <summary>
    /// Recording the bumped revision as the reset revision makes every request captured earlier
    /// fail the reset check. The model is also removed from the cached snapshot.
    /// </summary>
    private void ClearMountModelForSessionChange() {
        _mountModelUptimeMs = null;
        _mountModelResetRevision = ++_mountModelRevision;
        _snapshot = ClearCachedMountModel(_snapshot);
    }

    /// <summary>
    /// Returns the snapshot unchanged when it has no mount or the mount has no value.
    /// </summary>
    private static DeviceSnapshot ClearCachedMountModel(DeviceSnapshot snapshot) {
        if (snapshot.Mount is not { Value: { } mountState } mount) {
            return snapshot;
        }

        return snapshot with {
            Mount = mount with { Value = mountState with { Probe = mountState.Probe with { MountModel = null } } }
        };
    }

    private bool IsPowerPulseReadbackPending() {
        lock (_snapshotGate) {
            return _powerPulseReadbackPending;
        }
    }

    /// <summary>
    /// True only when a read-back is still pending and the epoch has moved since the worker
    /// captured it.
    /// </summary>
    private bool ShouldRestartPowerPulseRefresh(long workerEpoch) {
        lock (_snapshotGate) {
            return _powerPulseReadbackPending && _powerPulseReadbackEpoch != workerEpoch;
        }
    }

    /// <summary>
    /// Callers hold _snapshotGate. While a read-back is pending, a stale epoch or a mismatched
    /// operation id keeps the cached pulse, or Unknown if there is none. Only a current, matching
    /// READY clears the pending state.
    /// </summary>
    private MountState ReconcilePowerPulseReadback(MountState readback, long requestEpoch) {
        if (!_powerPulseReadbackPending) {
            return readback;
        }

        var requestIsCurrent = requestEpoch == _powerPulseReadbackEpoch;
        var expectedOperationConfirmed = _powerPulseExpectedOperationId is not { } expected ||
                                         readback.Pulse.OperationId == expected;
        if (!requestIsCurrent || !expectedOperationConfirmed) {
            var retainedPulse = _snapshot.Mount?.Value?.Pulse ?? MountPulseState.Unknown;
            return readback with { Pulse = retainedPulse };
        }

        if (readback.Pulse.State.KnownValue == "READY") {
            _powerPulseReadbackPending = false;
            _powerPulseExpectedOperationId = null;
        }

        return readback;
    }

    /// <summary>
    /// Completion carries over: once the cached AutoSync reports time synchronization completed, a
    /// read-back that does not report true keeps it true with the cached verification time. The
    /// generation is read only to tag the raised change, and it is not compared.
    /// </summary>
    private void UpdateConfiguration(ConfigurationState config, DataQuality quality, ulong? uptimeMs) {
        DeviceSnapshot updated;
        long sessionGeneration;
        long snapshotRevision;
        lock (_snapshotGate) {
            sessionGeneration = Volatile.Read(ref _sessionGeneration);
            var cached = _snapshot.Configuration?.Value?.AutoSync;
            if (cached?.TimeSynchronizationCompleted == true && config.AutoSync.TimeSynchronizationCompleted != true) {
                config = config with {
                    AutoSync = config.AutoSync with {
                        TimeSynchronizationCompleted = true,
                        SessionTimeVerifiedAtUnixSeconds = cached.SessionTimeVerifiedAtUnixSeconds
                    }
                };
            }
            var receivedAt = _timeProvider.GetUtcNow();
            updated = _snapshot with {
                Configuration = new SnapshotValue<ConfigurationState>(config, quality, receivedAt, uptimeMs)
            };
            var observation = PublishObservation(
                updated, ObservationSource.ConfigurationReadback, ObservationComponents.Configuration,
                receivedAt, uptimeMs);
            if (observation is not null) {
                updated = observation.Snapshot;
            }
            _snapshot = updated;
            snapshotRevision = ++_snapshotRevision;
        }
        RaiseSnapshotChanged(updated, sessionGeneration, snapshotRevision);
    }

    /// <summary>
    /// Replaces the weather section as a whole with the read-back. There is no merge with the cache
    /// and no session check.
    /// </summary>
    private void UpdateWeather(WeatherState weather, DataQuality quality, ulong? uptimeMs) {
        DeviceSnapshot updated;
        long sessionGeneration;
        long snapshotRevision;
        lock (_snapshotGate) {
            sessionGeneration = Volatile.Read(ref _sessionGeneration);
            var receivedAt = _timeProvider.GetUtcNow();
            updated = _snapshot with {
                Weather = new SnapshotValue<WeatherState>(weather, quality, receivedAt, uptimeMs)
            };
            var observation = PublishObservation(
                updated, ObservationSource.WeatherReadback, ObservationComponents.Weather,
                receivedAt, uptimeMs);
            if (observation is not null) {
                updated = observation.Snapshot;
            }
            _snapshot = updated;
            snapshotRevision = ++_snapshotRevision;
        }
        RaiseSnapshotChanged(updated, sessionGeneration, snapshotRevision);
    }

    /// <summary>
    /// Generic path: the caller's function builds the next snapshot from the current one and the
    /// receipt time. It runs inside _snapshotGate, so it must not block or take that gate again.
    /// </summary>
    private void UpdateReadback(ObservationSource source, ObservationComponents component,
        ulong? uptimeMs, Func<DeviceSnapshot, DateTimeOffset, DeviceSnapshot> update,
        DateTimeOffset? deviceTime = null) {
        DeviceSnapshot updated;
        long sessionGeneration;
        long snapshotRevision;
        lock (_snapshotGate) {
            sessionGeneration = Volatile.Read(ref _sessionGeneration);
            var receivedAt = _timeProvider.GetUtcNow();
            updated = update(_snapshot, receivedAt);
            var observation = PublishObservation(
                updated, source, component, receivedAt, uptimeMs, deviceTime);
            if (observation is not null) {
                updated = observation.Snapshot;
            }
            _snapshot = updated;
            snapshotRevision = ++_snapshotRevision;
        }
        RaiseSnapshotChanged(updated, sessionGeneration, snapshotRevision);
    }
}
