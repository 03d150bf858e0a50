namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public static class ManufacturerKeyStore
{
    public const string StoreFormat = "quavanor-manufacturer-firmware-keys";
    public const int StoreVersion = 1;
    public const string EnvironmentVariable = "QUAVANOR_DRARODEX_FIRMWARE_KEYS";
    public const string DefaultFileName = "manufacturer-firmware-keys.json";

    public static string ResolvePath(string applicationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        // A non-blank variable replaces the default file in applicationDirectory; an unset or
        // blank one falls back to it.
        var overridePath = Environment.GetEnvironmentVariable(EnvironmentVariable);
        var path = string.IsNullOrWhiteSpace(overridePath)
            ? Path.Combine(applicationDirectory, DefaultFileName)
            : overridePath;
        // A relative override resolves against the current working directory, not
        // applicationDirectory.
        return Path.GetFullPath(path);
    }
}
