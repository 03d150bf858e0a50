/*
 * Parses JSON strictly and reads required fields from the parsed tree. Parse rejects trailing
 * commas, comments, nesting deeper than 32 and duplicate property names anywhere in the document.
 * The Require helpers then check one field of an object at a time. Every check made after parsing
 * throws FirmwarePackageValidationException.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

internal static partial class StrictJson
{
    public static JsonDocument Parse(ReadOnlyMemory<byte> bytes, string description)
    {
        // Malformed JSON, comments, trailing commas or depth over 32 make JsonDocument.Parse throw
        // JsonException before any duplicate check runs.
        var document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32,
            });

        // The caller owns the returned document and must dispose it; if the duplicate check
        // throws, the document is disposed here so its pooled memory is returned.
        try
        {
            RejectDuplicateProperties(document.RootElement, description);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    public static JsonElement RequireObject(JsonElement value, string field)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new FirmwarePackageValidationException($"{field} must be an object.");
        }

        return value;
    }

    /// <summary>
    /// Missing, non-string, empty and whitespace-only values all fail, but a passing value comes
    /// back untrimmed.
    /// </summary>
    public static string RequireNonEmptyString(JsonElement owner, string field)
    {
        if (!owner.TryGetProperty(field, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new FirmwarePackageValidationException($"{field} must be a non-empty string.");
        }

        return value.GetString()!;
    }

    public static string RequireLowerHex(JsonElement owner, string field, int length)
    {
        var value = RequireNonEmptyString(owner, field);
        // Length is checked before the pattern, so with length 64 a 64-character value containing
        // 'A' still fails.
        if (value.Length != length || !LowerHex().IsMatch(value))
        {
            throw new FirmwarePackageValidationException($"{field} must be a {length}-character lowercase hexadecimal value.");
        }

        return value;
    }

    /// <summary>
    /// Comparison is ordinal, so a value differing only in case fails, and a missing field gives
    /// the same message.
    /// </summary>
    public static void RequireExactString(JsonElement owner, string field, string expected)
    {
        if (!owner.TryGetProperty(field, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            !string.Equals(value.GetString(), expected, StringComparison.Ordinal))
        {
            throw new FirmwarePackageValidationException($"Unsupported {field}.");
        }
    }

    public static void RequireExactInt32(JsonElement owner, string field, int expected)
    {
        // A fractional value such as 1.5, or one outside Int32 range, fails TryGetInt32 and is
        // rejected.
        if (!owner.TryGetProperty(field, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var actual) ||
            actual != expected)
        {
            throw new FirmwarePackageValidationException($"Unsupported {field}.");
        }
    }

    /// <summary>
    /// Names are compared ordinally, so "a" and "A" are distinct. With description "manifest", an
    /// error reads like manifest.files[0].name. Recursion depth is bounded by the parse limit of
    /// 32.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element, string path)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new FirmwarePackageValidationException($"Duplicate JSON field at {path}.{property.Name}.");
                }

                RejectDuplicateProperties(property.Value, $"{path}.{property.Name}");
            }

            return;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in element.EnumerateArray())
            {
                RejectDuplicateProperties(item, $"{path}[{index++}]");
            }
        }
    }

    /// <summary>
    /// \z anchors at the true end, so unlike $ a trailing newline is not accepted.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9a-f]+\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LowerHex();
}
