/*
 * Maps protocol error codes between their wire strings and the ProtocolErrorCode enum in both
 * directions. Parse turns the upper-snake-case strings found in incoming error objects into enum
 * values, and the extension method ToWireValue gives back the string for each named case. The two
 * switches must be kept in step: a case added to only one of them will not round-trip, and its
 * string will parse as Unknown or its value will be written as "UNKNOWN".
 */
namespace QuavaNor.DraroDex.Protocol;

public static class ProtocolErrorCodes
{
    public static ProtocolErrorCode Parse(string value)
    {
        // Matching is exact and case-sensitive; any string not listed, such as "mount_busy", maps
        // to Unknown instead of throwing. WireMessage only calls this when a code string was
        // present, so a message without one keeps a null ErrorCode rather than Unknown.
        return value switch
        {
            "EMPTY_FRAME" => ProtocolErrorCode.EmptyFrame,
            "FRAME_TOO_LONG" => ProtocolErrorCode.FrameTooLong,
            "FRAME_TIMEOUT" => ProtocolErrorCode.FrameTimeout,
            "INVALID_ENCODING" => ProtocolErrorCode.InvalidEncoding,
            "INVALID_JSON" => ProtocolErrorCode.InvalidJson,
            "INVALID_ENVELOPE" => ProtocolErrorCode.InvalidEnvelope,
            "INVALID_REQUEST_ID" => ProtocolErrorCode.InvalidRequestId,
            "UNSUPPORTED_PROTOCOL" => ProtocolErrorCode.UnsupportedProtocol,
            "INVALID_TYPE" => ProtocolErrorCode.InvalidType,
            "IDENTIFICATION_REQUIRED" => ProtocolErrorCode.IdentificationRequired,
            "UNKNOWN_COMMAND" => ProtocolErrorCode.UnknownCommand,
            "INVALID_PARAMS" => ProtocolErrorCode.InvalidParams,
            "CLIENT_LIMIT" => ProtocolErrorCode.ClientLimit,
            "NETWORK_NOT_READY" => ProtocolErrorCode.NetworkNotReady,
            "MOUNT_NOT_READY" => ProtocolErrorCode.MountNotReady,
            "GPS_NOT_READY" => ProtocolErrorCode.GpsNotReady,
            "MOUNT_BUSY" => ProtocolErrorCode.MountBusy,
            "PULSE_BUSY" => ProtocolErrorCode.PulseBusy,
            "PULSE_BOOT_INHIBIT" => ProtocolErrorCode.PulseBootInhibit,
            "PULSE_COOLDOWN" => ProtocolErrorCode.PulseCooldown,
            "POWER_STATE_UNKNOWN" => ProtocolErrorCode.PowerStateUnknown,
            "SERVICE_ACTIVE" => ProtocolErrorCode.ServiceActive,
            "INVALID_OPERATION_ID" => ProtocolErrorCode.InvalidOperationId,
            "CONFIG_REVISION_CONFLICT" => ProtocolErrorCode.ConfigRevisionConflict,
            "EEPROM_ERROR" => ProtocolErrorCode.EepromError,
            "RESPONSE_TOO_LARGE" => ProtocolErrorCode.ResponseTooLarge,
            "INTERNAL_ERROR" => ProtocolErrorCode.InternalError,
            _ => ProtocolErrorCode.Unknown
        };
    }

    public static string ToWireValue(this ProtocolErrorCode value)
    {
        // For example MountBusy gives "MOUNT_BUSY", and Parse of that string gives MountBusy back.
        // Unknown and any value with no named case, such as an integer cast outside the enum, fall
        // to "UNKNOWN"; Parse("UNKNOWN") returns Unknown, so that pair also round-trips.
        return value switch
        {
            ProtocolErrorCode.EmptyFrame => "EMPTY_FRAME",
            ProtocolErrorCode.FrameTooLong => "FRAME_TOO_LONG",
            ProtocolErrorCode.FrameTimeout => "FRAME_TIMEOUT",
            ProtocolErrorCode.InvalidEncoding => "INVALID_ENCODING",
            ProtocolErrorCode.InvalidJson => "INVALID_JSON",
            ProtocolErrorCode.InvalidEnvelope => "INVALID_ENVELOPE",
            ProtocolErrorCode.InvalidRequestId => "INVALID_REQUEST_ID",
            ProtocolErrorCode.UnsupportedProtocol => "UNSUPPORTED_PROTOCOL",
            ProtocolErrorCode.InvalidType => "INVALID_TYPE",
            ProtocolErrorCode.IdentificationRequired => "IDENTIFICATION_REQUIRED",
            ProtocolErrorCode.UnknownCommand => "UNKNOWN_COMMAND",
            ProtocolErrorCode.InvalidParams => "INVALID_PARAMS",
            ProtocolErrorCode.ClientLimit => "CLIENT_LIMIT",
            ProtocolErrorCode.NetworkNotReady => "NETWORK_NOT_READY",
            ProtocolErrorCode.MountNotReady => "MOUNT_NOT_READY",
            ProtocolErrorCode.GpsNotReady => "GPS_NOT_READY",
            ProtocolErrorCode.MountBusy => "MOUNT_BUSY",
            ProtocolErrorCode.PulseBusy => "PULSE_BUSY",
            ProtocolErrorCode.PulseBootInhibit => "PULSE_BOOT_INHIBIT",
            ProtocolErrorCode.PulseCooldown => "PULSE_COOLDOWN",
            ProtocolErrorCode.PowerStateUnknown => "POWER_STATE_UNKNOWN",
            ProtocolErrorCode.ServiceActive => "SERVICE_ACTIVE",
            ProtocolErrorCode.InvalidOperationId => "INVALID_OPERATION_ID",
            ProtocolErrorCode.ConfigRevisionConflict => "CONFIG_REVISION_CONFLICT",
            ProtocolErrorCode.EepromError => "EEPROM_ERROR",
            ProtocolErrorCode.ResponseTooLarge => "RESPONSE_TOO_LARGE",
            ProtocolErrorCode.InternalError => "INTERNAL_ERROR",
            _ => "UNKNOWN"
        };
    }
}
