namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// The internal source locations of a transport-agnostic firmware package supplied by the host.
/// </summary>
/// <param name="ManifestPath">Path to the UTF-8 package manifest.</param>
/// <param name="SignaturePath">Path to the detached manifest signature.</param>
public sealed record FirmwarePackageSource(string ManifestPath, string SignaturePath);

/// <summary>
/// The exact package identity that a user may authorize UI or planning to bind.
/// </summary>
public sealed record FirmwarePackageApproval(
    string ManifestSha256,
    string ImageSha256,
    int ImageLength,
    string FirmwareVersion,
    string SourceRevision,
    string SigningKeyId)
{
    /// <summary>
    /// Ensures the supplied package is exactly the package that was approved.
    /// </summary>
    public void EnsureMatches(FirmwarePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Validating first means a malformed approval is reported as invalid rather than as a
        // mismatch.
        Validate();
        // Record equality compares all six members by value, with ordinal string comparison. Any
        // change to the hashes, version, revision, key identifier or image length fails the match.
        if (this != package.Approval)
        {
            throw new FirmwarePackageValidationException(
                "The firmware package no longer matches the package approved by the user.");
        }
    }

    /// <summary>
    /// Validates approval metadata independently of a package instance.
    /// </summary>
    public void Validate()
    {
        // Only lowercase is accepted, so two equal hashes always have the same spelling and value
        // equality in EnsureMatches stays exact. 64 hex characters encode 32 bytes.
        if (!IsLowerHex(ManifestSha256, expectedLength: 64))
        {
            throw new FirmwarePackageValidationException("The approved manifest SHA-256 is invalid.");
        }

        if (!IsLowerHex(ImageSha256, expectedLength: 64))
        {
            throw new FirmwarePackageValidationException("The approved image SHA-256 is invalid.");
        }

        // The upper bound is 1024 * 1024 = 1,048,576 bytes. Zero and negative lengths are
        // rejected.
        if (ImageLength <= 0 || ImageLength > 1024 * 1024)
        {
            throw new FirmwarePackageValidationException("The approved image length is invalid.");
        }

        if (string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            throw new FirmwarePackageValidationException("The approved firmware version is missing.");
        }

        if (!IsLowerHex(SourceRevision, expectedLength: 40))
        {
            throw new FirmwarePackageValidationException("The approved source revision is invalid.");
        }

        if (string.IsNullOrWhiteSpace(SigningKeyId))
        {
            throw new FirmwarePackageValidationException("The approved signing key identifier is missing.");
        }
    }

    private static bool IsLowerHex(string value, int expectedLength)
    {
        // Returning false for null lets callers raise the field-specific validation message
        // instead of a null-argument error.
        if (value is null || value.Length != expectedLength)
        {
            return false;
        }

        foreach (char character in value)
        {
            bool isLowerHex =
                character is >= '0' and <= '9'
                or >= 'a' and <= 'f';
            if (!isLowerHex)
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// An immutable component-specific firmware package that has been reviewed but not installed.
/// </summary>
public sealed record FirmwarePackage(
    string ManifestPath,
    string ImagePath,
    string ManifestSha256,
    string FirmwareVersion,
    string SourceRevision,
    string Toolchain,
    string SigningKeyId,
    int ExpectedMcuId,
    uint FlashAddress,
    string ImageSha256,
    ReadOnlyMemory<byte> Image)
{
    public int ManifestVersion { get; init; } = 1;

    public string? MinimumApplicationVersion { get; init; }

    /// <summary>
    /// Built fresh on every access. ImageLength comes from the actual image bytes, so a 4096-byte
    /// image always yields 4096, whatever the manifest states.
    /// </summary>
    public FirmwarePackageApproval Approval => new(
        ManifestSha256,
        ImageSha256,
        Image.Length,
        FirmwareVersion,
        SourceRevision,
        SigningKeyId);
}

/// <summary>Raised when firmware package data, manifest data, image data, or signature data is malformed.</summary>
public sealed class FirmwarePackageValidationException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// A pinned manufacturer public key.
/// </summary>
public sealed record ManufacturerPublicKey(string KeyId, ReadOnlyMemory<byte> SubjectPublicKeyInfo);

internal sealed record FirmwarePackageSignature(
    string KeyId,
    string ManifestSha256,
    byte[] Signature);
