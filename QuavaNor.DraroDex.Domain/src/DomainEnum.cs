namespace QuavaNor.DraroDex.Domain;

/// <summary>Represents a known protocol enum or preserves an unknown string.</summary>
/// <param name="KnownValue">Matched protocol value, or <see langword="null"/> for an unknown string.</param>
/// <param name="RawValue">Original protocol value.</param>
public sealed record DomainEnum(string? KnownValue, string RawValue)
{
    /// <summary>Gets whether the raw value matched a known protocol value.</summary>
    public bool IsKnown => KnownValue is not null;

    /// <summary>Parses a raw protocol value with case-sensitive known values.</summary>
    /// <param name="raw">Raw protocol value, or <see langword="null"/>.</param>
    /// <param name="known">Known protocol values for this enum.</param>
    public static DomainEnum Parse(string? raw, params string[] known) =>
        raw is not null && known.Contains(raw, StringComparer.Ordinal) ? new(raw, raw) : new(null, raw!);
}
