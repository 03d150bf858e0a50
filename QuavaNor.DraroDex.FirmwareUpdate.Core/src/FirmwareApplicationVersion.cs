/*
 * Parses major.minor.patch strings with an optional pre-release tag after the first hyphen and
 * orders them numerically part by part, a release sorting after any pre-release of the same
 * numbers; versions come either from text or from an assembly's attributes.
 */
using System.Globalization;
using System.Reflection;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// The application/updater version that a manifest's minimum_app_version is compared with:
/// major.minor.patch with an optional pre-release suffix, which sorts before its release.
/// </summary>
public sealed class FirmwareApplicationVersion
{
    private readonly int[] _numbers;
    private readonly string? _preRelease;

    private FirmwareApplicationVersion(string value, int[] numbers, string? preRelease)
    {
        Value = value;
        _numbers = numbers;
        _preRelease = preRelease;
    }

    public string Value { get; }

    public static FirmwareApplicationVersion Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new FirmwarePackageValidationException("The version is empty.");
        // Only the first hyphen splits, so 1.2.3-rc-1 gives core 1.2.3 and tag rc-1, while 1.2.3-
        // leaves an empty tag and is rejected.
        var separator = value.IndexOf('-');
        var core = separator < 0 ? value : value[..separator];
        var preRelease = separator < 0 ? null : value[(separator + 1)..];
        var parts = core.Split('.');
        var numbers = new int[3];
        if (parts.Length != 3 || preRelease is "")
            throw new FirmwarePackageValidationException($"'{value}' is not a major.minor.patch version.");
        for (var index = 0; index < 3; index++)
        {
            // The digit check rejects signs, spaces and empty parts such as 1..3; TryParse still
            // fails above int.MaxValue. Value keeps the text as given, so 01.2.3 compares as
            // 1.2.3.
            if (parts[index].Length == 0 || !parts[index].All(char.IsAsciiDigit) ||
                !int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]))
                throw new FirmwarePackageValidationException($"'{value}' is not a major.minor.patch version.");
        }

        return new FirmwareApplicationVersion(value, numbers, preRelease);
    }

    /// <summary>
    /// Reads the assembly's informational version, cut at '+' (build metadata), or its assembly
    /// version when no informational version is present.
    /// </summary>
    public static FirmwareApplicationVersion FromAssembly(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return Parse(informational.Split('+')[0]);
        var version = assembly.GetName().Version ?? new Version(0, 0, 0);
        // Build is -1 for a two-part version, so Math.Max turns 2.5 into 2.5.0.
        return Parse($"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");
    }

    public int CompareTo(FirmwareApplicationVersion? other)
    {
        if (other is null) return 1;
        for (var index = 0; index < 3; index++)
        {
            var difference = _numbers[index].CompareTo(other._numbers[index]);
            if (difference != 0) return difference;
        }

        if (_preRelease is null || other._preRelease is null)
            return (_preRelease is null ? 1 : 0) - (other._preRelease is null ? 1 : 0);
        // Tags compare by ordinal character codes, so rc10 sorts before rc9.
        return string.CompareOrdinal(_preRelease, other._preRelease);
    }

    public override string ToString() => Value;
}
