/*
 * Turns the JSON payload of device replies into immutable domain state records for the mount and
 * the GPS receiver. Each mapper first pulls named sub-objects out of the reply, then fills a
 * record's constructor with the core fields and its initializer with one nested state per section.
 * Field readers such as Object, String, UInt64 and DomainEnum.Parse are shared helpers of the
 * partial client; these methods only decide which key feeds which property and what stands in when
 * a section is not a JSON object. Both keep a cloned copy of the whole payload so the record
 * outlives the parsed document.
 */
using System.Text.Json;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed partial class DeviceClient : IAsyncDisposable, IMountDiagnosticClient
{
    /// <summary>
    /// Builds a complete mount state from a GET_MOUNT reply. A missing section maps to its Unknown
    /// or Idle state; the raw payload is kept in Diagnostics.
    /// </summary>
    private static MountState MapMount(JsonElement data)
    {
        // Sections are fetched once up front; each is later checked for ValueKind Object before
        // its nested state is built, so an absent or non-object section selects the fallback value
        // instead.
        var mountStatus = Object(data, "mount_status");
        var transport = Object(data, "transport");
        var probe = Object(data, "probe");
        var test = Object(data, "test");
        // The Julian date measurement lives under the julian_date key and carries its own nested
        // sample object.
        var measurement = Object(data, "julian_date");
        // Looked up from measurement whether or not measurement is an object; the sample is used
        // only when both levels are objects, otherwise the measurement gets a null sample.
        var sample = Object(measurement, "sample");
        // set_weather holds the weather write workflow; its requested sub-object supplies the
        // temperature and pressure that were asked for.
        var setWeather = Object(data, "set_weather");
        var requested = Object(setWeather, "requested");
        // refraction carries the current mode and its set sub-object the last change request with
        // separate write and readback steps; a missing set maps to RefractionSetState.Idle, while
        // a missing refraction maps to RefractionState.Unknown.
        var refraction = Object(data, "refraction");
        var refractionSet = Object(refraction, "set");
        // location_sync describes the location workflow; its at field also serves as the last
        // synchronization time.
        var location = Object(data, "location_sync");
        // pulse feeds both the top-level operation id and result of MountState and the detailed
        // MountPulseState.
        var pulse = Object(data, "pulse");
        // The status name is parsed once and shared by MountState and StatusDetail, so both report
        // the same value.
        var status = MountStatus(String(mountStatus, "name"));
        // Parsed once for the same reason: the result appears in the constructor and again inside
        // Pulse. The four names are the accepted result strings handed to DomainEnum.Parse.
        var pulseResult = DomainEnum.Parse(String(pulse, "result"), "SUCCEEDED", "FAILED", "RESULT_UNKNOWN", "NONE");
        // Read early because it decides two things below: the synchronized flag when an at key
        // exists, and LastSynchronizedAtUnixSeconds.
        var locationAt = UInt64(location, "at");
        // Clone copies the element so the stored diagnostics stay readable after the JsonDocument
        // behind data is disposed.
        return new MountState(
            Bool(data, "configured"),
            DomainEnum.Parse(String(data, "variant"), "V2", "V3"),
            DomainEnum.Parse(String(data, "power_state"), "ON", "OFF", "UNKNOWN"),
            DomainEnum.Parse(String(data, "power_state_source"), "AUX_MAIN_ON", "MOUNT_COMMUNICATION", "UNKNOWN"),
            status,
            UInt32(pulse, "operation_id"),
            pulseResult,
            data.Clone())
        {
            // Each nested state follows one pattern: a real record when its section is an object,
            // otherwise the type's Unknown value, except Test, JulianDateMeasurement and
            // WeatherDelivery, which fall back to Idle. Optional workflow steps inside weather and
            // refraction fall back to WorkflowStepState.Idle the same way.
            Pulse = pulse.ValueKind == JsonValueKind.Object
                ? new MountPulseState(
                    DomainEnum.Parse(String(pulse, "state"), "BOOT_INHIBIT", "READY", "ACTIVE", "COOLDOWN"),
                    pulseResult,
                    DomainEnum.Parse(String(pulse, "reject_reason"), "NONE", "INVALID_OPERATION_ID", "STALE_OPERATION_ID",
                        "BOOT_INHIBIT", "POWER_STATE_UNKNOWN", "SERVICE", "BUSY", "COOLDOWN", "STORAGE_FAILURE"),
                    Bool(pulse, "active"),
                    UInt32(pulse, "operation_id"),
                    UInt64(pulse, "duration_ms"),
                    UInt64(pulse, "boot_inhibit_remaining_ms"),
                    UInt64(pulse, "cooldown_remaining_ms"))
                : MountPulseState.Unknown,
            Transport = transport.ValueKind == JsonValueKind.Object
                ? new MountTransportState(
                    DomainEnum.Parse(String(transport, "state"), "DISABLED", "DISCONNECTED", "OPENING", "CONNECTING",
                        "CONNECTED", "CLOSING", "BACKOFF"),
                    Bool(transport, "tcp_connected"),
                    Bool(transport, "reachable"),
                    String(transport, "target_ip"),
                    Int32(transport, "target_port"),
                    UInt64(transport, "connected_age_ms"))
                : MountTransportState.Unknown,
            StatusDetail = mountStatus.ValueKind == JsonValueKind.Object
                ? new MountStatusState(
                    Bool(mountStatus, "valid"),
                    Int32(mountStatus, "code"),
                    status,
                    UInt64(mountStatus, "age_ms"),
                    UInt64(mountStatus, "freshness_ms"))
                : MountStatusState.Unknown,
            Probe = probe.ValueKind == JsonValueKind.Object
                ? new MountProbeState(
                    DomainEnum.Parse(String(probe, "state"), "IDLE", "IN_PROGRESS", "SUCCEEDED", "FAILED"),
                    String(probe, "mount_firmware"),
                    UInt64(probe, "last_rtt_ms"),
                    UInt64(probe, "last_success_age_ms"),
                    String(probe, "last_failure"))
                {
                    // The model and the two counters go through the initializer; an absent counter
                    // reads as 0 rather than null, so the totals are always numbers.
                    MountModel = String(probe, "mount_model"),
                    TotalProtocolQueriesSinceReset = UInt64(probe, "total_protocol_queries_since_reset") ?? 0,
                    FirmwareReceiveCorruptionRecoveriesSinceReset =
                        UInt64(probe, "firmware_receive_corruption_recoveries_since_reset") ?? 0
                }
                : MountProbeState.Unknown,
            Test = test.ValueKind == JsonValueKind.Object
                ? new MountTestState(
                    DomainEnum.Parse(String(test, "state"), "IDLE", "ACTIVE", "SUCCEEDED", "FAILED"),
                    UInt32(test, "operation_id"),
                    String(test, "mount_firmware"),
                    UInt64(test, "rtt_ms"),
                    UInt64(test, "completed_age_ms"),
                    String(test, "failure_code"))
                : MountTestState.Idle,
            JulianDateMeasurement = measurement.ValueKind == JsonValueKind.Object
                ? new MountJulianDateMeasurementState(
                    DomainEnum.Parse(String(measurement, "state"), "IDLE", "ACTIVE", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN"),
                    UInt32(measurement, "operation_id"),
                    sample.ValueKind == JsonValueKind.Object
                        ? new MountJulianDateMeasurementSample(
                            Int64(sample, "mount_julian_us"),
                            Int64(sample, "local_send_julian_us"),
                            Int64(sample, "local_send_ok_julian_us"),
                            Int64(sample, "local_midpoint_julian_us"),
                            Int64(sample, "local_receive_julian_us"),
                            Int64(sample, "offset_at_send_us"),
                            Int64(sample, "offset_at_midpoint_us"),
                            Int64(sample, "offset_at_receive_us"),
                            UInt64(sample, "round_trip_us"),
                            UInt64(sample, "send_to_send_ok_us"),
                            UInt64(sample, "receive_to_read_complete_us"),
                            Bool(sample, "hardware_receive_capture"))
                        : null,
                    UInt64(measurement, "completed_age_ms"),
                    String(measurement, "failure_code"))
                : MountJulianDateMeasurementState.Idle,
            WeatherDelivery = setWeather.ValueKind == JsonValueKind.Object
                ? new WeatherDeliveryState(
                    WorkflowState(String(setWeather, "state")!),
                    UInt32(setWeather, "operation_id"),
                    Double(requested, "temperature_celsius"),
                    Double(requested, "pressure_hpa"),
                    Object(setWeather, "temperature").ValueKind == JsonValueKind.Object
                        ? MapWorkflowStep(Object(setWeather, "temperature"))
                        : WorkflowStepState.Idle,
                    Object(setWeather, "pressure").ValueKind == JsonValueKind.Object
                        ? MapWorkflowStep(Object(setWeather, "pressure"))
                        : WorkflowStepState.Idle,
                    UInt64(setWeather, "completed_age_ms"))
                : WeatherDeliveryState.Idle,
            Refraction = refraction.ValueKind == JsonValueKind.Object
                ? new RefractionState(
                    RefractionMode(String(refraction, "mode")!),
                    Int32(refraction, "protocol_value"),
                    UInt64(refraction, "age_ms"),
                    refractionSet.ValueKind == JsonValueKind.Object
                        ? new RefractionSetState(
                            WorkflowState(String(refractionSet, "state")!),
                            UInt32(refractionSet, "operation_id"),
                            RefractionMode(String(refractionSet, "requested_mode")!),
                            Int32(refractionSet, "requested_protocol_value"),
                            Object(refractionSet, "write").ValueKind == JsonValueKind.Object
                                ? MapWorkflowStep(Object(refractionSet, "write"))
                                : WorkflowStepState.Idle,
                            Object(refractionSet, "readback").ValueKind == JsonValueKind.Object
                                ? MapWorkflowStep(Object(refractionSet, "readback"))
                                : WorkflowStepState.Idle,
                            UInt64(refractionSet, "completed_age_ms"))
                        : RefractionSetState.Idle)
                : RefractionState.Unknown,
            LocationSynchronization = location.ValueKind == JsonValueKind.Object
                ? new LocationSynchronizationState(
                    WorkflowState(String(location, "state")!),
                    UInt32(location, "operation_id"),
                    UInt64(location, "completed_age_ms"),
                    UInt32(location, "history_generation"),
                    location.TryGetProperty("at", out _) ? locationAt is > 0 : Bool(location, "synchronized"))
                {
                    // A timestamp is kept only when at is positive, so at = 0 or a missing at
                    // gives null. With an at key present, synchronized is also derived from it and
                    // the synchronized flag is ignored: at = 42 gives true with time 42, at = 0
                    // gives false with null; without an at key the synchronized flag is read
                    // instead.
                    LastSynchronizedAtUnixSeconds = locationAt is > 0 ? locationAt : null
                }
                : LocationSynchronizationState.Unknown
        };
    }

    /// <summary>
    /// Builds a complete GPS state from a GET_GPS reply, which carries the telemetry gps keys plus
    /// the receiver, UART, timing and counter sections. Utc and Timing are never null.
    /// </summary>
    private static GpsState MapGps(JsonElement data)
    {
        // Unlike MapMount, only backup_battery is checked for being an object; every other section
        // goes to the readers as found, so Uart, Timing, Navigation, Utc, Fix and Counters are
        // always built, their fields taking whatever the readers return for an absent section.
        var backup = Object(data, "backup_battery");
        var uart = Object(data, "uart");
        // The pps section feeds the top-level pulse state and availability as well as the whole
        // Timing record; there is no separate timing section.
        var pps = Object(data, "pps");
        // fix supplies the elevation for the constructor besides the Fix record, while latitude
        // and longitude come from position.
        var fix = Object(data, "fix");
        var utc = Object(data, "utc");
        var position = Object(data, "position");
        var counters = Object(data, "counters");
        // policy_generation holds two counters, time and location, mapped to TimePolicyGeneration
        // and LocationPolicyGeneration.
        var generation = Object(data, "policy_generation");
        // The constructor takes the receiver and pulse states, the position triple and a cloned
        // payload; everything else goes through the initializer.
        return new GpsState(
            DomainEnum.Parse(String(data, "state"), "NO_DATA", "UART_ACTIVE", "UART_STALE", "UNAVAILABLE", "FAULT"),
            DomainEnum.Parse(String(pps, "state"), "ABSENT", "UNMATCHED", "LOCKING", "LOCKED", "STALE", "UNAVAILABLE"),
            Bool(pps, "available"),
            Bool(pps, "time_valid"),
            UInt64(pps, "edge_age_us"),
            Double(position, "latitude_degrees"),
            Double(position, "longitude_degrees"),
            Double(fix, "elevation_meters"),
            data.Clone())
        {
            // IndicatorMode is parsed against a fixed name list, while TimeReason and
            // LocationReason are parsed without one, and the qualified section is passed to
            // MapGpsQualification even when it is absent.
            Receiver = String(data, "receiver"),
            BackupBattery = backup.ValueKind == JsonValueKind.Object
                ? new GpsBatteryState(
                    Bool(backup, "ok"),
                    DomainEnum.Parse(String(backup, "state"), "OK", "LOW", "UNKNOWN"),
                    DomainEnum.Parse(String(backup, "raw"), "HIGH", "LOW", "UNKNOWN"))
                : GpsBatteryState.Unknown,
            Uart = new GpsUartState(
                DomainEnum.Parse(String(uart, "mode"), "RX_TX", "RX_ONLY", "UNAVAILABLE"),
                Int32(uart, "baud"),
                UInt64(uart, "last_byte_age_ms")),
            Timing = new GpsTimingState(
                String(pps, "last_anomaly"),
                Int32(pps, "consecutive_epochs"),
                UInt64(pps, "period_us"),
                String(pps, "reference_utc"),
                Bool(pps, "snapshot_utc_valid"),
                String(pps, "snapshot_utc"),
                UInt64(pps, "capture_resolution_us"),
                UInt64(pps, "estimated_uncertainty_us"),
                String(pps, "uncertainty_basis")),
            Navigation = new GpsNavigationState(
                DomainEnum.Parse(String(position, "cache"), "NO_SAMPLE", "PARSED"),
                String(position, "source"),
                UInt64(position, "age_ms"),
                String(position, "receiver_status"),
                Bool(position, "valid")),
            Utc = new GpsUtcState(
                DomainEnum.Parse(String(utc, "cache"), "NO_SAMPLE", "PARSED"),
                String(utc, "source"),
                UInt64(utc, "age_ms"),
                String(utc, "date"),
                String(utc, "time"),
                String(utc, "value"),
                String(utc, "receiver_data_status"),
                Bool(utc, "receiver_data_valid")),
            Fix = new GpsFixState(
                Int32(fix, "gga_quality"),
                Int32(fix, "fix_type"),
                Int32(fix, "satellites_used"),
                Int32(fix, "satellites_in_view"),
                Double(fix, "hdop"),
                Double(fix, "pdop"),
                Double(fix, "vdop"),
                UInt64(fix, "gga_age_ms"),
                UInt64(fix, "gsa_age_ms"),
                UInt64(fix, "gsv_age_ms")),
            Counters = new GpsCounters(
                UInt64(counters, "received_bytes"),
                UInt64(counters, "valid_sentences"),
                UInt64(counters, "malformed_sentences"),
                UInt64(counters, "checksum_failures"),
                UInt64(counters, "domain_parse_failures"),
                UInt64(counters, "gsv_sequence_failures")),
            QualityValid = Bool(data, "quality_valid"),
            QualityScore = Int32(data, "quality"),
            SynchronizationReady = Bool(data, "sync_ready"),
            IndicatorMode = DomainEnum.Parse(String(data, "indicator_mode"), "OFF", "BLINK", "SOLID"),
            TimeReady = Bool(data, "time_ready"),
            LocationReady = Bool(data, "location_ready"),
            TimePolicyGeneration = UInt32(generation, "time"),
            LocationPolicyGeneration = UInt32(generation, "location"),
            TimeReason = DomainEnum.Parse(String(data, "time_reason")),
            LocationReason = DomainEnum.Parse(String(data, "location_reason")),
            Qualification = MapGpsQualification(Object(data, "qualified"))
        };
    }
}
