/*
 * Masks secrets in text and in Serilog log events. Text redaction runs two regular expressions in
 * turn: named secrets followed by a colon or equals sign, then credentials embedded in URIs. Log
 * events are rebuilt with a redacted message template and redacted exception text. Property values
 * are walked recursively, and any property or key whose name contains a sensitive word is replaced
 * whole.
 */
using System.Text.RegularExpressions;
using Serilog.Events;

namespace QuavaNor.DraroDex.Diagnostics;

public static partial class SensitiveDataRedactor
{
    public const string Replacement = "***REDACTED***";
    /// <summary>
    /// Matched as substrings ignoring case, so names such as "userPassword" or "accessToken" count.
    /// </summary>
    private static readonly string[] SensitiveNames = ["password", "passwd", "pwd", "token", "secret", "apikey", "api_key", "authorization"];

    /// <summary>
    /// Keeps the name and separator and hides the value up to the next whitespace, comma or
    /// semicolon, together with an authorization scheme before it. For example, "token = abc;x" becomes
    /// "token = ***REDACTED***;x" and "Authorization: Bearer abc" becomes "Authorization: ***REDACTED***".
    /// </summary>
    [GeneratedRegex(@"(?i)(password|passwd|pwd|token|secret|api[_-]?key|authorization)(\s*[:=]\s*)((?:(?:bearer|basic|digest)\s+)?[^\s,;]+)", RegexOptions.CultureInvariant)]
    private static partial Regex NamedSecretPattern();

    [GeneratedRegex(@"(?i)([a-z][a-z0-9+.-]*://)([^/@\s:]+):([^/@\s]+)@", RegexOptions.CultureInvariant)]
    private static partial Regex UriCredentialsPattern();

    public static string Redact(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The URI pass runs on the output of the named-secret pass.
        var withoutNamedSecrets = NamedSecretPattern().Replace(value, match => match.Groups[1].Value + match.Groups[2].Value + Replacement);
        return UriCredentialsPattern().Replace(withoutNamedSecrets, match => match.Groups[1].Value + Replacement + "@");
    }

    internal static LogEvent Redact(LogEvent source)
    {
        // A secret may appear literally in the template text, so that text is redacted and then
        // parsed again to rebuild the template's tokens.
        var template = Redact(source.MessageTemplate.Text);
        var parsedTemplate = new Serilog.Parsing.MessageTemplateParser().Parse(template);
        var properties = new List<LogEventProperty>(source.Properties.Count);
        foreach (var (name, value) in source.Properties)
        {
            var redactedValue = IsSensitiveName(name)
                ? new ScalarValue(Replacement)
                : RedactValue(value);
            properties.Add(new LogEventProperty(name, redactedValue));
        }

        // The exception becomes a new one carrying only the redacted ToString text of the
        // original, so its type is not kept; timestamp and level carry over.
        return new LogEvent(source.Timestamp, source.Level, source.Exception is null ? null : new RedactedLoggedException(Redact(source.Exception.ToString())), parsedTemplate, properties);
    }

    private static bool IsSensitiveName(string name)
        => SensitiveNames.Any(sensitive => name.Contains(sensitive, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Strings are redacted, containers are rebuilt recursively, and non-string scalars pass
    /// unchanged. Dictionary keys stay as they are; only their values are replaced or redacted.
    /// </summary>
    private static LogEventPropertyValue RedactValue(LogEventPropertyValue value)
        => value switch
        {
            ScalarValue { Value: string text } => new ScalarValue(Redact(text)),
            SequenceValue sequence => new SequenceValue(sequence.Elements.Select(RedactValue)),
            StructureValue structure => new StructureValue(
                structure.Properties.Select(property => new LogEventProperty(property.Name, IsSensitiveName(property.Name) ? new ScalarValue(Replacement) : RedactValue(property.Value))),
                structure.TypeTag),
            DictionaryValue dictionary => new DictionaryValue(dictionary.Elements.Select(pair => new KeyValuePair<ScalarValue, LogEventPropertyValue>(pair.Key, pair.Key.Value is string key && IsSensitiveName(key) ? new ScalarValue(Replacement) : RedactValue(pair.Value)))),
            _ => value
        };

    private sealed class RedactedLoggedException(string message) : Exception(message);
}
