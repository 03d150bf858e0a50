/*
 * Turns device JSON payloads into immutable domain records for the mount, weather, GPS and event
 * pages, and keeps a cached mount weather-delivery state up to date in the background. Each
 * telemetry mapper builds on the caller's current record with `with` expressions. A field read
 * straight from the payload becomes null when the payload omits it. Only the fields guarded by a
 * presence check, a `??` fallback or an object-kind test keep their earlier value. The small typed
 * getters return null or a default element on any missing or mistyped value, so nested lookups on
 * partial payloads never throw. The weather-delivery refresh is scheduled under
 * `_backgroundTaskGate`, runs under `_refreshLock`, sends GET_MOUNT, merges the reply under
 * `_snapshotGate`, and raises the change event after that lock is released.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// Merges one mount telemetry message onto the current mount record. With no current record, it
    /// first builds a baseline by parsing null against each allowed value set, and uses that
    /// baseline instead.
    /// </summary>
    private static MountState MapMountTelemetry(
        JsonElement data,
        MountState? current)
    {
        // A missing or non-object `status` gives a default element, so every lookup under it below
        // yields null rather than throwing.
        var status = Object(data, "status");
        var mountStatus = MountStatus(
            String(status, "state"));
        // The payload is cloned so the stored element stays usable after the parsed document that
        // owns `data` is disposed.
        var baseline =
            current ?? new MountState(
                null,
                DomainEnum.Parse(null, "V2", "V3"),
                DomainEnum.Parse(null, "ON", "OFF", "UNKNOWN"),
                DomainEnum.Parse(
                    null,
                    "AUX_MAIN_ON",
                    "MOUNT_COMMUNICATION",
                    "UNKNOWN"),
                mountStatus,
                null,
                DomainEnum.Parse(
                    null,
                    "SUCCEEDED",
                    "FAILED",
                    "RESULT_UNKNOWN",
                    "NONE"),
                data.Clone());
        // Power state and status are always overwritten, so a message without `power_state`
        // replaces the old value with the null parse. A `tcp_connected` of false or missing maps
        // to DISCONNECTED, and only true maps to CONNECTED. MountModel is cleared only on an
        // explicit false. When the flag is true or missing, the model is read only if the key is
        // present and is otherwise kept. Weather delivery changes only its State, and only when
        // `weather_push_state` is present. FreshnessMs is carried over from the baseline, not read
        // from the message.
        return baseline with
        {
            PowerState = DomainEnum.Parse(
                String(data, "power_state"),
                "ON",
                "OFF",
                "UNKNOWN"),
            Status = mountStatus,
            Transport = baseline.Transport with
            {
                State = DomainEnum.Parse(
                    Bool(data, "tcp_connected") == true
                        ? "CONNECTED"
                        : "DISCONNECTED",
                    "DISCONNECTED",
                    "CONNECTED"),
                TcpConnected = Bool(data, "tcp_connected"),
                Reachable = Bool(data, "reachable")
            },
            StatusDetail = new MountStatusState(
                Bool(status, "valid"),
                Int32(status, "code"),
                mountStatus,
                UInt64(status, "age_ms"),
                baseline.StatusDetail.FreshnessMs),
            Probe = baseline.Probe with
            {
                MountModel = Bool(data, "tcp_connected") == false
                    ? null
                    : data.TryGetProperty("mount_model", out _)
                        ? String(data, "mount_model")
                        : baseline.Probe.MountModel
            },
            WeatherDelivery = data.TryGetProperty("weather_push_state", out _)
                ? baseline.WeatherDelivery with
                {
                    State = WorkflowState(String(
                        data,
                        "weather_push_state"))
                }
                : baseline.WeatherDelivery
        };
    }

    /// <summary>
    /// Parses a mount status string against the fixed set of states. Both the status field and the
    /// status detail of the mount telemetry merge use it.
    /// </summary>
    private static DomainEnum MountStatus(string? value)
    {
        return DomainEnum.Parse(
            value,
            "TRACKING",
            "STOPPED",
            "SLEWING_TO_PARK",
            "UNPARKING",
            "SLEWING_TO_HOME",
            "PARKED",
            "SLEWING_OR_STOPPING",
            "TRACKING_OFF_STATIONARY",
            "MOTORS_INHIBITED",
            "TRACKING_OUTSIDE_LIMITS",
            "SATELLITE_TRACKING",
            "USER_INTERVENTION_REQUIRED",
            "UNKNOWN");
    }

    /// <summary>
    /// Builds a complete weather record from a full weather reply with nested `sample` and
    /// `counters` objects. It does not merge with any earlier state, so every absent value becomes
    /// null.
    /// </summary>
    private static WeatherState MapWeather(JsonElement data)
    {
        // Missing `sample` or `counters` objects give default elements, so all the sample fields
        // or all the counter fields come out null together.
        var sample = Object(data, "sample");
        var counters = Object(data, "counters");
        return new WeatherState(
            DomainEnum.Parse(
                String(data, "state"),
                "FRESH",
                "STALE",
                "UNAVAILABLE",
                "INVALID"),
            Bool(sample, "valid"),
            DomainEnum.Parse(
                String(sample, "freshness"),
                "FRESH",
                "STALE",
                "UNAVAILABLE",
                "INVALID"),
            UInt64(sample, "age_ms"),
            Double(sample, "temperature_celsius"),
            Double(sample, "pressure_hpa"),
            Double(sample, "humidity_percent"),
            data.Clone())
        {
            // These init-only properties are set after the positional constructor. The two state
            // enums are parsed with no allowed-value list.
            Sensor = String(data, "sensor"),
            Address = String(data, "address"),
            InitializationState = DomainEnum.Parse(
                String(data, "initialization_state")),
            MeasurementState = DomainEnum.Parse(
                String(data, "measurement_state")),
            CurrentError = String(data, "current_error"),
            LastFailure = String(data, "last_failure"),
            Counters = new WeatherCounters(
                UInt64(counters, "attempts"),
                UInt64(counters, "successes"),
                UInt64(counters, "failures"),
                Bool(counters, "recovery_pending"),
                UInt64(counters, "recovery_attempts"),
                UInt64(counters, "recovery_successes"),
                UInt64(counters, "recovery_failures"),
                Bool(counters, "rediscovery_pending"),
                UInt64(counters, "rediscovery_attempts"),
                UInt64(counters, "rediscovery_successes"),
                UInt64(counters, "rediscovery_failures"))
        };
    }

    /// <summary>
    /// Merges a flat weather telemetry message onto the current weather record. Sensor identity,
    /// counters and the other fields not listed below are kept from `current`.
    /// </summary>
    private static WeatherState MapWeatherTelemetry(
        JsonElement data,
        WeatherState? current)
    {
        // One `state` string is used for both State and Freshness, because the flat message
        // carries no separate sample freshness.
        var freshness = DomainEnum.Parse(
            String(data, "state"),
            "FRESH",
            "STALE",
            "UNAVAILABLE",
            "INVALID");
        // With no current record, the constructor and the `with` list write the same values. With
        // a current record, only the listed sample fields change, and each one becomes null if the
        // message omits it.
        return (current ?? new WeatherState(
            freshness,
            Bool(data, "valid"),
            freshness,
            UInt64(data, "age_ms"),
            Double(data, "temperature_celsius"),
            Double(data, "pressure_hpa"),
            Double(data, "humidity_percent"),
            data.Clone())) with
        {
            State = freshness,
            SampleValid = Bool(data, "valid"),
            Freshness = freshness,
            AgeMs = UInt64(data, "age_ms"),
            TemperatureCelsius = Double(
                data,
                "temperature_celsius"),
            PressureHpa = Double(data, "pressure_hpa"),
            HumidityPercent = Double(
                data,
                "humidity_percent")
        };
    }

    /// <summary>
    /// Merges a GPS telemetry message onto the current GPS record. The message's nested objects are
    /// each looked up once below.
    /// </summary>
    private static GpsState MapGpsTelemetry(
        JsonElement data,
        GpsState? current)
    {
        // Each sub-object lookup yields a default element when that object is absent, so the
        // fields read from it come out null unless guarded.
        var backup = Object(data, "backup_battery");
        var pps = Object(data, "pps");
        var fix = Object(data, "fix");
        var utc = Object(data, "utc");
        var position = Object(data, "position");
        var generation = Object(data, "policy_generation");
        var qualification = Object(data, "qualified");
        // The fallback baseline uses null for all nested parts, so `baseline.Timing` and the
        // similar parts are assumed non-null only when `current` supplies them.
        var baseline = current ?? new GpsState(
            DomainEnum.Parse(null),
            DomainEnum.Parse(null),
            null,
            null,
            null,
            null,
            null,
            null,
            data.Clone());
        // PeriodUs is always replaced, but capture resolution and uncertainty fall back to the
        // earlier values. For example, pps {"period_us":1000000} on a record with
        // CaptureResolutionUs 10 gives PeriodUs 1000000 and keeps 10. The basis label is reset
        // only when a pps object is present.
        var timing = baseline.Timing with
        {
            PeriodUs = UInt64(pps, "period_us"),
            CaptureResolutionUs =
                UInt64(pps, "capture_resolution_us")
                ?? baseline.Timing.CaptureResolutionUs,
            EstimatedUncertaintyUs =
                UInt64(pps, "estimated_uncertainty_us")
                ?? baseline.Timing.EstimatedUncertaintyUs,
            UncertaintyBasis = pps.ValueKind == JsonValueKind.Object
                ? "NOT_YET_CHARACTERIZED"
                : baseline.Timing.UncertaintyBasis
        };
        // Battery and qualification are replaced only when their objects are present. Every other
        // listed field is overwritten, even with null. The UTC part is always marked as coming
        // from a telemetry snapshot.
        return baseline with
        {
            State = DomainEnum.Parse(
                String(data, "state"),
                "NO_DATA",
                "UART_ACTIVE",
                "UART_STALE",
                "UNAVAILABLE",
                "FAULT"),
            PpsState = DomainEnum.Parse(
                String(pps, "state"),
                "ABSENT",
                "UNMATCHED",
                "LOCKING",
                "LOCKED",
                "STALE",
                "UNAVAILABLE"),
            PpsAvailable = Bool(pps, "available"),
            TimeValid = Bool(pps, "time_valid"),
            PpsAgeUsAtSnapshot = UInt64(pps, "edge_age_us"),
            BackupBattery = backup.ValueKind == JsonValueKind.Object
                ? new GpsBatteryState(
                    Bool(backup, "ok"),
                    DomainEnum.Parse(
                        String(backup, "state"),
                        "OK",
                        "LOW",
                        "UNKNOWN"),
                    DomainEnum.Parse(
                        String(backup, "raw"),
                        "HIGH",
                        "LOW",
                        "UNKNOWN"))
                : baseline.BackupBattery,
            LatitudeDegrees = Double(
                position,
                "latitude_degrees"),
            LongitudeDegrees = Double(
                position,
                "longitude_degrees"),
            ElevationMeters = Double(
                fix,
                "elevation_meters"),
            Navigation = baseline.Navigation with
            {
                AgeMs = UInt64(position, "age_ms"),
                Valid = Bool(position, "valid")
            },
            Utc = baseline.Utc with
            {
                IsTelemetrySnapshot = true,
                AgeMs = UInt64(utc, "age_ms"),
                SampleUtc = String(utc, "value"),
                ReceiverDataValid = Bool(
                    utc,
                    "receiver_data_valid")
            },
            Timing = timing,
            Fix = baseline.Fix with
            {
                GgaQuality = Int32(fix, "gga_quality"),
                FixType = Int32(fix, "fix_type"),
                SatellitesUsed = Int32(
                    fix,
                    "satellites_used"),
                SatellitesInView = Int32(
                    fix,
                    "satellites_in_view"),
                Hdop = Double(fix, "hdop"),
                GgaAgeMs = UInt64(fix, "gga_age_ms"),
                GsaAgeMs = UInt64(fix, "gsa_age_ms"),
                GsvAgeMs = UInt64(fix, "gsv_age_ms")
            },
            QualityValid = Bool(data, "quality_valid"),
            QualityScore = Int32(data, "quality"),
            SynchronizationReady = Bool(data, "sync_ready"),
            IndicatorMode = DomainEnum.Parse(
                String(data, "indicator_mode"),
                "OFF",
                "BLINK",
                "SOLID"),
            TimeReady = Bool(data, "time_ready"),
            LocationReady = Bool(data, "location_ready"),
            TimePolicyGeneration = UInt32(generation, "time"),
            LocationPolicyGeneration = UInt32(
                generation,
                "location"),
            TimeReason = DomainEnum.Parse(
                String(data, "time_reason")),
            LocationReason = DomainEnum.Parse(
                String(data, "location_reason")),
            Qualification = qualification.ValueKind == JsonValueKind.Object
                ? MapGpsQualification(qualification)
                : baseline.Qualification
        };
    }

    /// <summary>
    /// Reads a qualification object and accepts two spellings for several keys. For example,
    /// {"satellites":7} yields 7 satellites used when `satellites_used` is absent.
    /// </summary>
    private static GpsQualificationState MapGpsQualification(
        JsonElement data)
    {
        // Callers can pass any element, so a non-object gives the shared Unknown value instead of
        // a record of nulls.
        if (data.ValueKind != JsonValueKind.Object)
        {
            return GpsQualificationState.Unknown;
        }
        return new GpsQualificationState(
            String(data, "at"),
            Int32(data, "satellites_used")
            ?? Int32(data, "satellites"),
            Double(data, "hdop"),
            UInt64(data, "position_age_ms")
            ?? UInt64(data, "position_ms"),
            UInt64(data, "utc_age_ms") ?? UInt64(data, "utc_ms"));
    }

    /// <summary>
    /// Converts an event-history reply into a page of events plus its sequence bounds, keeping a
    /// clone of the raw reply.
    /// </summary>
    private static EventPage MapEvents(JsonElement data)
    {
        // A missing or non-array `events` leaves this builder empty, so the page still comes back
        // with zero events.
        var events = ImmutableArray.CreateBuilder<DeviceEvent>();
        if (data.TryGetProperty("events", out var property)
            && property.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in property.EnumerateArray())
            {
                // A missing or out-of-range `seq` becomes 0. An event whose `data` is not an
                // object gets a default element, while any other data is cloned so it outlives the
                // reply document.
                events.Add(new DeviceEvent(
                    UInt32(item, "seq") ?? 0,
                    UInt64(item, "uptime_ms"),
                    DomainEnum.Parse(String(item, "code"), "MOUNT_CONNECTION", "MOUNT_REACHABILITY", "MOUNT_POWER", "MOUNT_STATUS", "WEATHER_STATE", "GPS_TIME_READINESS", "GPS_LOCATION_READINESS", "USB_PRESENCE", "AUTO_SYNC", "POWER_OPERATION", "POWER_SCHEDULE"),
                    Object(item, "data") is { ValueKind: JsonValueKind.Object } detail ? detail.Clone() : default));
            }
        }
        // Missing sequence numbers default to 0 and missing flags default to false, so a bare `{}`
        // gives an empty page at sequence 0.
        return new EventPage(
            UInt32(data, "after_seq") ?? 0,
            UInt32(data, "oldest_seq") ?? 0,
            UInt32(data, "latest_seq") ?? 0,
            Bool(data, "history_truncated") ?? false,
            Bool(data, "has_more") ?? false,
            events.ToImmutable(),
            data.Clone());
    }

    /// <summary>
    /// Checks the parent's kind first, because JsonElement.TryGetProperty throws on non-object
    /// elements. A default result has an Undefined kind, so chained getters on it also return null.
    /// </summary>
    private static JsonElement Object(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
    }

    /// <summary>
    /// Raises JsonException when the value is missing or not a JSON string, including an explicit
    /// JSON null.
    /// </summary>
    private static string RequiredString(JsonElement element, string name)
    {
        return String(element, name)
               ?? throw new JsonException($"Missing required string '{name}'.");
    }

    /// <summary>
    /// Only true JSON strings are returned. Numbers, booleans and JSON null all give null, with no
    /// conversion.
    /// </summary>
    private static string? String(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Accepts only the literals true and false, so the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? Bool(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
    }

    /// <summary>
    /// Returns null for values that do not fit an int. For example, 3.5 and 2147483648 both give
    /// null, not a truncated value.
    /// </summary>
    private static int? Int32(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Returns null for fractional values or values outside the long range.
    /// </summary>
    private static long? Int64(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt64(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Negative, fractional or too-large values give null. For example, -1 is rejected rather than
    /// wrapped.
    /// </summary>
    private static uint? UInt32(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetUInt32(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Negative or fractional values give null, so a bad age or counter reads as unknown rather
    /// than zero.
    /// </summary>
    private static ulong? UInt64(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetUInt64(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Any JSON number that TryGetDouble accepts is returned. Non-numbers, including numeric
    /// strings, give null.
    /// </summary>
    private static double? Double(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetDouble(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Skips non-string items instead of failing. For example, ["a",1,null,"b"] yields ["a","b"]. A
    /// missing or non-array value gives an empty array.
    /// </summary>
    private static ImmutableArray<string> Strings(
        JsonElement element,
        string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .ToImmutableArray()
            : ImmutableArray<string>.Empty;
    }

    /// <summary>
    /// Continuations run asynchronously, so completing the signal does not run waiters inline on
    /// the completing thread, which may hold a lock.
    /// </summary>
    private static TaskCompletionSource NewSignal()
    {
        return new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Resets the cached weather-delivery part of the mount to Idle. It keeps only the State when
    /// `preserveState` is true, and keeps the rest of the snapshot.
    /// </summary>
    private static DeviceSnapshot ClearCachedWeatherDelivery(
        DeviceSnapshot snapshot,
        bool preserveState = false)
    {
        // With no mount value there is nothing to reset, so the same snapshot instance is
        // returned.
        if (snapshot.Mount?.Value is not { } mount)
        {
            return snapshot;
        }
        return snapshot with
        {
            Mount = snapshot.Mount with
            {
                Value = mount with
                {
                    WeatherDelivery = preserveState
                        ? WeatherDeliveryState.Idle with
                        {
                            State = mount.WeatherDelivery.State
                        }
                        : WeatherDeliveryState.Idle
                }
            }
        };
    }

    /// <summary>
    /// Reads the running refresh's token source under the gate but cancels it outside the lock. The
    /// refresh's own finally block may dispose the source in between, which is why
    /// ObjectDisposedException is ignored.
    /// </summary>
    private void CancelWeatherDeliveryRefresh()
    {
        CancellationTokenSource? cancellation;
        lock (_backgroundTaskGate)
        {
            cancellation = _weatherDeliveryRefreshCancellation;
        }
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Starts at most one weather-delivery refresh at a time. It does so only for the current
    /// active session generation, and only when the throttle says a refresh is due.
    /// </summary>
    private void ScheduleWeatherDeliveryRefresh(long generation)
    {
        long taskId;
        CancellationTokenSource cancellation;
        lock (_backgroundTaskGate)
        {
            if (_disposed
                || _weatherDeliveryRefreshRunning
                || _transport.State != SessionState.Active
                || generation != Volatile.Read(ref _sessionGeneration)
                || !WeatherDeliveryRefreshDue(generation))
            {
                return;
            }
            // The running flag and source are published under the same lock that checks them, so a
            // concurrent call sees the refresh before the task starts.
            _weatherDeliveryRefreshRunning = true;
            // Linking to `_lifetime` makes disposal of the client cancel the refresh as well as an
            // explicit cancel.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token);
            _weatherDeliveryRefreshCancellation = cancellation;
            // The task is registered under a fresh id, so its finally block can remove exactly
            // this entry.
            taskId = ++_nextBackgroundTaskId;
            _backgroundTasks.Add(
                taskId,
                Task.Run(() => RefreshWeatherDeliveryAsync(
                    taskId,
                    generation,
                    cancellation)));
        }
    }

    /// <summary>
    /// A refresh is due when no attempt has been made for this generation, or when the interval has
    /// passed since the last attempt. A new session is therefore refreshed at once, whatever the
    /// timing.
    /// </summary>
    private bool WeatherDeliveryRefreshDue(long generation)
    {
        return _weatherDeliveryAttemptGeneration != generation
               || _timeProvider.GetElapsedTime(
                   _weatherDeliveryAttemptTimestamp)
               >= WeatherDeliveryRefreshInterval;
    }

    /// <summary>
    /// Runs one refresh. It waits for the shared refresh lock, rechecks every start condition,
    /// sends GET_MOUNT and merges the reply. Any exit path clears its own bookkeeping.
    /// </summary>
    private async Task RefreshWeatherDeliveryAsync(
        long taskId,
        long generation,
        CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            // Serializes with the other refresh work that takes `_refreshLock`, so this may wait
            // behind a longer refresh.
            await _refreshLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The conditions are rechecked because the session, disposal state or throttle may
                // have changed while waiting for the lock.
                lock (_backgroundTaskGate)
                {
                    if (_disposed
                        || token.IsCancellationRequested
                        || _transport.State != SessionState.Active
                        || generation != Volatile.Read(ref _sessionGeneration)
                        || !WeatherDeliveryRefreshDue(generation))
                    {
                        return;
                    }
                    // The attempt is stamped before the request, so a failed request still
                    // throttles retries until the interval passes.
                    _weatherDeliveryAttemptGeneration = generation;
                    _weatherDeliveryAttemptTimestamp =
                        _timeProvider.GetTimestamp();
                }
                // The context is captured before sending, so the readback can be compared against
                // the state at request time.
                var context = CaptureMountReadbackContext();
                var response = await GetDataAsync(
                    "GET_MOUNT",
                    null,
                    token).ConfigureAwait(false);
                // A reply that arrives after cancellation is dropped rather than merged.
                token.ThrowIfCancellationRequested();
                // Merging happens while `_refreshLock` is still held, so no other refresh can
                // interleave with it.
                ApplyWeatherDeliveryReadback(
                    response,
                    context,
                    generation);
            }
            finally
            {
                // Released in finally, so an exception or early return never leaves the lock held.
                _refreshLock.Release();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only cancellations from this refresh's own token are silent. Any other failure,
            // including an unrelated cancellation, is logged as a warning.
            _logger.LogWarning(
                ex,
                "Weather delivery cache refresh failed. Generation={Generation}",
                generation);
        }
        finally
        {
            // Clearing the flag and removing the task under the gate lets the next schedule call
            // start a new refresh.
            lock (_backgroundTaskGate)
            {
                _weatherDeliveryRefreshRunning = false;
                _weatherDeliveryRefreshCancellation = null;
                _backgroundTasks.Remove(taskId);
            }
            // Disposed after the field is cleared, which is the order the cancel method's
            // ObjectDisposedException handling relies on.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Merges the `set_weather` part of a GET_MOUNT reply into the cached mount's weather-delivery
    /// state, then publishes the result as a mount readback.
    /// </summary>
    private void ApplyWeatherDeliveryReadback(
        ResponseData response,
        MountReadbackContext context,
        long generation)
    {
        // Replies without a `set_weather` object leave the snapshot untouched.
        var setWeather = Object(response.Data, "set_weather");
        if (setWeather.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        DeviceSnapshot updated;
        long revision;
        lock (_snapshotGate)
        {
            // Stale replies are discarded when the session, its generation or the observation
            // session has changed, or when there is no mount value left to update.
            if (_transport.State != SessionState.Active
                || generation != Volatile.Read(ref _sessionGeneration)
                || context.ObservationSessionId
                    != Observations.GetSnapshot().SessionId
                || _snapshot.Mount?.Value is not { } current)
            {
                return;
            }

            var fresh = MapMount(response.Data).WeatherDelivery;
            var requested = Object(setWeather, "requested");
            // Tests key presence inside the nested `requested` object. A missing `requested` makes
            // every test false.
            bool HasRequested(string name) =>
                requested.ValueKind == JsonValueKind.Object
                && requested.TryGetProperty(name, out _);
            // Each field takes the fresh value only when its key is present, and otherwise keeps
            // the cached value. For example, a reply with `state` and requested {"pressure_hpa":…}
            // updates State and PressureHpa but keeps the cached temperature and operation id.
            var reconciled = current.WeatherDelivery with
            {
                State = setWeather.TryGetProperty("state", out _)
                    ? fresh.State
                    : current.WeatherDelivery.State,
                OperationId = setWeather.TryGetProperty(
                    "operation_id",
                    out _)
                    ? fresh.OperationId
                    : current.WeatherDelivery.OperationId,
                TemperatureCelsius = HasRequested("temperature_celsius")
                    ? fresh.TemperatureCelsius
                    : current.WeatherDelivery.TemperatureCelsius,
                PressureHpa = HasRequested("pressure_hpa")
                    ? fresh.PressureHpa
                    : current.WeatherDelivery.PressureHpa,
                Temperature = setWeather.TryGetProperty(
                    "temperature",
                    out _)
                    ? fresh.Temperature
                    : current.WeatherDelivery.Temperature,
                Pressure = setWeather.TryGetProperty(
                    "pressure",
                    out _)
                    ? fresh.Pressure
                    : current.WeatherDelivery.Pressure,
                CompletedAgeMs = setWeather.TryGetProperty(
                    "completed_age_ms",
                    out _)
                    ? fresh.CompletedAgeMs
                    : current.WeatherDelivery.CompletedAgeMs
            };
            // Passes the reply uptime and the captured context, with uptime resets disallowed for
            // this background readback.
            var readback = ReconcileWeatherDeliveryReadback(
                reconciled,
                response.UptimeMs,
                context,
                allowUptimeReset: false);
            updated = _snapshot with
            {
                Mount = _snapshot.Mount with
                {
                    Value = current with
                    {
                        WeatherDelivery = readback
                    }
                }
            };
            // Uses the published observation's snapshot when one is returned, and otherwise keeps
            // the locally built snapshot.
            var mountObservation = PublishObservation(
                updated,
                ObservationSource.MountReadback,
                ObservationComponents.Mount,
                _timeProvider.GetUtcNow(),
                useQualityTimestamps: true);
            if (mountObservation is not null)
            {
                updated = mountObservation.Snapshot;
            }
            // The snapshot and its revision change together under `_snapshotGate`, so readers
            // never see one without the other.
            _snapshot = updated;
            revision = ++_snapshotRevision;
        }
        // Raised after the lock is released, so event handlers cannot block or re-enter the
        // snapshot lock.
        RaiseSnapshotChanged(updated, generation, revision);
    }
}
