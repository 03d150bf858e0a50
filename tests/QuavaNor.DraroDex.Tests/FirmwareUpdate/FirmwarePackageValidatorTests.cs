/*
 * Runs the firmware package validator and the key store against packages signed by the shared test
 * kit. A clean package must come back with its image, firmware version, key id, image hash and
 * minimum application version. Each tampered, untrusted or too-new variant must be refused with an
 * exception whose message names the reason. The key store loader must refuse duplicate key ids, an
 * empty key list and a missing file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.Tests.FirmwareUpdate;

public sealed class FirmwarePackageValidatorTests
{
    private readonly FirmwareTestKit _kit = FirmwareTestKit.Shared;

    [Fact]
    public async Task Signed_package_is_accepted_with_its_approval()
    {
        var image = RandomNumberGenerator.GetBytes(4096);
        var source = _kit.CreatePackage(image);

        var package = await _kit.CreateValidator().ValidateAsync(source);

        Assert.Equal(image, package.Image.ToArray());
        Assert.Equal("2.1.0", package.FirmwareVersion);
        Assert.Equal(FirmwareTestKit.KeyId, package.SigningKeyId);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(image)), package.Approval.ImageSha256);
        Assert.Equal("1.0.0", package.MinimumApplicationVersion);
    }

    [Theory]
    [InlineData("changed image byte", "SHA-256 mismatch")]
    [InlineData("unknown key id", "not trusted")]
    [InlineData("bad signature", "signature is invalid")]
    [InlineData("too old application", "requires QuavaNor DRARODEX 1.2.0-beta or later")]
    public async Task Tampered_untrusted_or_too_new_package_is_refused(string change, string expected)
    {
        // Each case changes one input. In the too-old case the package asks for 1.2.0-beta while
        // the validator below runs as 1.2.0-alpha, so the version check must order alpha before
        // beta.
        var source = _kit.CreatePackage(
            minimumAppVersion: change == "too old application" ? "1.2.0-beta" : "1.0.0",
            keyId: change == "unknown key id" ? "other-key" : FirmwareTestKit.KeyId);
        var folder = Path.GetDirectoryName(source.ManifestPath)!;
        if (change == "changed image byte")
        {
            var image = File.ReadAllBytes(Path.Combine(folder, "firmware.bin"));
            // Flipping one bit after signing leaves the manifest and its signature intact, so only
            // the image hash check can catch it.
            image[10] ^= 0x01;
            File.WriteAllBytes(Path.Combine(folder, "firmware.bin"), image);
        }
        else if (change == "bad signature")
        {
            // Re-signed manifest bytes with a different key under the trusted key id.
            var envelope = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(source.SignaturePath))!;
            using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var forged = stranger.SignData(File.ReadAllBytes(source.ManifestPath), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            // Only the signature field is replaced. The key_id and manifest_sha256 still match, so
            // the refusal must come from the signature check itself.
            envelope["signature"] = JsonSerializer.SerializeToElement(Convert.ToBase64String(forged));
            File.WriteAllText(source.SignaturePath, JsonSerializer.Serialize(envelope));
        }

        var error = await Assert.ThrowsAsync<FirmwarePackageValidationException>(
            () => _kit.CreateValidator("1.2.0-alpha").ValidateAsync(source));
        Assert.Contains(expected, error.Message);
    }

    [Theory]
    [InlineData("duplicate")]
    [InlineData("empty")]
    [InlineData("missing")]
    public void Key_store_needs_unique_keys_and_an_installed_file(string kind)
    {
        var path = Path.Combine(_kit.Directory, Guid.NewGuid().ToString("N") + ".json");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo();
        // The missing case writes nothing, so the fresh GUID path does not exist when Load runs.
        if (kind == "duplicate") File.WriteAllText(path, FirmwareTestKit.KeyStoreJson(("a", key), ("a", key)));
        if (kind == "empty") File.WriteAllText(path, FirmwareTestKit.KeyStoreJson());

        Assert.Throws<FirmwarePackageValidationException>(() => ManufacturerKeyStore.Load(path));
    }
}
