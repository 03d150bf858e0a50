/*
 * Validates one mount diagnostic report delivered as a JSON object and turns it into a
 * MountDiagnosticReply. Parse checks the envelope against the expected report id and a fixed total
 * of 50 fields. When a page index is given, it also reads that one field, and ClassifyValue and
 * ValidValue check a Collected value against its catalog definition. Structural violations throw
 * JsonException, but a collected value that fails its format becomes a ProtocolError field with an
 * empty value.
 */
using System.Text.Json;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.DeviceSdk;

public static class MountDiagnosticProtocol
{
    public static MountDiagnosticReply Parse(JsonElement data, uint id, int? index)
    {
        // Requires a JSON number that fits in uint; otherwise it throws, with the key as the
        // message.
        uint RequiredUInt32(string key) => data.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetUInt32(out var v) ? v : throw new JsonException(key);

        // Requires a JSON string no longer than limit characters.
        string RequiredText(string key, int limit) => data.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String && e.GetString() is { } v && v.Length <= limit ? v : throw new JsonException(key);

        if (data.ValueKind != JsonValueKind.Object) throw new JsonException("Expected report object.");
        var names = new HashSet<string>();
        // Duplicate keys are rejected so each lookup below has a single meaning.
        foreach (var p in data.EnumerateObject()) if (!names.Add(p.Name)) throw new JsonException("Duplicate report field.");
        var state = RequiredText("state", 16);
        var completed = RequiredUInt32("completed");
        // Complete demands completed == 50; state must be one of four names.
        if (RequiredUInt32("schema") != 1 || RequiredUInt32("report_id") != id || RequiredUInt32("total") != 50 || completed > 50 || (state == "Complete" && completed != 50) || state is not ("Running" or "Complete" or "Partial" or "Cancelled")) throw new JsonException("Invalid report envelope.");

        MountDiagnosticField? field = null;
        string value = string.Empty;
        if (index is not null)
        {
            if (RequiredUInt32("index") != index.Value) throw new JsonException("Wrong report page.");
            var quality = RequiredText("quality", 32);
            value = RequiredText("value", 127);
            var offset = RequiredUInt32("offset_ms");
            // Only Collected may carry text; the offset is capped at 120000 ms.
            if (quality is not ("NotAttempted" or "Collected" or "UnsupportedFirmware" or "NotApplicableHardware" or "Unavailable" or "ProtocolError" or "Timeout") || offset > 120000 || (quality != "Collected" && value.Length != 0)) throw new JsonException("Invalid report value.");
            if (quality == "Collected")
            {
                quality = ClassifyValue(index.Value, value);
                if (quality != "Collected") value = string.Empty;
                // A Complete report holding a malformed value is downgraded to Partial.
                if (quality == "ProtocolError" && state == "Complete") state = "Partial";
            }
            field = new MountDiagnosticField(index.Value, quality, value, offset);
        }
        else if (data.TryGetProperty("index", out _)) throw new JsonException("Unexpected page.");
        return new MountDiagnosticReply(id, RequiredUInt32("session"), state, (int)completed, field);
    }

    private static string ClassifyValue(int index, string value)
    {
        if (index < 0 || index >= 50 || value.Length >= 128 ||
            value.Any(c => c < ' ' || c > '~' || c == '#')) return "ProtocolError";
        var definition = MountDiagnosticCatalog.Fields[index];
        var id = definition.Id;
        // A GTMP command followed by a digit, such as GTMP1, may report the literal text
        // Unavailable.
        if (definition.Command.StartsWith("GTMP", StringComparison.Ordinal) && definition.Command.Length > 4 && char.IsAsciiDigit(definition.Command[4]) && value == "Unavailable")
            return "Unavailable";
        // For these fields a bare E means the mount could not supply the value.
        if ((value == "E" && (id == "alignment" || id == "approach_mode" || id == "approach_time" || id == "dds_passive" || id == "dds_axis_a" || id == "dds_axis_b")))
            return "Unavailable";
        return !ValidValue(definition, value) ? "ProtocolError" : "Collected";
    }

    private static bool Digits(string value, int maximum = 127) => value.Length > 0 && value.Length <= maximum && value.All(char.IsAsciiDigit);
    private static bool Fixed(string value, int maximum, int precision, bool signed = false)
    {
        if (signed && (value.Length == 0 || value[0] is not ('+' or '-'))) return false;
        if (signed) value = value[1..];
        var dot = value.IndexOf('.');
        // Example: Fixed("+12.5", 3, 1, true) strips the sign, finds the dot at 2, accepts "12"
        // and exactly one fraction digit.
        return dot >= 0 && Digits(value[..dot], maximum) && value.Length - dot - 1 == precision && Digits(value[(dot + 1)..], precision);
    }
    /// <summary>
    /// Optional sign and optional dot; each side of a dot needs 1 to 127 digits.
    /// </summary>
    private static bool Decimal(string value) { if (value.Length > 0 && value[0] is '+' or '-') value = value[1..]; var dot = value.IndexOf('.'); return dot >= 0 ? Digits(value[..dot]) && Digits(value[(dot + 1)..]) : Digits(value); }

    private static bool ValidValue(MountDiagnosticDefinition definition, string value)
    {
        var id = definition.Id;
        switch (definition.Format)
        {
            case "version":
                var parts = value.Split('.');
                return parts.Length is 2 or 3 && parts.All(p => Digits(p));
            case "text":
                return id == "dds_configuration" ? !value.Contains(',') : value.Length > 0;
            // Fixed length makes the ordinal comparison numeric, keeping the value within ulong
            // range.
            case "id": return value.Length == 20 && Digits(value) && string.CompareOrdinal(value, "18446744073709551615") <= 0;
            // Seven characters such as "A,F,N,H": four single-letter choices separated by commas.
            case "config": return value.Length == 7 && value[0] is 'A' or 'E' && value[1] == ',' && value[2] is 'F' or 'G' && value[3] == ',' && value[4] is 'N' or 'S' && value[5] == ',' && value[6] is 'H' or 'h';
            case "bool": case "bool_hash": return value is "0" or "1";
            case "power": return value is "N" or "0" or "1";
            case "side": return value is "1" or "2" or "3";
            case "limit": return Digits(value, 2);
            case "angle":
                if (value.EndsWith('*')) value = value[..^1];
                // Optional trailing '*', then a sign and two digits at most 90, e.g. "+45*" passes
                // and "-95" fails.
                return value.Length == 3 && value[0] is '+' or '-' && Digits(value[1..], 2) && SmallInteger(value[1..]) <= 90;
            case "integer": return Digits(value);
            // Empty, or comma-separated digit groups; "1,,2" fails.
            case "alarms": return value.Length == 0 || value.Split(',').All(p => Digits(p));
            case "quad": case "triple": case "alignment":
                var expected = definition.Format == "alignment" ? 9 : definition.Format == "triple" ? 3 : 4;
                var fields = value.Split(',');
                if (fields.Length != expected) return false;
                // These are per-position tables for alignment: the maximum integer digits,
                // fraction digits and sign requirement.
                var maxima = new[] { 3, 2, 2, 3, 2, 2, 2, 2, 5 }; var digits = new[] { 4, 4, 4, 2, 4, 2, 2, 0, 1 }; var signed = new[] { false, true, false, false, true, true, true, false, false };
                for (var i = 0; i < expected; i++)
                {
                    if (definition.Format == "triple") { if (!Fixed(fields[i], 3, 1, true)) return false; }
                    else if (definition.Format == "quad") { if (!Decimal(fields[i])) return false; }
                    else if (i >= 2 && fields[i] == "E") continue;
                    else if (i == 7 ? !Digits(fields[i], maxima[i]) : !Fixed(fields[i], maxima[i], digits[i], signed[i])) return false;
                }
                return true;
            case "number":
                if ((definition.Command.StartsWith("GTMP", StringComparison.Ordinal)) || id == "temperature") return Fixed(value, 3, 1, true);
                if (id == "pressure") return Fixed(value, 4, 1);
                if (id == "slew_rate" || id == "slew_min" || id == "slew_max") return Digits(value, 2);
                if (id == "settle") return Fixed(value, 5, 3);
                // A leading space is dropped; one or two decimals are accepted.
                if (id == "guide_rate") { value = value.StartsWith(' ') ? value[1..] : value; return Fixed(value, 127, 1) || Fixed(value, 127, 2); }
                if (id == "approach_time" || id == "approach_distance")
                {
                    if (!Fixed(value, 1, 2)) return false;
                    // "1.25" yields 100 + 25 = 125; approach_time must fall in 25..500, so "0.20"
                    // fails, while approach_distance has no range check.
                    var internalValue = (value[0] - '0') * 100 + SmallInteger(value[2..]);
                    return id == "approach_distance" || internalValue is >= 25 and <= 500;
                }
                return false;
            default: return false;
        }
    }
    /// <summary>
    /// Assumes digits have already been validated.
    /// </summary>
    private static int SmallInteger(string value) { var result = 0; foreach (var c in value) result = result * 10 + (c - '0'); return result; }
}
