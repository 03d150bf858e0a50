/*
 * Implements device write operations and two readbacks as members of DeviceClient. Each setter
 * sends one named command through SendOperationAsync. It requires an ACCEPTED status with an
 * operation id, then polls with the injected _timeProvider until the device reports a terminal
 * state for that id or a deadline passes. A success reported by the device is confirmed by reading
 * the configuration back and comparing it with the request. The result therefore separates
 * Succeeded, Failed with READBACK_MISMATCH, Rejected and ResultUnknown. Manual time and location
 * synchronization share BeginManualSynchronizationAsync for acceptance, then poll different state
 * for their outcome, while the GPS and events readers fetch once and store the value through
 * UpdateReadback.
 */
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// Device rejections and transport faults become a WeatherOffsetsResult instead of being
    /// thrown. Cancellation raised by the polling delay is not caught and reaches the caller, as
    /// does any exception other than DeviceRejectedException or TransportException.
    /// </summary>
    public async Task<WeatherOffsetsResult> SetWeatherOffsetsAsync(
        double temperatureCelsius,
        double pressureHpa,
        double humidityPercent,
        CancellationToken cancellationToken = default)
    {
        // v1.2 Specification: ±10°C, ±100 hPa, ±20% RH.
        ValidateOffset(temperatureCelsius, 10, nameof(temperatureCelsius));
        ValidateOffset(pressureHpa, 100, nameof(pressureHpa));
        ValidateOffset(humidityPercent, 20, nameof(humidityPercent));

        // Declared outside the try so the transport handler can report an id that was already
        // parsed. It stays null when the send itself throws, because it is only assigned after a
        // response arrives.
        uint? operationId = null;
        try
        {
            // The anonymous object's property names are the parameter names handed to
            // SendOperationAsync, so renaming them changes the request.
            var response = await SendOperationAsync(
                    "SET_WEATHER_OFFSETS",
                    new
                    {
                        temperature_offset_celsius = temperatureCelsius,
                        pressure_offset_hpa = pressureHpa,
                        humidity_offset_percent = humidityPercent
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            var acceptedData = response.Root.GetProperty("data");
            operationId = UInt32(acceptedData, "operation_id");
            // Both checks are needed because a response without ACCEPTED, or without an operation
            // id, leaves nothing to poll for. That case is reported as ResultUnknown with
            // INVALID_ACCEPTANCE and whatever id was read, not as Rejected.
            if (String(acceptedData, "status") != "ACCEPTED" || operationId is null)
            {
                return new WeatherOffsetsResult(OperationState.ResultUnknown, operationId, null, "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            // An explicit device rejection is the only path that reports Rejected. No id is
            // reported, and a missing code becomes UNKNOWN_ERROR.
            return new WeatherOffsetsResult(OperationState.Rejected, null, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            // Transport failures map to ResultUnknown, with the exception message as the reason.
            return new WeatherOffsetsResult(OperationState.ResultUnknown, operationId, null, exception.Message);
        }

        // The 12 s window is measured on _timeProvider, so a fake provider drives both this
        // deadline and the Task.Delay below. The deadline is only checked at the top of each pass.
        // If the clock reads T at the start, a pass begun at T+11.9 s still refreshes and may
        // return a terminal result after T+12 s.
        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(12);
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                var operation = mount.Refraction.Set;
                // Only the status for this command's id counts, read from mount.Refraction.Set. A
                // different id, or a matching id in a state other than the three handled below,
                // falls through to the delay and another poll.
                if (operation.OperationId == operationId)
                {
                    // Device success alone is not enough: the configuration is re-read and each
                    // offset is compared with the request via SameTenth. Any difference returns
                    // Failed with READBACK_MISMATCH, together with the weather values actually
                    // read.
                    if (operation.State.KnownValue == "SUCCEEDED")
                    {
                        var configuration = await RefreshConfigAsync(cancellationToken).ConfigureAwait(false);
                        var weather = configuration.Weather;
                        return SameTenth(weather.TemperatureOffsetCelsius, temperatureCelsius)
                            && SameTenth(weather.PressureOffsetHpa, pressureHpa)
                            && SameTenth(weather.HumidityOffsetPercent, humidityPercent)
                            ? new WeatherOffsetsResult(OperationState.Succeeded, operationId, weather, null)
                            : new WeatherOffsetsResult(OperationState.Failed, operationId, weather, "READBACK_MISMATCH");
                    }
                    // FAILED is reported with the fixed reason EEPROM_ERROR and no readback.
                    if (operation.State.KnownValue == "FAILED")
                    {
                        return new WeatherOffsetsResult(OperationState.Failed, operationId, null, "EEPROM_ERROR");
                    }
                    // RESULT_UNKNOWN from the device ends polling at once instead of waiting out
                    // the deadline.
                    if (operation.State.KnownValue == "RESULT_UNKNOWN")
                    {
                        return new WeatherOffsetsResult(OperationState.ResultUnknown, operationId, null, "RESULT_UNKNOWN");
                    }
                }
            }
            catch (TransportException exception)
            {
                // A transport fault during any poll ends the wait immediately rather than retrying
                // until the deadline.
                return new WeatherOffsetsResult(OperationState.ResultUnknown, operationId, null, exception.Message);
            }

            // A cancelled token makes Task.Delay throw, and this method does not catch that.
            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }

        // Reached when no terminal state for the id was seen before the deadline. The command was
        // accepted, so the outcome is reported as unknown rather than failed.
        return new WeatherOffsetsResult(OperationState.ResultUnknown, operationId, null, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Follows the same accept, poll and read-back sequence as the weather offsets. The stored
    /// DarkMode flag is compared by exact equality and returned in the result.
    /// </summary>
    public async Task<DarkModeResult> SetDarkModeAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        uint? operationId = null;
        try
        {
            var response = await SendOperationAsync("SET_DARK_MODE", new { enabled }, cancellationToken).ConfigureAwait(false);
            var acceptedData = response.Root.GetProperty("data");
            operationId = UInt32(acceptedData, "operation_id");
            if (String(acceptedData, "status") != "ACCEPTED" || operationId is null)
            {
                return new DarkModeResult(OperationState.ResultUnknown, operationId, null, "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            return new DarkModeResult(OperationState.Rejected, null, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new DarkModeResult(OperationState.ResultUnknown, operationId, null, exception.Message);
        }

        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(12);
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                var operation = mount.Refraction.Set;
                // As in the other setters, progress is taken from mount.Refraction.Set and matched
                // by operation id.
                if (operation.OperationId == operationId)
                {
                    if (operation.State.KnownValue == "SUCCEEDED")
                    {
                        var configuration = await RefreshConfigAsync(cancellationToken).ConfigureAwait(false);
                        // The stored value is returned on both branches, so on a mismatch the
                        // caller sees what the device actually holds.
                        return configuration.DarkMode == enabled
                            ? new DarkModeResult(OperationState.Succeeded, operationId, configuration.DarkMode, null)
                            : new DarkModeResult(OperationState.Failed, operationId, configuration.DarkMode, "READBACK_MISMATCH");
                    }
                    if (operation.State.KnownValue == "FAILED")
                    {
                        return new DarkModeResult(OperationState.Failed, operationId, null, "EEPROM_ERROR");
                    }
                    if (operation.State.KnownValue == "RESULT_UNKNOWN")
                    {
                        return new DarkModeResult(OperationState.ResultUnknown, operationId, null, "RESULT_UNKNOWN");
                    }
                }
            }
            catch (TransportException exception)
            {
                return new DarkModeResult(OperationState.ResultUnknown, operationId, null, exception.Message);
            }

            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }

        return new DarkModeResult(OperationState.ResultUnknown, operationId, null, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Sends only the enabled flag. The three nulls are left out by EncodeParameters and skipped in
    /// the readback comparison.
    /// </summary>
    public Task<AutoSyncResult> SetAutoSyncAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        return SetAutoSyncCoreAsync(enabled, null, null, null, cancellationToken);
    }

    public Task<AutoSyncResult> SetAutoSyncConfigurationAsync(
        AutoSyncSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Invalid settings are answered with an already completed Rejected result and no device
        // call. The interval bounds are inclusive: 60 and 3600 pass, while 59 and 3601 fail. The
        // mode must equal one of the two strings exactly, including case.
        if (settings.TimeSyncIntervalSeconds is < 60 or > 3600 ||
            settings.TimeSyncMode is not ("STATIONARY_FULL" or "TRACKING_FINE_ALLOWED"))
        {
            return Task.FromResult(new AutoSyncResult(OperationState.Rejected, null, null, "INVALID_PARAMS"));
        }
        return SetAutoSyncCoreAsync(settings.Enabled, settings.LocationEnabled,
            settings.TimeSyncIntervalSeconds, settings.TimeSyncMode, cancellationToken);
    }

    /// <summary>
    /// Shared by both auto-sync entry points. A null optional argument was not sent, so the
    /// readback check ignores that field.
    /// </summary>
    private async Task<AutoSyncResult> SetAutoSyncCoreAsync(
        bool enabled,
        bool? locationEnabled,
        int? timeSyncIntervalSeconds,
        string? timeSyncMode,
        CancellationToken cancellationToken)
    {
        uint? operationId = null;
        try
        {
            var response = await SendOperationAsync(
                "SET_AUTO_SYNC",
                EncodeParameters(enabled, locationEnabled, timeSyncIntervalSeconds, timeSyncMode),
                cancellationToken).ConfigureAwait(false);
            var acceptedData = response.Root.GetProperty("data");
            operationId = UInt32(acceptedData, "operation_id");
            if (String(acceptedData, "status") != "ACCEPTED" || operationId is null)
            {
                return new AutoSyncResult(OperationState.ResultUnknown, operationId, null, "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            return new AutoSyncResult(OperationState.Rejected, null, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new AutoSyncResult(OperationState.ResultUnknown, operationId, null, exception.Message);
        }

        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(12);
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                var operation = mount.Refraction.Set;
                if (operation.OperationId == operationId)
                {
                    if (operation.State.KnownValue == "SUCCEEDED")
                    {
                        var configuration = await RefreshConfigAsync(cancellationToken).ConfigureAwait(false);
                        // Every requested field must match: enabled always, the others only when
                        // non-null. For example, SetAutoSyncAsync(true) succeeds whenever Enabled
                        // reads true, whatever the stored interval or mode. The mode is compared
                        // as a raw string against what was sent.
                        var configured = configuration.AutoSync.Enabled == enabled &&
                            (locationEnabled is null || configuration.AutoSync.LocationEnabled == locationEnabled) &&
                            (timeSyncIntervalSeconds is null || configuration.AutoSync.TimeSyncIntervalSeconds == timeSyncIntervalSeconds) &&
                            (timeSyncMode is null || configuration.AutoSync.TimeSyncMode.RawValue == timeSyncMode);
                        // Only the Enabled flag is returned, even when the mismatch lies in
                        // another field.
                        return configured
                            ? new AutoSyncResult(OperationState.Succeeded, operationId, configuration.AutoSync.Enabled, null)
                            : new AutoSyncResult(OperationState.Failed, operationId, configuration.AutoSync.Enabled, "READBACK_MISMATCH");
                    }
                    if (operation.State.KnownValue == "FAILED")
                    {
                        return new AutoSyncResult(OperationState.Failed, operationId, null, "EEPROM_ERROR");
                    }
                    if (operation.State.KnownValue == "RESULT_UNKNOWN")
                    {
                        return new AutoSyncResult(OperationState.ResultUnknown, operationId, null, "RESULT_UNKNOWN");
                    }
                }
            }
            catch (TransportException exception)
            {
                return new AutoSyncResult(OperationState.ResultUnknown, operationId, null, exception.Message);
            }
            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        return new AutoSyncResult(OperationState.ResultUnknown, operationId, null, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// A null argument was not requested and is left out of the params, so the device keeps its
    /// stored value.
    /// </summary>
    private static Dictionary<string, object> EncodeParameters(
        bool enabled,
        bool? locationEnabled,
        int? timeSyncIntervalSeconds,
        string? timeSyncMode)
    {
        var parameters = new Dictionary<string, object> { ["enabled"] = enabled };
        if (locationEnabled is { } location) parameters["sync_location_enabled"] = location;
        if (timeSyncIntervalSeconds is { } interval) parameters["time_sync_interval_s"] = interval;
        if (timeSyncMode is not null) parameters["time_sync_mode"] = timeSyncMode;
        return parameters;
    }

    /// <summary>
    /// Time synchronization takes no parameters, so an empty anonymous object is sent.
    /// </summary>
    public async Task<ManualSynchronizationResult> SynchronizeTimeAsync(
        CancellationToken cancellationToken = default)
    {
        ManualSynchronizationResult acceptance = await BeginManualSynchronizationAsync(
            "SYNC_TIME",
            new { },
            cancellationToken).ConfigureAwait(false);
        // Anything other than an acceptance with an id is returned unchanged without polling. That
        // covers Rejected, and ResultUnknown from a bad acceptance or a transport fault.
        if (acceptance.State != OperationState.Accepted || acceptance.OperationId is not { } operationId)
        {
            return acceptance;
        }
        return await WaitForTimeSynchronizationReadbackAsync(operationId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ManualSynchronizationResult> SynchronizeLocationAsync(
        double latitudeDegrees,
        double longitudeDegrees,
        double elevationMeters,
        CancellationToken cancellationToken = default)
    {
        // double.IsFinite is needed because NaN fails every relational pattern, so the range
        // patterns alone would let NaN through. The bounds are inclusive: latitude 90 passes and
        // 90.0001 fails. The exact point 0,0 is refused even though each coordinate is in range.
        if (!double.IsFinite(latitudeDegrees) || latitudeDegrees is < -90 or > 90 ||
            !double.IsFinite(longitudeDegrees) || longitudeDegrees is < -180 or > 180 ||
            !double.IsFinite(elevationMeters) || elevationMeters is < -500 or > 9_000 ||
            (latitudeDegrees == 0 && longitudeDegrees == 0))
        {
            return new ManualSynchronizationResult(OperationState.Rejected, null, "INVALID_PARAMS");
        }

        // Coordinates are rounded to 7 decimals and elevation to 1 before sending, with halves
        // going away from zero. An elevation of 100.25 is sent as 100.3, and -100.25 as -100.3.
        var parameters = new
        {
            latitude_degrees = Math.Round(latitudeDegrees, 7, MidpointRounding.AwayFromZero),
            longitude_degrees = Math.Round(longitudeDegrees, 7, MidpointRounding.AwayFromZero),
            elevation_meters = Math.Round(elevationMeters, 1, MidpointRounding.AwayFromZero)
        };
        ManualSynchronizationResult acceptance = await BeginManualSynchronizationAsync(
            "SYNC_LOCATION",
            parameters,
            cancellationToken).ConfigureAwait(false);
        if (acceptance.State != OperationState.Accepted || acceptance.OperationId is not { } operationId)
        {
            return acceptance;
        }
        // The location outcome is read from mount state, while the time outcome is read from
        // configuration.
        return await WaitForLocationSynchronizationReadbackAsync(operationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls configuration rather than mount state, since the outcome of a manual time sync appears
    /// in AutoSync's runtime fields. It returns only once RuntimeOperationId equals the id and
    /// TryParseManualTerminalState accepts the raw runtime state. Any other state keeps polling
    /// until ManualTimeSynchronizationTimeout elapses on _timeProvider.
    /// </summary>
    private async Task<ManualSynchronizationResult> WaitForTimeSynchronizationReadbackAsync(
        uint operationId,
        CancellationToken cancellationToken)
    {
        var deadline = _timeProvider.GetUtcNow() + ManualTimeSynchronizationTimeout;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                ConfigurationState configuration = await RefreshConfigAsync(cancellationToken).ConfigureAwait(false);
                AutoSyncConfigurationState autoSync = configuration.AutoSync;
                if (autoSync.RuntimeOperationId == operationId &&
                    TryParseManualTerminalState(autoSync.RuntimeState.RawValue, out OperationState terminal))
                {
                    // On success the reason is null. Otherwise it is the raw runtime reason,
                    // falling back to the raw state text when no reason is present.
                    return new ManualSynchronizationResult(
                        terminal,
                        operationId,
                        terminal == OperationState.Succeeded ? null : autoSync.RuntimeReason.RawValue ?? autoSync.RuntimeState.RawValue);
                }
            }
            catch (TransportException exception)
            {
                return new ManualSynchronizationResult(OperationState.ResultUnknown, operationId, exception.Message);
            }
            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        return new ManualSynchronizationResult(OperationState.ResultUnknown, operationId, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Same loop as the time readback, but it reads mount.LocationSynchronization and is bounded by
    /// ManualLocationSynchronizationTimeout. On a terminal state other than success, the raw state
    /// text becomes the reason.
    /// </summary>
    private async Task<ManualSynchronizationResult> WaitForLocationSynchronizationReadbackAsync(
        uint operationId,
        CancellationToken cancellationToken)
    {
        var deadline = _timeProvider.GetUtcNow() + ManualLocationSynchronizationTimeout;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                MountState mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                LocationSynchronizationState operation = mount.LocationSynchronization;
                if (operation.OperationId == operationId &&
                    TryParseManualTerminalState(operation.State.RawValue, out OperationState terminal))
                {
                    return new ManualSynchronizationResult(
                        terminal,
                        operationId,
                        terminal == OperationState.Succeeded ? null : operation.State.RawValue);
                }
            }
            catch (TransportException exception)
            {
                return new ManualSynchronizationResult(OperationState.ResultUnknown, operationId, exception.Message);
            }
            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        return new ManualSynchronizationResult(OperationState.ResultUnknown, operationId, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Handles only acceptance for both manual synchronizations and never polls. It returns
    /// Accepted with the id, or ResultUnknown with INVALID_ACCEPTANCE and whatever id was read.
    /// Otherwise it returns Rejected with the device code, or ResultUnknown with the exception
    /// message, and those last two carry no id.
    /// </summary>
    private async Task<ManualSynchronizationResult> BeginManualSynchronizationAsync(
        string command,
        object parameters,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await SendOperationAsync(command, parameters, cancellationToken).ConfigureAwait(false);
            var data = response.Root.GetProperty("data");
            uint? operationId = UInt32(data, "operation_id");
            return String(data, "status") == "ACCEPTED" && operationId is not null
                ? new ManualSynchronizationResult(OperationState.Accepted, operationId, null)
                : new ManualSynchronizationResult(OperationState.ResultUnknown, operationId, "INVALID_ACCEPTANCE");
        }
        catch (DeviceRejectedException exception)
        {
            return new ManualSynchronizationResult(OperationState.Rejected, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new ManualSynchronizationResult(OperationState.ResultUnknown, null, exception.Message);
        }
    }

    /// <summary>
    /// The range checks run before anything is sent. The two doubles go through ValidateTenthRange,
    /// while the integers use ValidateIntegerRange.
    /// </summary>
    public async Task<GpsPolicyResult> SetGpsPolicyAsync(
        int minimumSatellites,
        double maximumHdop,
        int maximumPositionAgeSeconds,
        double maximumUtcAgeSeconds,
        int requiredStableFixSeconds,
        bool requireValidElevation,
        CancellationToken cancellationToken = default)
    {
        ValidateIntegerRange(minimumSatellites, 4, 12, nameof(minimumSatellites));
        ValidateTenthRange(maximumHdop, 1, 5, nameof(maximumHdop));
        ValidateIntegerRange(maximumPositionAgeSeconds, 1, 10, nameof(maximumPositionAgeSeconds));
        ValidateTenthRange(maximumUtcAgeSeconds, 0.5, 3.0, nameof(maximumUtcAgeSeconds));
        ValidateIntegerRange(requiredStableFixSeconds, 5, 60, nameof(requiredStableFixSeconds));

        uint? operationId = null;
        try
        {
            // The doubles are passed to the device as given, without rounding; success is later
            // judged by PolicyMatches on the re-read policy.
            var response = await SendOperationAsync(
                    "SET_GPS_POLICY",
                    new
                    {
                        minimum_satellites = minimumSatellites,
                        maximum_hdop = maximumHdop,
                        maximum_position_age_s = maximumPositionAgeSeconds,
                        maximum_utc_age_s = maximumUtcAgeSeconds,
                        required_stable_fix_s = requiredStableFixSeconds,
                        require_valid_elevation = requireValidElevation
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            var acceptedData = response.Root.GetProperty("data");
            operationId = UInt32(acceptedData, "operation_id");
            if (String(acceptedData, "status") != "ACCEPTED" || operationId is null)
            {
                return new GpsPolicyResult(OperationState.ResultUnknown, operationId, null, "INVALID_ACCEPTANCE");
            }
        }
        catch (DeviceRejectedException exception)
        {
            return new GpsPolicyResult(OperationState.Rejected, null, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            return new GpsPolicyResult(OperationState.ResultUnknown, operationId, null, exception.Message);
        }

        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(12);
        // Assigned only in the success branch, which returns straight away, so the other results
        // carry it as null.
        GpsPolicyState? lastReadback = null;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var mount = await RefreshMountAsync(cancellationToken).ConfigureAwait(false);
                var operation = mount.Refraction.Set;
                if (operation.OperationId == operationId)
                {
                    if (operation.State.KnownValue == "SUCCEEDED")
                    {
                        var configuration = await RefreshConfigAsync(cancellationToken).ConfigureAwait(false);
                        lastReadback = configuration.GpsPolicy;
                        // PolicyMatches decides success from the whole re-read policy. A mismatch
                        // is Failed with READBACK_MISMATCH and carries the policy as read.
                        return PolicyMatches(
                            lastReadback,
                            minimumSatellites,
                            maximumHdop,
                            maximumPositionAgeSeconds,
                            maximumUtcAgeSeconds,
                            requiredStableFixSeconds,
                            requireValidElevation)
                            ? new GpsPolicyResult(OperationState.Succeeded, operationId, lastReadback, null)
                            : new GpsPolicyResult(OperationState.Failed, operationId, lastReadback, "READBACK_MISMATCH");
                    }
                    if (operation.State.KnownValue == "FAILED")
                    {
                        return new GpsPolicyResult(OperationState.Failed, operationId, lastReadback, "EEPROM_ERROR");
                    }
                    if (operation.State.KnownValue == "RESULT_UNKNOWN")
                    {
                        return new GpsPolicyResult(OperationState.ResultUnknown, operationId, lastReadback, "RESULT_UNKNOWN");
                    }
                }
            }
            catch (TransportException exception)
            {
                return new GpsPolicyResult(OperationState.ResultUnknown, operationId, lastReadback, exception.Message);
            }

            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }

        return new GpsPolicyResult(OperationState.ResultUnknown, operationId, lastReadback, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Reads GPS once, with no polling. Errors from GetDataAsync are not caught here and reach the
    /// caller. The mapped value is both returned and stored in the readback snapshot.
    /// </summary>
    public async Task<GpsState> GetGpsAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_GPS", cancellationToken: cancellationToken).ConfigureAwait(false);
        var value = MapGps(response.Data);
        // UpdateReadback receives the source, the component flag, the response uptime and a
        // function. That function copies the snapshot, replacing only Gps with a Fresh entry built
        // from the value, the time passed in and that uptime. The last argument is the UTC
        // estimate computed from the GPS value's timing.
        UpdateReadback(ObservationSource.GpsReadback, ObservationComponents.Gps, response.UptimeMs, (snapshot, now) => snapshot with
        {
            Gps = Fresh(value, now, response.UptimeMs)
        }, value.Utc.EstimateAtSnapshot(value.Timing));

        return value;
    }

    public async Task<EventPage> GetEventsAsync(uint afterSequence, CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync(
                "GET_EVENTS",
                new { after_seq = afterSequence },
                cancellationToken)
            .ConfigureAwait(false);
        var value = MapEvents(response.Data);
        // Same update pattern as GetGpsAsync, using the Events slot and component but with no UTC
        // estimate argument.
        UpdateReadback(ObservationSource.EventsReadback, ObservationComponents.Events, response.UptimeMs, (snapshot, now) => snapshot with
        {
            Events = Fresh(value, now, response.UptimeMs)
        });
        return value;
    }
}
