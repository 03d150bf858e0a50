/*
 * Reads and writes the device's power schedule, requests mount diagnostic reports, and reconciles
 * weather delivery readbacks against locally tracked revisions. A schedule read sends
 * GET_POWER_SCHEDULE, maps the payload strictly into a PowerScheduleState, and only then records
 * it in the snapshot. A schedule write validates its input, sends SET_POWER_SCHEDULE, checks the
 * acceptance echo, and then polls schedule reads until last_write for the same operation id
 * reaches a terminal status or the write timeout runs out. Transport failures and malformed
 * payloads during a write become ResultUnknown results, while argument errors and cancellation
 * still surface as exceptions.
 */
using System.Threading.Channels;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

/// <summary>
/// Application client for an established DraroDex session. Exposes typed command helpers and an observation pipeline.
/// </summary>
public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// Pause between schedule readbacks while SetPowerScheduleAsync waits for a terminal write
    /// status.
    /// </summary>
    private static readonly TimeSpan OperationPollingInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MountJulianDateMeasurementTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ManualTimeSynchronizationTimeout = TimeSpan.FromSeconds(65);
    private static readonly TimeSpan ManualLocationSynchronizationTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan WeatherDeliveryRefreshInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound for the readback loop in SetPowerScheduleAsync; with one-second pauses this
    /// allows roughly a dozen polls, fewer when readbacks are slow.
    /// </summary>
    private static readonly TimeSpan PowerScheduleWriteTimeout = TimeSpan.FromSeconds(12);

    private sealed record SnapshotNotification(DeviceSnapshotSessionEventArgs EventArgs, long Revision);
    /// <summary>A cloned response data element with the reply's root uptime and optional root sequence.</summary>
    private readonly record struct ResponseData(JsonElement Data, ulong? UptimeMs)
    {
        public uint? Sequence { get; init; }
    }
    private readonly partial record struct MountReadbackContext(
        long PowerPulseEpoch,
        long ModelRevision,
        long WeatherRevision,
        long WeatherTelemetryRevision,
        long ObservationSessionId);

    /// <summary>
    /// Decides whether a weather delivery readback replaces the cached value, using revision
    /// counters captured in context when the request was made and the reply's device uptime; every
    /// accepted readback bumps _weatherDeliveryRevision.
    /// </summary>
    private WeatherDeliveryState ReconcileWeatherDeliveryReadback(
        WeatherDeliveryState readback,
        ulong? uptime,
        MountReadbackContext context,
        bool allowUptimeReset = false)
    {
        var cachedDelivery = _snapshot.Mount?.Value?.WeatherDelivery ?? WeatherDeliveryState.Idle;
        // A reply from an earlier observation session is stale, so the cached delivery is kept.
        if (context.ObservationSessionId != Observations.GetSnapshot().SessionId) return cachedDelivery;
        // After an uptime reset, the stored delivery uptime is cleared; the readback is kept only
        // if no weather update landed since the request, otherwise Idle is returned.
        if (allowUptimeReset && Observations.IsUptimeReset(uptime))
        {
            var alreadyCurrent = context.WeatherRevision == _weatherDeliveryRevision &&
                context.WeatherTelemetryRevision == _weatherTelemetryRevision;
            _weatherDeliveryRevision++;
            _weatherDeliveryUptime = null;
            return alreadyCurrent ? readback : WeatherDeliveryState.Idle;
        }
        // Lifted comparisons with a null uptime or no stored uptime are false, so neither flag is
        // set in that case.
        var deliveryAdvanced = _weatherDeliveryUptime.HasValue && uptime > _weatherDeliveryUptime.Value;
        var deliveryRegressed = _weatherDeliveryUptime.HasValue && uptime < _weatherDeliveryUptime.Value;
        // For example, with a stored uptime of 5000 ms, a reply at 4800 ms is dropped; a reply
        // whose revision is outdated is also dropped unless its uptime is newer than the stored
        // one.
        if (deliveryRegressed || (context.WeatherRevision != _weatherDeliveryRevision && !deliveryAdvanced)) return cachedDelivery;
        var telemetryAdvanced = _weatherTelemetryUptime.HasValue && uptime > _weatherTelemetryUptime.Value;
        var telemetryRegressed = _weatherTelemetryUptime.HasValue && uptime < _weatherTelemetryUptime.Value;
        // Stale telemetry only keeps the cached State; the other readback fields are still taken.
        if (telemetryRegressed || (context.WeatherTelemetryRevision != _weatherTelemetryRevision && !telemetryAdvanced))
            readback = readback with { State = cachedDelivery.State };
        _weatherDeliveryRevision++;
        // A null uptime leaves the stored uptime unchanged.
        _weatherDeliveryUptime = uptime ?? _weatherDeliveryUptime;
        return readback;
    }

    /// <summary>
    /// Only the three report commands are accepted, with a nonzero id; an index is allowed only for
    /// GET_MOUNT_REPORT and must be in 0–49.
    /// </summary>
    public async Task<MountDiagnosticReply> MountReportAsync(
        string command, uint id, int? index, CancellationToken token)
    {
        if ((command is not ("START_MOUNT_REPORT" or "GET_MOUNT_REPORT" or "CANCEL_MOUNT_REPORT") ||
            id == 0 || (index is { } safeIndex && (safeIndex < 0 || safeIndex >= 50))) ||
            (index is not null && command != "GET_MOUNT_REPORT"))
            throw new ArgumentException("Invalid report request.");
        // Requires a connection and fresh device info that advertises the report capability; stale
        // or missing info counts as unsupported.
        if (!IsConnected ||
            Snapshot.DeviceInfo is not { Quality: DataQuality.Fresh, Value: { } device } ||
            !device.Capabilities.Contains(MountReportCapability))
            throw new NotSupportedException("Mount diagnostic report requires compatible firmware.");
        // The index is sent only when given, so the start and cancel commands carry report_id
        // alone.
        object data = index is null ? new { report_id = id } : new { report_id = id, index = index.Value };
        var response = await GetDataAsync(command, data, token).ConfigureAwait(false);
        // The id and index are passed on so the parser can compare them with the reply.
        return MountDiagnosticProtocol.Parse(response.Data, id, index);
    }

    public async Task<PowerScheduleState> GetPowerScheduleAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetDataAsync("GET_POWER_SCHEDULE", null, cancellationToken).ConfigureAwait(false);
        // Mapping throws on a malformed payload before the snapshot is touched, so only valid
        // payloads are recorded.
        var value = MapPowerSchedule(response.Data);
        UpdateReadback(ObservationSource.PowerScheduleReadback, ObservationComponents.PowerSchedule, response.UptimeMs,
            (snapshot,now)=>snapshot with{PowerSchedule=Fresh(value,now,response.UptimeMs)});
        return value;
    }

    public async Task<PowerScheduleWriteResult> SetPowerScheduleAsync(
        uint operationId,
        uint expectedRevision,
        PowerScheduleConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        // Invalid arguments throw here instead of producing a result, and nothing has been sent
        // yet.
        ValidatePowerSchedule(operationId, configuration);
        uint? acceptedOperation;
        try
        {
            var acceptance = (await SendOperationAsync(
                "SET_POWER_SCHEDULE",
                new
                {
                    operation_id = operationId,
                    expected_revision = expectedRevision,
                    enabled = configuration.Enabled,
                    on_utc_minute = configuration.OnUtcMinute,
                    off_utc_minute = configuration.OffUtcMinute,
                    policy = "PARKED_ONLY"
                },
                cancellationToken).ConfigureAwait(false)).Root;
            // A missing data property throws KeyNotFoundException, which the malformed filter
            // below turns into MALFORMED_ACCEPTANCE.
            var data = acceptance.GetProperty("data");
            acceptedOperation = UInt32(data, "operation_id");
            // An unrecognised status or an echoed id that doesn't match is reported as ResultUnknown,
            // not Failed, so the outcome is treated as unknown.
            if (!IsPowerScheduleAcceptanceStatus(String(data, "status"))
                || acceptedOperation != operationId)
                return new(OperationState.ResultUnknown, operationId, null, null, "INVALID_ACCEPTANCE");
        }
        catch (DeviceRejectedException exception)
        {
            // The device refused the request outright, so it is reported as Rejected with the
            // device's code.
            return new(OperationState.Rejected, operationId, null, null, exception.Code ?? "UNKNOWN_ERROR");
        }
        catch (TransportException exception)
        {
            // The request may have reached the device, so a transport failure leaves the outcome
            // unknown.
            return new(OperationState.ResultUnknown, operationId, null, null, exception.Message);
        }
        catch (Exception exception) when (IsMalformedPowerScheduleReadback(exception))
        {
            return new(OperationState.ResultUnknown, operationId, null, null, "MALFORMED_ACCEPTANCE");
        }

        // The deadline and the polling delay both use _timeProvider, so one clock governs both.
        var deadline = _timeProvider.GetUtcNow() + PowerScheduleWriteTimeout;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            try
            {
                var state = await GetPowerScheduleAsync(cancellationToken).ConfigureAwait(false);
                var write = state.LastWrite;
                // Only the last_write entry for this operation id can settle the result; NONE,
                // ACCEPTED and SAVING fall through the switch and polling continues.
                if (write.OperationId == operationId)
                {
                    switch (write.Status.KnownValue)
                    {
                        case "SUCCEEDED":
                            // Success needs a compare-and-swap trace: for expected revision 7,
                            // base must be 7 and both the applied and current revisions 8.
                            var nextRevision = NextPowerScheduleRevision(expectedRevision);
                            var transitionMatches = write.BaseRevision == expectedRevision
                                && write.AppliedRevision == nextRevision
                                && state.Revision == nextRevision;
                            var configurationMatches = PowerScheduleConfigurationMatches(state.Configuration, configuration);
                            // A correct revision transition with a differing configuration gives
                            // READBACK_MISMATCH; a wrong transition gives CAS_READBACK_MISMATCH.
                            return transitionMatches && configurationMatches
                                ? new(OperationState.Succeeded, operationId, nextRevision, state, null)
                                : new(OperationState.Failed, operationId, write.AppliedRevision, state,
                                    transitionMatches ? "READBACK_MISMATCH" : "CAS_READBACK_MISMATCH");
                        case "FAILED":
                            return new(OperationState.Failed, operationId, write.AppliedRevision, state,
                                write.Error ?? "WRITE_FAILED");
                        // RESULT_UNKNOWN and statuses outside the known set end polling as
                        // ResultUnknown, because the effect cannot be confirmed.
                        case var status when status == "RESULT_UNKNOWN" || !write.Status.IsKnown:
                            // The device's error text is preferred; when KnownValue is null the
                            // reason is UNKNOWN_TERMINAL_STATUS.
                            return new(OperationState.ResultUnknown, operationId, write.AppliedRevision, state,
                                write.Error ?? (status == null ? "UNKNOWN_TERMINAL_STATUS" : "RESULT_UNKNOWN"));
                    }
                }
                else if (state.Revision != expectedRevision && write.OperationId != null)
                    return new(OperationState.ResultUnknown, operationId, state.Revision, state, "WRITE_SUPERSEDED");
            }
            catch (TransportException exception)
            {
                // A readback that fails in transport ends polling at once instead of retrying.
                return new(OperationState.ResultUnknown, operationId, null, null, exception.Message);
            }
            catch (Exception exception) when (IsMalformedPowerScheduleReadback(exception))
            {
                return new(OperationState.ResultUnknown, operationId, null, null, "MALFORMED_READBACK");
            }
            // Cancellation during the pause throws out of the method instead of returning a
            // result.
            await Task.Delay(OperationPollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        // No terminal status for this operation id appeared before the deadline.
        return new(OperationState.ResultUnknown, operationId, null, null, "TERMINAL_STATUS_TIMEOUT");
    }

    /// <summary>
    /// Required fields throw JsonException when missing or invalid, while clock, runtime and
    /// last_event are optional and fall back to their Unknown states.
    /// </summary>
    private static PowerScheduleState MapPowerSchedule(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
            throw new JsonException("Power schedule payload must be an object.");
        var stateValue = RequiredString(data, "state");
        var revision = RequiredPowerScheduleUInt32(data, "revision");
        var enabled = RequiredPowerScheduleBool(data, "enabled");
        var onMinute = RequiredNullablePowerScheduleMinute(data, "on_utc_minute");
        var offMinute = RequiredNullablePowerScheduleMinute(data, "off_utc_minute");
        var policyValue = RequiredString(data, "policy");
        // A null last_write yields a default element whose ValueKind is Undefined, so the write
        // state maps to Unknown.
        var lastWrite = RequiredNullablePowerScheduleObject(data, "last_write");
        var clock = Object(data, "clock");
        var runtime = Object(data, "runtime");
        var lastEvent = Object(data, "last_event");
        // The clock state comes from clock.state, or from runtime.clock_state when the clock
        // object lacks it.
        var clockValue = String(clock, "state") ?? String(runtime, "clock_state");
        // data.Clone() keeps the raw payload usable after the parent JsonDocument is released.
        return new(
            DomainEnum.Parse(stateValue,
                ["NOT_INITIALIZED","LOADING","READY","SAVING","FAULT","INCOMPATIBLE","UNAVAILABLE"]),
            revision,
            new PowerScheduleConfiguration(
                enabled,
                onMinute,
                offMinute,
                DomainEnum.Parse(policyValue, ["PARKED_ONLY"])),
            lastWrite.ValueKind == JsonValueKind.Object ? new(
                UInt32(lastWrite, "operation_id"),
                DomainEnum.Parse(String(lastWrite, "status"),
                    ["NONE","ACCEPTED","SAVING","SUCCEEDED","FAILED","RESULT_UNKNOWN"]),
                UInt32(lastWrite, "base_revision"),
                UInt32(lastWrite, "applied_revision"),
                String(lastWrite, "error")) : PowerScheduleWriteState.Unknown,
            clock.ValueKind == JsonValueKind.Object || clockValue != null
                ? new(DomainEnum.Parse(clockValue,
                    ["LOCKED","GPS_LOCKED","HOLDOVER","INVALID","TIME_UNAVAILABLE"]),
                    UInt64(clock, "holdover_age_s"), UInt64(clock, "holdover_limit_s"))
                : PowerScheduleClockState.Unknown,
            runtime.ValueKind == JsonValueKind.Object ? new(
                DomainEnum.Parse(String(runtime, "state"), ["DISABLED","STORAGE_UNAVAILABLE","WAITING_TIME","ARMED","CLAIMING","VALIDATING_POWER","VALIDATING_PARKED","PULSE_REQUESTED","SUCCEEDED","ALREADY_SATISFIED","SKIPPED","FAILED","RESULT_UNKNOWN"]),
                DomainEnum.Parse(String(runtime, "next_action"), ["NONE","ON","OFF","TURN_ON","TURN_OFF"]),
                UInt32(runtime, "next_utc_day"), Int32(runtime, "next_utc_minute")
            ) { ExecutionEnabled = Bool(runtime, "execution_enabled") } : PowerScheduleRuntimeState.Unknown,
            lastEvent.ValueKind == JsonValueKind.Object ? new(
                DomainEnum.Parse(String(lastEvent, "kind"), ["NONE","ON","OFF","TURN_ON","TURN_OFF"]),
                UInt32(lastEvent, "utc_day"), Int32(lastEvent, "utc_minute"),
                DomainEnum.Parse(String(lastEvent, "result"), ["NONE","SUCCEEDED","ALREADY_SATISFIED","SKIPPED","FAILED","RESULT_UNKNOWN"]),
                DomainEnum.Parse(String(lastEvent, "reason"), ["NONE","INTERRUPTED_BEFORE_EFFECT","TIME_UNAVAILABLE","POWER_STATE_UNKNOWN","MOUNT_DISCONNECTED","MOUNT_UNREACHABLE","MOUNT_STATUS_STALE","MOUNT_NOT_PARKED","MOUNT_STATE_CHANGED","MOUNT_BUSY","SERVICE_ACTIVE","PULSE_BOOT_INHIBIT","PULSE_COOLDOWN","STORAGE_FAILURE","POWER_CONTROLLER_REJECTED","POWER_CONTROLLER_FAILED","POWER_RESULT_UNKNOWN"]),
                UInt32(lastEvent, "power_operation_id"), UInt32(lastEvent, "configuration_revision")
            ) : PowerScheduleHistoryState.Unknown,
            data.Clone());
    }

    private static uint RequiredPowerScheduleUInt32(JsonElement element, string name) =>
        UInt32(element, name) is { } value ? value : throw new JsonException(
            $"Missing or invalid power schedule uint '{name}'.");

    private static bool RequiredPowerScheduleBool(JsonElement element, string name) =>
        Bool(element, name) is { } value ? value : throw new JsonException(
            $"Missing or invalid power schedule boolean '{name}'.");

    /// <summary>
    /// The key must be present but may be null; a value such as 1440 or -1 is rejected, so the
    /// result is null or 0–1439.
    /// </summary>
    private static int? RequiredNullablePowerScheduleMinute(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            throw new JsonException($"Missing power schedule UTC minute '{name}'.");
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (!value.TryGetInt32(out var minute) || minute is < 0 or >= 1440)
            throw new JsonException($"Invalid power schedule UTC minute '{name}'.");
        return minute;
    }

    /// <summary>
    /// Returns default for an explicit null, so callers test ValueKind instead of null.
    /// </summary>
    private static JsonElement RequiredNullablePowerScheduleObject(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            throw new JsonException($"Missing power schedule object '{name}'.");
        if (value.ValueKind == JsonValueKind.Null) return default;
        if (value.ValueKind != JsonValueKind.Object)
            throw new JsonException($"Invalid power schedule object '{name}'.");
        return value;
    }

    private static void ValidatePowerSchedule(uint operationId, PowerScheduleConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (operationId == 0) throw new ArgumentOutOfRangeException(nameof(operationId));
        if (configuration.Policy.RawValue != "PARKED_ONLY")
            throw new ArgumentOutOfRangeException(nameof(configuration), "Only the PARKED_ONLY policy is supported.");
        ValidateUtcMinute(configuration.OnUtcMinute, nameof(configuration.OnUtcMinute));
        ValidateUtcMinute(configuration.OffUtcMinute, nameof(configuration.OffUtcMinute));
        // Two null times are allowed, but equal non-null times would turn power on and off at the
        // same minute.
        if (configuration.OnUtcMinute == configuration.OffUtcMinute && configuration.OnUtcMinute != null)
            throw new ArgumentException("Turn-on and turn-off times must be different.", nameof(configuration));
        // A disabled schedule may leave both times null.
        if (configuration.Enabled && configuration.OnUtcMinute == null && configuration.OffUtcMinute == null)
            throw new ArgumentException("An enabled schedule must define at least one action.", nameof(configuration));
    }

    private static void ValidateUtcMinute(int? value, string parameterName)
    {
        // A null value matches neither pattern and passes.
        if (value is < 0 or >= 1440)
            throw new ArgumentOutOfRangeException(parameterName, "UTC minute must be between 0 and 1439.");
    }

    /// <summary>
    /// The policy is compared with the only supported literal, not with expected.Policy.
    /// </summary>
    private static bool PowerScheduleConfigurationMatches(PowerScheduleConfiguration actual, PowerScheduleConfiguration expected) =>
        actual.Enabled == expected.Enabled &&
        actual.OnUtcMinute == expected.OnUtcMinute &&
        actual.OffUtcMinute == expected.OffUtcMinute &&
        actual.Policy.RawValue == "PARKED_ONLY";

    /// <summary>
    /// Wraps past uint.MaxValue to 1, skipping 0: 4294967295 becomes 1, and 7 becomes 8.
    /// </summary>
    private static uint NextPowerScheduleRevision(uint revision) => revision == uint.MaxValue ? 1U : revision + 1U;

    /// <summary>
    /// FAILED and RESULT_UNKNOWN count as valid acceptances, since the polling loop works out the
    /// final outcome.
    /// </summary>
    private static bool IsPowerScheduleAcceptanceStatus(string? status) =>
        status is "ACCEPTED" or "SAVING" or "SUCCEEDED" or "FAILED" or "RESULT_UNKNOWN";

    /// <summary>
    /// These exception types are treated as a malformed payload; any other exception propagates to
    /// the caller.
    /// </summary>
    private static bool IsMalformedPowerScheduleReadback(Exception exception) =>
        exception is JsonException or KeyNotFoundException or InvalidOperationException;
}
