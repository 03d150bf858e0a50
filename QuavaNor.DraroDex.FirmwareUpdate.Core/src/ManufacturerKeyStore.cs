/*
 * Loads the manufacturer's pinned firmware signing keys from a JSON key store. ResolvePath chooses
 * the file, from the environment variable or else the default name in the application directory.
 * Load then parses that file strictly through StrictJson, checks the format tag and version, and
 * decodes each key entry. Validation failures and JSON parse errors both reach the caller as
 * FirmwarePackageValidationException.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public static class ManufacturerKeyStore
{
    public const string StoreFormat = "quavanor-manufacturer-firmware-keys";
    public const int StoreVersion = 1;
    public const string EnvironmentVariable = "QUAVANOR_DRARODEX_FIRMWARE_KEYS";
    public const string DefaultFileName = "manufacturer-firmware-keys.json";

    public static string ResolvePath(string applicationDirectory)
    {
        // This check runs before the variable is read, so a blank applicationDirectory throws even
        // when an override is set.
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

    /// <summary>
    /// Reads the pinned keys: {"format": StoreFormat, "store_version": StoreVersion, "keys":
    /// [{"key_id": "...", "subject_public_key_info": "base64 P-256 SubjectPublicKeyInfo"}]}.
    /// Key ids must be unique and at least one key is required.
    /// </summary>
    public static IReadOnlyList<ManufacturerPublicKey> Load(string path)
    {
        if (!File.Exists(path))
            throw new FirmwarePackageValidationException("Manufacturer firmware key store is not installed: " + path);
        try
        {
            // StrictJson.Parse rejects duplicate field names and nesting deeper than 32 levels;
            // the depth error arrives as a JsonException and is wrapped below.
            using var document = StrictJson.Parse(File.ReadAllBytes(path), "key store");
            var root = StrictJson.RequireObject(document.RootElement, "key store");
            StrictJson.RequireExactString(root, "format", StoreFormat);
            StrictJson.RequireExactInt32(root, "store_version", StoreVersion);
            // A missing "keys" field, a non-array value and an empty array all fail with this one
            // message.
            if (!root.TryGetProperty("keys", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
                throw new FirmwarePackageValidationException("keys must contain at least one manufacturer public key.");
            var keys = new List<ManufacturerPublicKey>();
            // Ids are compared ordinally, so "A" and "a" count as two distinct keys.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items.EnumerateArray())
            {
                var key = StrictJson.RequireObject(item, "key");
                var keyId = StrictJson.RequireNonEmptyString(key, "key_id");
                if (!ids.Add(keyId))
                    throw new FirmwarePackageValidationException("Duplicate manufacturer key id: " + keyId);
                byte[] publicKey;
                // This step checks only that the value is Base64; a FormatException is rethrown as
                // a validation error.
                try { publicKey = Convert.FromBase64String(StrictJson.RequireNonEmptyString(key, "subject_public_key_info")); }
                catch (FormatException exception) { throw new FirmwarePackageValidationException("A manufacturer public key is not valid Base64.", exception); }
                keys.Add(new ManufacturerPublicKey(keyId, publicKey));
            }

            return keys;
        }
        catch (JsonException exception)
        {
            // Only JsonException is caught, so validation exceptions thrown by StrictJson pass
            // through unwrapped.
            throw new FirmwarePackageValidationException("Cannot parse the manufacturer key store: " + exception.Message, exception);
        }
    }
}
