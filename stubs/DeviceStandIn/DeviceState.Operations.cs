// STAND-IN: the mount, its operations, the power pulse and the power schedule of the DraroDex device
// stand-in (the device is not available here; this is no part of the product).
using System.Text.Json.Nodes;

namespace DraroDex.StandIns;

public sealed partial class DeviceState
{
    private static readonly string[] MountStatuses =
    [
        "TRACKING", "STOPPED", "SLEWING_TO_PARK", "UNPARKING", "SLEWING_TO_HOME", "PARKED", "SLEWING_OR_STOPPING",
        "TRACKING_OFF_STATIONARY", "MOTORS_INHIBITED", "TRACKING_OUTSIDE_LIMITS", "SATELLITE_TRACKING",
        "USER_INTERVENTION_REQUIRED", "UNKNOWN",
    ];

    // ---- GET_MOUNT and telemetry mount ----

    private JsonObject Mount(bool detailed)
    {
        var connected = MountConnected;
        var status = connected ? _mountStatus : "UNKNOWN";
        var mount = new JsonObject
        {
            ["power_state"] = _powerOn ? "ON" : "OFF",
            ["tcp_connected"] = connected,
            ["reachable"] = connected,
            ["status"] = new JsonObject
            {
                ["valid"] = connected, ["code"] = Array.IndexOf(MountStatuses, status), ["state"] = status,
                ["age_ms"] = (ulong)(_clock.ElapsedMilliseconds % 500),
            },
        };
        if (connected) mount["mount_model"] = "GM2000 HPS (stand-in)";
        mount["weather_push_state"] = _setWeather["state"]!.DeepClone();
        if (!detailed) return mount;

        mount["configured"] = true;
        mount["variant"] = "V3";
        mount["power_state_source"] = "AUX_MAIN_ON";
        mount["mount_status"] = new JsonObject
        {
            ["valid"] = connected, ["code"] = Array.IndexOf(MountStatuses, status), ["name"] = status,
            ["age_ms"] = (ulong)(_clock.ElapsedMilliseconds % 500), ["freshness_ms"] = 500,
        };
        mount["transport"] = new JsonObject
        {
            ["state"] = connected ? "CONNECTED" : "DISCONNECTED", ["tcp_connected"] = connected, ["reachable"] = connected,
            ["target_ip"] = _mountIp, ["target_port"] = _mountPort, ["connected_age_ms"] = connected ? AgeMs(_mountConnectedAt) : null,
        };
        mount["probe"] = new JsonObject
        {
            ["state"] = connected ? "SUCCEEDED" : "FAILED", ["mount_firmware"] = connected ? "3.1.2" : null,
            ["mount_model"] = connected ? "GM2000 HPS (stand-in)" : null, ["last_rtt_ms"] = connected ? 12 : null,
            ["last_success_age_ms"] = connected ? (ulong)(_clock.ElapsedMilliseconds % 2000) : null,
            ["last_failure"] = connected ? null : "MOUNT_DISCONNECTED", ["timeouts"] = 0, ["invalid_responses"] = 0,
            ["total_protocol_queries_since_reset"] = (ulong)Seconds * 2, ["firmware_receive_corruption_recoveries_since_reset"] = 0,
        };
        mount["current_operation"] = new JsonObject { ["type"] = "NONE", ["command"] = null, ["stage"] = "IDLE" };
        mount["last_failure"] = connected ? null : "MOUNT_DISCONNECTED";
        mount["counters"] = new JsonObject
        {
            ["mount_timeouts_total"] = 0, ["invalid_responses"] = 0, ["connection_losses"] = _mountSession - 1,
            ["effects_started"] = _mountEffects, ["effects_succeeded"] = _mountEffects, ["effects_failed"] = 0, ["effects_result_unknown"] = 0,
        };
        mount["pulse"] = new JsonObject
        {
            ["state"] = _pulseState, ["result"] = _pulseResult, ["reject_reason"] = "NONE", ["active"] = _pulseState == "ACTIVE",
            ["operation_id"] = _pulseOperationId, ["duration_ms"] = (ulong)_options.PowerPulseDuration.TotalMilliseconds,
            ["boot_inhibit_remaining_ms"] = 0, ["cooldown_remaining_ms"] = 0,
        };
        mount["test"] = View(_test);
        mount["julian_date"] = View(_julianDate);
        mount["set_weather"] = View(_setWeather);
        mount["refraction"] = new JsonObject
        {
            ["mode"] = _refractionMode, ["protocol_value"] = Array.IndexOf(RefractionModes, _refractionMode),
            ["age_ms"] = (ulong)(_clock.ElapsedMilliseconds % 1000), ["set"] = View(_settingsWrite),
        };
        mount["location_sync"] = LocationSync();
        mount["sync_time"] = View(_syncTime);
        return mount;
    }

    private JsonObject LocationSync()
    {
        var sync = View(_locationSync);
        sync["at"] = _locationSyncedAt ?? 0;
        sync["synchronized"] = _locationSyncedAt is not null;
        sync["history_generation"] = _locationHistory;
        return sync;
    }

    private void RequireMount()
    {
        if (!MountConnected) throw new DeviceRejection("MOUNT_NOT_READY");
    }

    /// <summary>Starts an operation in a kept step object: ACTIVE now, then finish() after OperationDelay.</summary>
    private uint Begin(JsonObject step, Action<JsonObject> finish, string? requestedMode = null)
    {
        var operationId = NextOperationId();
        step.Clear();
        step["state"] = "ACTIVE";
        step["operation_id"] = operationId;
        if (requestedMode is not null)
        {
            step["requested_mode"] = requestedMode;
            step["requested_protocol_value"] = Array.IndexOf(RefractionModes, requestedMode);
        }
        step["write"] = Step("ACTIVE");
        step["readback"] = Step("IDLE");
        After(_options.OperationDelay, () =>
        {
            if ((uint?)step["operation_id"] != operationId) return;
            finish(step);
            step["completed_at"] = Uptime.TotalMilliseconds;
        });
        return operationId;
    }

    private static JsonObject Accepted(uint operationId) => new() { ["status"] = "ACCEPTED", ["operation_id"] = operationId };

    /// <summary>A step object as the device reports it: the completion time becomes completed_age_ms.</summary>
    private JsonObject View(JsonObject step)
    {
        var copy = (JsonObject)step.DeepClone();
        if (copy["completed_at"] is JsonValue completed)
        {
            copy.Remove("completed_at");
            copy["completed_age_ms"] = AgeMs(TimeSpan.FromMilliseconds((double)completed));
        }
        return copy;
    }

    // ---- Mount operations ----

    private JsonObject TestMount()
    {
        RequireMount();
        if ((string?)_test["state"] == "ACTIVE") throw new DeviceRejection("MOUNT_BUSY");
        return Accepted(Begin(_test, step =>
        {
            step["state"] = "SUCCEEDED";
            step["mount_firmware"] = "3.1.2";
            step["rtt_ms"] = 12;
            step["failure_code"] = null;
            step.Remove("write");
            step.Remove("readback");
        }));
    }

    private JsonObject MeasureJulianDate()
    {
        RequireMount();
        if ((string?)_julianDate["state"] == "ACTIVE") throw new DeviceRejection("MOUNT_BUSY");
        return Accepted(Begin(_julianDate, step =>
        {
            // Julian date in microseconds: 2440587.5 days at the Unix epoch.
            var localUs = (long)((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 86_400_000.0 + 2440587.5) * 86_400_000_000.0);
            step["state"] = "SUCCEEDED";
            step["sample"] = new JsonObject
            {
                ["mount_julian_us"] = localUs + 1500, ["local_send_julian_us"] = localUs - 6000,
                ["local_send_ok_julian_us"] = localUs - 5800, ["local_midpoint_julian_us"] = localUs,
                ["local_receive_julian_us"] = localUs + 6000, ["offset_at_send_us"] = 7500, ["offset_at_midpoint_us"] = 1500,
                ["offset_at_receive_us"] = -4500, ["round_trip_us"] = 12000, ["send_to_send_ok_us"] = 200,
                ["receive_to_read_complete_us"] = 150, ["hardware_receive_capture"] = false,
            };
            step["failure_code"] = null;
            step.Remove("write");
            step.Remove("readback");
        }));
    }

    /// <summary>The settings operations share one step object (GET_MOUNT refraction.set).</summary>
    private JsonObject Settings(Action apply, string? requestedMode = null)
    {
        if ((string?)_settingsWrite["state"] == "ACTIVE") throw new DeviceRejection("MOUNT_BUSY");
        return Accepted(Begin(_settingsWrite, step =>
        {
            apply();
            step["state"] = "SUCCEEDED";
            step["write"] = new JsonObject { ["state"] = "SUCCEEDED", ["rtt_ms"] = 11, ["failure_code"] = null };
            step["readback"] = new JsonObject { ["state"] = "SUCCEEDED", ["rtt_ms"] = 10, ["failure_code"] = null };
        }, requestedMode));
    }

    private JsonObject SetRefraction(JsonObject p)
    {
        var mode = Text(p, "mode");
        if (mode is null || !RefractionModes.Contains(mode)) throw new DeviceRejection("INVALID_PARAMS");
        RequireMount();
        return Settings(() => _refractionMode = mode, mode);
    }

    private JsonObject SetWeatherOffsets(JsonObject p)
    {
        var temperature = Number(p, "temperature_offset_celsius", -10, 10);
        var pressure = Number(p, "pressure_offset_hpa", -100, 100);
        var humidity = Number(p, "humidity_offset_percent", -20, 20);
        return Settings(() => (_temperatureOffset, _pressureOffset, _humidityOffset) = (temperature, pressure, humidity));
    }

    private JsonObject SetDarkMode(JsonObject p)
    {
        var enabled = Flag(p, "enabled");
        return Settings(() => _darkMode = enabled);
    }

    private JsonObject SetAutoSync(JsonObject p)
    {
        var enabled = Flag(p, "enabled");
        var utc = OptionalFlag(p, "sync_utc_enabled");
        var location = OptionalFlag(p, "sync_location_enabled");
        int? interval = p.ContainsKey("time_sync_interval_s") && p["time_sync_interval_s"] is not null ? (int)Number(p, "time_sync_interval_s", 60, 3600) : null;
        string? mode = p.ContainsKey("time_sync_mode") && p["time_sync_mode"] is not null ? Text(p, "time_sync_mode") : null;
        if (p.ContainsKey("time_sync_mode") && p["time_sync_mode"] is not null && mode is not ("STATIONARY_FULL" or "TRACKING_FINE_ALLOWED"))
            throw new DeviceRejection("INVALID_PARAMS");
        return Settings(() =>
        {
            _autoSyncEnabled = enabled;
            _syncUtcEnabled = utc ?? _syncUtcEnabled;
            _syncLocationEnabled = location ?? _syncLocationEnabled;
            _timeSyncInterval = interval ?? _timeSyncInterval;
            _timeSyncMode = mode ?? _timeSyncMode;
            AddEvent("AUTO_SYNC", new JsonObject { ["scope"] = "CONFIG", ["state"] = enabled ? "ENABLED" : "DISABLED" });
        });
    }

    private JsonObject SetGpsPolicy(JsonObject p)
    {
        var satellites = (int)Number(p, "minimum_satellites", 4, 12);
        var hdop = Number(p, "maximum_hdop", 1, 5);
        var positionAge = (int)Number(p, "maximum_position_age_s", 1, 10);
        var utcAge = Number(p, "maximum_utc_age_s", 0.5, 3);
        var stableFix = (int)Number(p, "required_stable_fix_s", 5, 60);
        var elevation = Flag(p, "require_valid_elevation");
        return Settings(() =>
        {
            (_minimumSatellites, _maximumHdop, _maximumPositionAge, _maximumUtcAge, _requiredStableFix, _requireValidElevation) =
                (satellites, hdop, positionAge, utcAge, stableFix, elevation);
            _policyGeneration++;
        });
    }

    private JsonObject SyncTime()
    {
        RequireMount();
        if ((string?)_syncTime["state"] == "ACTIVE") throw new DeviceRejection("MOUNT_BUSY");
        var operationId = Begin(_syncTime, step =>
        {
            step["state"] = "SUCCEEDED";
            step["failure_code"] = null;
            _lastTimeVerifiedAt = _lastTimeCorrectedAt = UnixNow;
            _cyclesVerified++;
            _utcRuntime["state"] = "SUCCEEDED";
            AddEvent("AUTO_SYNC", new JsonObject { ["scope"] = "UTC", ["state"] = "SUCCEEDED", ["operation_id"] = (uint)step["operation_id"]! });
        });
        _syncTime.Remove("write");
        _syncTime.Remove("readback");
        _cyclesStarted++;
        _utcRuntime = new JsonObject { ["state"] = "MEASURING", ["reason"] = "MANUAL", ["operation_id"] = operationId };
        AddEvent("AUTO_SYNC", new JsonObject { ["scope"] = "UTC", ["state"] = "MEASURING", ["operation_id"] = operationId });
        return Accepted(operationId);
    }

    private JsonObject SyncLocation(JsonObject p)
    {
        var latitude = Number(p, "latitude_degrees", -90, 90);
        var longitude = Number(p, "longitude_degrees", -180, 180);
        Number(p, "elevation_meters", -500, 9000);
        if (latitude == 0 && longitude == 0) throw new DeviceRejection("INVALID_PARAMS");
        RequireMount();
        if ((string?)_locationSync["state"] == "ACTIVE") throw new DeviceRejection("MOUNT_BUSY");
        var operationId = Begin(_locationSync, step =>
        {
            step["state"] = "SUCCEEDED";
            _locationSyncedAt = UnixNow;
            _locationHistory++;
            AddEvent("AUTO_SYNC", new JsonObject { ["scope"] = "LOCATION", ["state"] = "SUCCEEDED", ["operation_id"] = (uint)step["operation_id"]! });
        });
        _locationSync.Remove("write");
        _locationSync.Remove("readback");
        return Accepted(operationId);
    }

    // ---- Mount power ----

    private JsonObject PowerToggle(JsonObject p)
    {
        var operationId = OperationId(p);
        // The exact retry of the last pulse is answered again without a second pulse.
        if (operationId == _pulseOperationId) return Accepted(operationId);
        if (_pulseState == "ACTIVE") throw new DeviceRejection("PULSE_BUSY");
        if (_pulseState == "COOLDOWN") throw new DeviceRejection("PULSE_COOLDOWN");
        _pulseOperationId = operationId;
        _pulseState = "ACTIVE";
        _pulseResult = "NONE";
        AddEvent("POWER_OPERATION", new JsonObject { ["state"] = "STARTED", ["operation_id"] = operationId });
        After(_options.PowerPulseDuration, () =>
        {
            _powerOn = !_powerOn;
            _mountEffects++;
            _pulseResult = "SUCCEEDED";
            _pulseState = _options.PowerCooldown > TimeSpan.Zero ? "COOLDOWN" : "READY";
            AddEvent("POWER_OPERATION", new JsonObject { ["state"] = "SUCCEEDED", ["operation_id"] = operationId });
            MountPowerChanged();
            if (_options.PowerCooldown > TimeSpan.Zero)
                After(_options.PowerCooldown, () => _pulseState = "READY");
        });
        return Accepted(operationId);
    }

    private void MountPowerChanged()
    {
        if (_powerOn)
        {
            _mountSession++;
            _mountConnectedAt = Uptime;
        }
        else if (_report is { } report && report.State == "Running")
        {
            report.Frozen = report.Completed(Uptime, _options.ReportFillTime);
            report.State = "Partial";
        }
        AddEvent("MOUNT_POWER", new JsonObject { ["power_state"] = _powerOn ? "ON" : "OFF" });
        AddEvent("MOUNT_CONNECTION", new JsonObject { ["connected"] = _powerOn });
        AddEvent("MOUNT_REACHABILITY", new JsonObject { ["reachable"] = _powerOn });
        AddEvent("MOUNT_STATUS", new JsonObject { ["state"] = _powerOn ? _mountStatus : "UNKNOWN" });
    }

    // ---- Weather push to the mount ----

    private TimeSpan _nextWeatherPush;

    private void PushWeather()
    {
        _nextWeatherPush = Uptime + _options.WeatherPushInterval;
        if ((string?)_setWeather["state"] == "ACTIVE") return;
        var (temperature, pressure) = (Math.Round(Temperature, 1), Math.Round(Pressure, 1));
        Begin(_setWeather, step =>
        {
            step["state"] = "SUCCEEDED";
            step["temperature"] = new JsonObject { ["state"] = "SUCCEEDED", ["rtt_ms"] = 9, ["failure_code"] = null };
            step["pressure"] = new JsonObject { ["state"] = "SUCCEEDED", ["rtt_ms"] = 10, ["failure_code"] = null };
        });
        _setWeather.Remove("write");
        _setWeather.Remove("readback");
        _setWeather["requested"] = new JsonObject { ["temperature_celsius"] = temperature, ["pressure_hpa"] = pressure };
        _setWeather["temperature"] = Step("ACTIVE");
        _setWeather["pressure"] = Step("IDLE");
    }

    // ---- Power schedule ----

    private (uint Day, int Minute) _scheduleHandled;
    private JsonObject? _scheduleEvent;

    /// <summary>At an enabled schedule's UTC minute the device pulses the mount power if needed (PARKED_ONLY).</summary>
    private void RunPowerSchedule()
    {
        if (!_scheduleEnabled) return;
        var now = DateTimeOffset.UtcNow;
        var (day, minute) = ((uint)(now.ToUnixTimeSeconds() / 86400), now.Hour * 60 + now.Minute);
        var kind = minute == _onMinute ? "TURN_ON" : minute == _offMinute ? "TURN_OFF" : null;
        if (kind is null || _scheduleHandled == (day, minute)) return;
        _scheduleHandled = (day, minute);
        var wanted = kind == "TURN_ON";
        var (result, reason) = wanted == _powerOn ? ("ALREADY_SATISFIED", "NONE")
            : _pulseState != "READY" ? ("SKIPPED", _pulseState == "COOLDOWN" ? "PULSE_COOLDOWN" : "MOUNT_BUSY")
            : _powerOn && _mountStatus != "PARKED" ? ("SKIPPED", "MOUNT_NOT_PARKED")
            : ("SUCCEEDED", "NONE");
        uint? operationId = null;
        if (result == "SUCCEEDED")
        {
            operationId = NextOperationId();
            PowerToggle(new JsonObject { ["operation_id"] = operationId });
        }
        _scheduleEvent = new JsonObject
        {
            ["kind"] = kind, ["utc_day"] = day, ["utc_minute"] = minute, ["result"] = result, ["reason"] = reason,
            ["power_operation_id"] = operationId, ["configuration_revision"] = _scheduleRevision,
        };
        AddEvent("POWER_SCHEDULE", new JsonObject { ["revision"] = _scheduleRevision, ["action"] = kind, ["result"] = result });
    }

    private JsonObject PowerSchedule()
    {
        var now = DateTimeOffset.UtcNow;
        var minute = now.Hour * 60 + now.Minute;
        var day = (uint)(now.ToUnixTimeSeconds() / 86400);
        string nextAction = "NONE";
        uint? nextDay = null;
        int? nextMinute = null;
        if (_scheduleEnabled)
        {
            foreach (var (action, at) in new[] { ("TURN_ON", _onMinute), ("TURN_OFF", _offMinute) })
            {
                if (at is not { } m) continue;
                var candidateDay = m > minute ? day : day + 1;
                if (nextMinute is null || (candidateDay, m).CompareTo((nextDay!.Value, nextMinute.Value)) < 0)
                    (nextAction, nextDay, nextMinute) = (action, candidateDay, m);
            }
        }
        return new JsonObject
        {
            ["state"] = "READY", ["revision"] = _scheduleRevision, ["enabled"] = _scheduleEnabled,
            ["on_utc_minute"] = _onMinute, ["off_utc_minute"] = _offMinute, ["policy"] = "PARKED_ONLY",
            ["last_write"] = _scheduleWrite?.DeepClone(),
            ["clock"] = new JsonObject { ["state"] = "GPS_LOCKED", ["holdover_age_s"] = 0, ["holdover_limit_s"] = 86400 },
            ["last_event"] = _scheduleEvent?.DeepClone(),
            ["runtime"] = new JsonObject
            {
                ["state"] = _scheduleEnabled ? "ARMED" : "DISABLED", ["next_action"] = nextAction,
                ["next_utc_day"] = nextDay, ["next_utc_minute"] = nextMinute, ["execution_enabled"] = _scheduleEnabled,
            },
        };
    }

    private JsonObject SetPowerSchedule(JsonObject p)
    {
        var operationId = OperationId(p);
        var expected = UInt(p, "expected_revision");
        if (_scheduleWrite is not null && (uint?)_scheduleWrite["operation_id"] == operationId && (uint?)_scheduleWrite["base_revision"] == expected)
            return new JsonObject { ["status"] = _scheduleWrite["status"]!.DeepClone(), ["operation_id"] = operationId };
        var enabled = Flag(p, "enabled");
        var on = Minute(p, "on_utc_minute");
        var off = Minute(p, "off_utc_minute");
        if (Text(p, "policy") != "PARKED_ONLY" || (on is not null && on == off) || (enabled && on is null && off is null))
            throw new DeviceRejection("INVALID_PARAMS");
        if (expected != _scheduleRevision) throw new DeviceRejection("CONFIG_REVISION_CONFLICT");
        var write = new JsonObject
        {
            ["operation_id"] = operationId, ["status"] = "SAVING", ["base_revision"] = expected, ["applied_revision"] = null, ["error"] = null,
        };
        _scheduleWrite = write;
        After(_options.OperationDelay, () =>
        {
            (_scheduleEnabled, _onMinute, _offMinute) = (enabled, on, off);
            _scheduleRevision = _scheduleRevision == uint.MaxValue ? 1 : _scheduleRevision + 1;
            write["status"] = "SUCCEEDED";
            write["applied_revision"] = _scheduleRevision;
            AddEvent("POWER_SCHEDULE", new JsonObject { ["revision"] = _scheduleRevision, ["enabled"] = enabled, ["operation_id"] = operationId });
        });
        return new JsonObject { ["status"] = "ACCEPTED", ["operation_id"] = operationId };
    }
}
