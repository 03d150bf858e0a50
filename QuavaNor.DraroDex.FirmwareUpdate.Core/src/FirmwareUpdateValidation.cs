/*
 * Validates a production firmware package on disk: a JSON manifest, a detached signature envelope
 * and the raw image that the manifest names. FirmwarePackageValidator reads the three files under
 * size caps. It checks the manifest against a fixed product and target contract and confirms the
 * image length and SHA-256. It then passes the exact manifest bytes and the envelope to
 * FirmwarePackageSignatureVerifier, which checks them against a set of trusted ECDSA P-256 keys
 * fixed at construction. JSON, Base64, cryptographic and file read errors are rewrapped as
 * FirmwarePackageValidationException. A successful run returns a FirmwarePackage holding the image
 * bytes and the id of the signing key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// Holds the trusted manufacturer public keys, looked up by key id, and checks a detached signature
/// envelope against the manifest bytes.
/// </summary>
public sealed class FirmwarePackageSignatureVerifier
{
    public const string SignatureFormat = "quavanor-firmware-signature";
    public const int SignatureVersion = 1;
    public const string Algorithm = "ECDSA_P256_SHA256";
    /// <summary>
    /// Maps a key id to its SubjectPublicKeyInfo bytes; it is built once in the constructor and not
    /// modified afterwards.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _trustedKeys;

    /// <summary>
    /// Rejects a blank key id, an empty key or a repeated id, and requires at least one key, so
    /// Verify never runs against an empty trust set. Ids compare ordinally, so "a" and "A" count as
    /// different keys. Key bytes are not parsed here, so a malformed key only surfaces when Verify
    /// imports it.
    /// </summary>
    public FirmwarePackageSignatureVerifier(IEnumerable<ManufacturerPublicKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var key in trustedKeys)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key.KeyId);
            if (key.SubjectPublicKeyInfo.IsEmpty) throw new ArgumentException("A manufacturer public key cannot be empty.", nameof(trustedKeys));
            if (!keys.TryAdd(key.KeyId, key.SubjectPublicKeyInfo.ToArray())) throw new ArgumentException("Duplicate manufacturer key id: " + key.KeyId, nameof(trustedKeys));
        }
        if (keys.Count == 0) throw new ArgumentException("At least one manufacturer public key is required.", nameof(trustedKeys));
        _trustedKeys = keys;
    }

    /// <summary>
    /// Returns the id of the key that verified the signature. Cheaper checks run first: envelope
    /// shape, then key lookup, then the manifest SHA-256 against the digest the envelope names.
    /// ECDSA verification over the full manifest bytes runs last.
    /// </summary>
    internal string Verify(ReadOnlySpan<byte> manifestBytes, ReadOnlySpan<byte> signatureEnvelopeBytes)
    {
        var signature = ParseEnvelope(signatureEnvelopeBytes);
        if (!_trustedKeys.TryGetValue(signature.KeyId, out var publicKey))
            throw new FirmwarePackageValidationException("The firmware package signing key is not trusted: " + signature.KeyId);

        var digest = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
        // Both digests decode to 32 bytes; FixedTimeEquals compares them without stopping at the
        // first differing byte.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(signature.ManifestSha256), Convert.FromHexString(digest)))
            throw new FirmwarePackageValidationException("The signed manifest SHA-256 does not match the manifest.");

        try
        {
            using var ecdsa = ECDsa.Create();
            // Requiring consumed to equal the stored length rejects trailing bytes after the key
            // structure, and the 256-bit size check rules out P-384 and P-521 keys.
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
            if (consumed != publicKey.Length || ecdsa.KeySize != 256)
                throw new FirmwarePackageValidationException("The trusted manufacturer key is not an ECDSA P-256 public key.");
            // The signature must be a DER SEQUENCE of r and s, not the fixed-width concatenated
            // form.
            if (!ecdsa.VerifyData(manifestBytes, signature.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                throw new FirmwarePackageValidationException("The firmware package signature is invalid.");
        }
        catch (CryptographicException exception)
        {
            // Malformed key data or DER signatures throw CryptographicException. Validation
            // exceptions raised inside the try pass through unchanged, because the catch only
            // matches the cryptographic type.
            throw new FirmwarePackageValidationException("The firmware package signature or manufacturer key is invalid.", exception);
        }

        return signature.KeyId;
    }

    /// <summary>
    /// The 1 to 16384 byte bound matches the cap the validator uses when reading the signature
    /// file. The format, signature_version and algorithm fields must equal the class constants
    /// exactly.
    /// </summary>
    private static FirmwarePackageSignature ParseEnvelope(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty || bytes.Length > 16 * 1024)
            throw new FirmwarePackageValidationException("The firmware signature envelope has an invalid size.");
        try
        {
            using var document = StrictJson.Parse(bytes.ToArray(), "signature envelope");
            var root = StrictJson.RequireObject(document.RootElement, "signature envelope");
            StrictJson.RequireExactString(root, "format", SignatureFormat);
            StrictJson.RequireExactInt32(root, "signature_version", SignatureVersion);
            StrictJson.RequireExactString(root, "algorithm", Algorithm);
            var keyId = StrictJson.RequireNonEmptyString(root, "key_id");
            var manifestDigest = StrictJson.RequireLowerHex(root, "manifest_sha256", 64);
            var encodedSignature = StrictJson.RequireNonEmptyString(root, "signature");
            byte[] signature;
            try { signature = Convert.FromBase64String(encodedSignature); }
            catch (FormatException exception) { throw new FirmwarePackageValidationException("The firmware package signature is not valid Base64.", exception); }
            // Decoded signatures shorter than 64 or longer than 80 bytes are rejected here, before
            // any key is imported.
            if (signature.Length is < 64 or > 80)
                throw new FirmwarePackageValidationException("The firmware package signature has an invalid size.");
            return new FirmwarePackageSignature(keyId, manifestDigest, signature);
        }
        catch (JsonException exception) { throw new FirmwarePackageValidationException("Cannot parse the firmware signature envelope: " + exception.Message, exception); }
    }
}

public sealed partial class FirmwarePackageValidator : IFirmwarePackageValidator
{
    /// <summary>
    /// Manifest size cap. The signature file and the image have separate caps of 16 KiB and 1 MiB,
    /// set inside ValidateAsync.
    /// </summary>
    private const int MaximumManifestBytes = 64 * 1024;
    private readonly FirmwarePackageSignatureVerifier _signatureVerifier;
    /// <summary>
    /// Running application version, compared with a manifest's minimum_app_version only after the
    /// signature has been verified.
    /// </summary>
    private readonly FirmwareApplicationVersion _applicationVersion;

    public FirmwarePackageValidator(FirmwarePackageSignatureVerifier signatureVerifier, FirmwareApplicationVersion applicationVersion)
    {
        _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        _applicationVersion = applicationVersion ?? throw new ArgumentNullException(nameof(applicationVersion));
    }

    /// <summary>
    /// Only presence and suffix checks run before any file is read. The manifest bytes that are
    /// parsed are the same buffer that is later hashed and signature-checked, so nothing is re-read
    /// from disk between parsing and verification. A null source and cancellation surface as their
    /// own exceptions, not as validation failures.
    /// </summary>
    public async Task<FirmwarePackage> ValidateAsync(
        FirmwarePackageSource source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(source.ManifestPath))
            throw new FirmwarePackageValidationException("A Production firmware manifest is required.");
        // The suffix check ignores case, so fw.Manifest.JSON passes while fw.bin or fw.json is
        // refused.
        if (!source.ManifestPath.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase))
            throw new FirmwarePackageValidationException("Production firmware update requires a .manifest.json package; raw BIN is not allowed.");
        if (string.IsNullOrWhiteSpace(source.SignaturePath))
            throw new FirmwarePackageValidationException("A detached manufacturer signature is required for a Production firmware package.");

        // Relative paths resolve against the current directory; the manifest's resolved directory
        // later anchors the image lookup.
        var manifestPath = Path.GetFullPath(source.ManifestPath);
        var signaturePath = Path.GetFullPath(source.SignaturePath);
        var manifestBytes = await ReadBoundedFileAsync(manifestPath, MaximumManifestBytes, "manifest", cancellationToken).ConfigureAwait(false);
        var signatureBytes = await ReadBoundedFileAsync(signaturePath, 16 * 1024, "signature", cancellationToken).ConfigureAwait(false);

        try
        {
            using var document = StrictJson.Parse(manifestBytes, "manifest");
            var manifest = StrictJson.RequireObject(document.RootElement, "manifest");
            ValidateFixedContract(manifest);
            var manifestVersion = RequireManifestVersion(manifest);
            // Null for manifest_version 1; for version 2 this is the parsed minimum, which is only
            // enforced after the signature passes.
            var minimumVersion = RequireMinimumApplicationVersion(manifest, manifestVersion);

            var version = StrictJson.RequireNonEmptyString(manifest, "firmware_version");
            if (!SemanticVersion().IsMatch(version))
                throw new FirmwarePackageValidationException("firmware_version is not a supported semantic version.");
            // Lowercased before matching, so an uppercase 40-character hash is accepted and stored
            // in lowercase.
            var revision = StrictJson.RequireNonEmptyString(manifest, "source_revision").ToLowerInvariant();
            if (!FullGitRevision().IsMatch(revision))
                throw new FirmwarePackageValidationException("source_revision must be a full Git hash.");
            var toolchain = StrictJson.RequireNonEmptyString(manifest, "toolchain");
            ValidateMountVariants(manifest);

            if (!manifest.TryGetProperty("image", out var imageElement))
                throw new FirmwarePackageValidationException("image must be an object.");
            var image = StrictJson.RequireObject(imageElement, "image");
            StrictJson.RequireExactString(image, "format", "raw-binary");
            var filename = StrictJson.RequireNonEmptyString(image, "filename");
            ValidatePlainFilename(filename);
            var expectedLength = RequireImageLength(image);
            var expectedDigest = StrictJson.RequireLowerHex(image, "sha256", 64);

            var manifestDirectory = Path.GetDirectoryName(manifestPath)
                ?? throw new FirmwarePackageValidationException("The manifest must have a parent directory.");
            // Even after ValidatePlainFilename, the combined path is re-resolved and checked. For
            // example, a manifest in /pkg with filename fw.bin gives /pkg/fw.bin, relative path
            // fw.bin, which is accepted.
            var imagePath = Path.GetFullPath(Path.Combine(manifestDirectory, filename));
            EnsurePathIsInDirectory(manifestDirectory, imagePath);

            // The 1 MiB cap equals the largest image.length RequireImageLength allows, so a file
            // larger than any valid length is refused before it is loaded.
            var imageBytes = await ReadBoundedFileAsync(imagePath, 1024 * 1024, "firmware image", cancellationToken).ConfigureAwait(false);
            // Length is compared before hashing, so a truncated or padded image gets a length
            // message rather than a digest mismatch.
            if (imageBytes.Length != expectedLength)
                throw new FirmwarePackageValidationException($"Firmware image length mismatch: manifest={expectedLength} actual={imageBytes.Length}.");
            var actualDigest = Convert.ToHexStringLower(SHA256.HashData(imageBytes));
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedDigest), Convert.FromHexString(actualDigest)))
                throw new FirmwarePackageValidationException($"Firmware image SHA-256 mismatch: manifest={expectedDigest} actual={actualDigest}.");
            // The image bytes are not signed directly; they are covered through the image sha256
            // inside the signed manifest, which has already been matched above.
            var keyId = _signatureVerifier.Verify(manifestBytes, signatureBytes);
            // A null minimum, as with manifest_version 1, skips this check. Because it runs after
            // Verify, an unsigned or forged manifest cannot trigger the update-the-application
            // message.
            if (minimumVersion is not null && _applicationVersion.CompareTo(minimumVersion) < 0)
                throw new FirmwarePackageValidationException(
                    $"This firmware requires QuavaNor DRARODEX {minimumVersion} or later. " +
                    $"Current application/updater version: {_applicationVersion}. " +
                    "Update the application before installing this firmware.");

            // Recomputed from the same manifest bytes whose digest Verify already matched against
            // the envelope.
            var manifestSha256 = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
            // mcu_id and flash_address are passed as the same constants ValidateFixedContract
            // required, not read back from the manifest.
            return new FirmwarePackage(
                manifestPath,
                imagePath,
                manifestSha256,
                version,
                revision,
                toolchain,
                keyId,
                1043,
                0x08000000u,
                expectedDigest,
                imageBytes)
            {
                ManifestVersion = manifestVersion,
                MinimumApplicationVersion = minimumVersion?.Value
            };
        }
        catch (JsonException exception)
        {
            // Only JSON parse errors are rewrapped here; file read failures were already converted
            // inside ReadBoundedFileAsync.
            throw new FirmwarePackageValidationException("Cannot parse the firmware manifest: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Each listed field must be present with exactly this value, so a manifest for another
    /// product, target, role, build profile or EEPROM policy fails here.
    /// </summary>
    private static void ValidateFixedContract(JsonElement manifest)
    {
        StrictJson.RequireExactString(manifest, "format", "quavanor-firmware-manifest");
        StrictJson.RequireExactString(manifest, "product", "QuavaNor NET");
        StrictJson.RequireExactString(manifest, "product_id", "QUAVANOR_DRARODEX");
        StrictJson.RequireExactString(manifest, "target", "STM32F405RGT6");
        StrictJson.RequireExactString(manifest, "firmware_role", "runtime");
        StrictJson.RequireExactString(manifest, "build_profile", "production");
        StrictJson.RequireExactInt32(manifest, "mcu_id", 1043);
        StrictJson.RequireExactInt32(manifest, "flash_address", 0x08000000);
        StrictJson.RequireExactString(manifest, "external_eeprom_policy", "preserve");
    }

    /// <summary>
    /// Accepts only the numbers 1 or 2; a string "2", 2.5 or 3 is rejected with a message asking
    /// for an application update.
    /// </summary>
    private static int RequireManifestVersion(JsonElement manifest)
    {
        if (!manifest.TryGetProperty("manifest_version", out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var version) ||
            version is not (1 or 2))
            throw new FirmwarePackageValidationException("Unsupported manifest_version. Update QuavaNor DRARODEX and try again.");
        return version;
    }

    /// <summary>
    /// Version 1 must not carry minimum_app_version and yields null. Version 2 must carry a
    /// non-empty value that FirmwareApplicationVersion.Parse accepts, and a parse failure gets the
    /// field name prefixed to its message.
    /// </summary>
    private static FirmwareApplicationVersion? RequireMinimumApplicationVersion(JsonElement manifest, int version)
    {
        if (version == 1)
        {
            if (manifest.TryGetProperty("minimum_app_version", out _))
                throw new FirmwarePackageValidationException("minimum_app_version requires manifest_version 2.");
            return null;
        }

        var value = StrictJson.RequireNonEmptyString(manifest, "minimum_app_version");
        try
        {
            return FirmwareApplicationVersion.Parse(value);
        }
        catch (FirmwarePackageValidationException exception)
        {
            throw new FirmwarePackageValidationException("Invalid minimum_app_version: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Non-string items are dropped, then the remaining strings must be exactly V2 followed by V3.
    /// Order matters, so ["V3","V2"] fails, as does ["V2"].
    /// </summary>
    private static void ValidateMountVariants(JsonElement manifest)
    {
        if (!manifest.TryGetProperty("supported_mount_variants", out var variants) ||
            variants.ValueKind != JsonValueKind.Array)
            throw new FirmwarePackageValidationException("supported_mount_variants must contain exactly V2 and V3.");
        var values = variants.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : null).OfType<string>().ToArray();
        if (values.Length != 2 || values[0] != "V2" || values[1] != "V3")
            throw new FirmwarePackageValidationException("supported_mount_variants must contain exactly V2 and V3.");
    }

    /// <summary>
    /// Accepts 1 through 1048576. For example, 0, -5, 1048577 and 10.5 are all rejected, the last
    /// because TryGetInt32 fails on a fraction.
    /// </summary>
    private static int RequireImageLength(JsonElement image)
    {
        if (!image.TryGetProperty("length", out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var length) ||
            length <= 0 ||
            length > 1024 * 1024)
            throw new FirmwarePackageValidationException("image.length is outside STM32F405 internal Flash.");
        return length;
    }

    /// <summary>
    /// Rejects both separator styles, colons (drive letters and Windows alternate streams), "." and
    /// "..", and any name GetFileName would shorten. For example, sub/fw.bin and C:fw.bin fail,
    /// while fw.bin passes.
    /// </summary>
    private static void ValidatePlainFilename(string filename)
    {
        if (filename == "." || filename == ".." || Path.IsPathRooted(filename) || filename.IndexOfAny([
            '/',
            '\\',
            ':'
        ]) >= 0 || !string.Equals(Path.GetFileName(filename), filename, StringComparison.Ordinal))
            throw new FirmwarePackageValidationException("image.filename must be a plain file name without path traversal.");
    }

    /// <summary>
    /// Judged by the relative path from the directory: fw.bin is inside, while ".." or ../x/fw.bin
    /// is outside. A file on another root comes back rooted from GetRelativePath and is also
    /// refused.
    /// </summary>
    private static void EnsurePathIsInDirectory(string directory, string filePath)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(directory), filePath);
        if (Path.IsPathRooted(relative) ||
            relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            throw new FirmwarePackageValidationException("The firmware image resolves outside the manifest directory.");
    }

    /// <summary>
    /// Checks the size from file metadata first, so an oversized file is never loaded, then
    /// re-checks the bytes actually read, since the file can change between the two steps. With the
    /// 16 KiB signature cap, a 16384-byte file passes, 16385 fails, and an empty file fails.
    /// </summary>
    private static async Task<byte[]> ReadBoundedFileAsync(string path, int maximumBytes, string description, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new FirmwarePackageValidationException("The " + description + " file does not exist.");
            if (info.Length <= 0 || info.Length > maximumBytes)
                throw new FirmwarePackageValidationException("The " + description + " file has an invalid size.");
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (bytes.Length == 0 || bytes.Length > maximumBytes)
                throw new FirmwarePackageValidationException("The " + description + " file has an invalid size.");
            return bytes;
        }
        catch (Exception exception) when (exception is not FirmwarePackageValidationException and (IOException or UnauthorizedAccessException))
        {
            // Only IO and access errors are rewrapped here; cancellation and other exceptions
            // propagate unchanged.
            throw new FirmwarePackageValidationException("Cannot read the " + description + " file: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Three numeric parts with an optional suffix after - or ".". For example, 1.4.0 and
    /// 1.4.0-rc.1 match, while 1.4 and v1.4.0 do not.
    /// </summary>
    [GeneratedRegex("^[0-9]+\\.[0-9]+\\.[0-9]+(?:[-.][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex SemanticVersion();

    /// <summary>
    /// Exactly 40 lowercase hex digits; the caller lowercases the value before matching.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{40}$", RegexOptions.CultureInvariant)]
    private static partial Regex FullGitRevision();
}
