/*
 * Validates one UTF-8 JSON frame as a protocol envelope and copies its header fields into a
 * WireMessage. Checks run in a fixed order: JSON syntax, then an object with string protocol and
 * type, then an exact version match, then the optional request ID, and the first failure decides
 * the error code. Optional fields of the wrong JSON type are read as null rather than rejected,
 * and an unrecognised type string becomes Unknown instead of failing.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.Protocol.Messages;

public static class WireMessageParser
{
    public static WireMessageParseResult Parse(
        ReadOnlySpan<byte> utf8Json)
    {
        JsonDocument document;

        try
        {
            // Malformed input throws JsonException, which becomes InvalidJson.
            document = JsonDocument.Parse(utf8Json.ToArray());
        }
        catch (JsonException)
        {
            return WireMessageParseResult.Failure(
                ProtocolErrorCode.InvalidJson);
        }

        using (document)
        {
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object ||
                !TryGetString(root, "protocol", out var protocol) ||
                !TryGetString(root, "type", out var rawType))
            {
                return WireMessageParseResult.Failure(
                    ProtocolErrorCode.InvalidEnvelope);
            }

            if (!string.Equals(
                    protocol,
                    ProtocolConstants.Version,
                    StringComparison.Ordinal))
            {
                return WireMessageParseResult.Failure(
                    ProtocolErrorCode.UnsupportedProtocol);
            }

            uint? requestId = null;

            // A missing or JSON null request_id means no ID; any other value must be a non-zero
            // number that fits in 32 bits, so 0, -1, 4294967296 or the string "7" all give
            // InvalidRequestId.
            if (root.TryGetProperty("request_id", out var idElement) &&
                idElement.ValueKind != JsonValueKind.Null)
            {
                if (idElement.ValueKind != JsonValueKind.Number ||
                    !idElement.TryGetUInt32(out var id) ||
                    id == 0)
                {
                    return WireMessageParseResult.Failure(
                        ProtocolErrorCode.InvalidRequestId);
                }

                requestId = id;
            }

            var command = OptionalString(root, "command");
            var result = OptionalString(root, "result");

            string? errorCode = null;

            // Only an error object is read; an error given as a string or another value leaves the
            // code null.
            if (root.TryGetProperty(
                    "error",
                    out var errorElement) &&
                errorElement.ValueKind == JsonValueKind.Object)
            {
                errorCode = OptionalString(errorElement, "code");
            }

            // Matching is case-sensitive, so "Request" becomes Unknown while RawType keeps the
            // text as sent.
            var kind = rawType switch
            {
                "request" => WireMessageKind.Request,
                "response" => WireMessageKind.Response,
                "telemetry" => WireMessageKind.Telemetry,
                "event" => WireMessageKind.Event,
                _ => WireMessageKind.Unknown
            };

            return WireMessageParseResult.Success(
                new WireMessage(
                    protocol,
                    kind,
                    rawType,
                    requestId,
                    command,
                    result,
                    errorCode,
                    root.Clone()));
        }
    }

    private static bool TryGetString(
        JsonElement root,
        string name,
        out string value)
    {
        value = null!;

        // False for a missing or non-string property; value is only meaningful when this returns
        // true.
        return root.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               (value = element.GetString()!) is not null;
    }

    private static string? OptionalString(
        JsonElement root,
        string name)
    {
        return root.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }
}
