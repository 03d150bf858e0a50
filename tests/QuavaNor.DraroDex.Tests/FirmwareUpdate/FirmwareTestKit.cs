/*
 * Builds signed firmware packages for tests. One P-256 key pair is generated in memory per run,
 * and its public half is written to a key store file. CreatePackage writes an image, a manifest
 * describing that image and a detached signature envelope over the exact manifest bytes. The
 * constructor runs on first access to Shared, so the environment variables are set before any test
 * reads them. CreateValidator reloads the key store on each call, and ApproveAsync passes a
 * package through such a validator to get its approval.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.Tests.FirmwareUpdate;

/// <summary>
/// A test-only ECDSA P-256 manufacturer key, its key store file and packages signed with it. No key
/// ships with the product; the key store is made known to the updater (and the desktop's trust
/// provider) through QUAVANOR_DRARODEX_FIRMWARE_KEYS, and the updater's stand-in start to the
/// desktop's launch provider through QUAVANOR_DRARODEX_UPDATER_PATH, set once for the whole run.
/// </summary>
internal sealed class FirmwareTestKit
{
    /// <summary>Tests that start the updater or read these variables run one at a time.</summary>
    public const string EnvironmentCollection = "Firmware environment";
    public const string KeyId = "test-key-1";
    public const string Revision = "0123456789abcdef0123456789abcdef01234567";
    /// <summary>
    /// Lazy builds the kit once per process and is thread-safe, so the temp folder, key file and
    /// environment variables are also set up only once.
    /// </summary>
    private static readonly Lazy<FirmwareTestKit> SharedKit = new(() => new FirmwareTestKit());
    /// <summary>
    /// Only this key's SubjectPublicKeyInfo is written out. The key itself is used only for
    /// signing.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private FirmwareTestKit()
    {
        // Each run gets a new temp folder with the prefix draro-fw-. Package folders and extra key
        // stores from the tests are created inside it.
        Directory = System.IO.Directory.CreateTempSubdirectory("draro-fw-").FullName;
        KeyStorePath = Path.Combine(Directory, ManufacturerKeyStore.DefaultFileName);
        File.WriteAllText(KeyStorePath, KeyStoreJson((KeyId, _key.ExportSubjectPublicKeyInfo())));
        Environment.SetEnvironmentVariable(ManufacturerKeyStore.EnvironmentVariable, KeyStorePath);
        Environment.SetEnvironmentVariable(
            FirmwareUpdaterLaunchProvider.UpdaterPathEnvironmentVariable, Path.Combine(AppContext.BaseDirectory, "Stm32BootloaderStandIn.dll"));
    }

    public static FirmwareTestKit Shared => SharedKit.Value;

    public string Directory { get; }

    public string KeyStorePath { get; }

    /// <summary>
    /// Reads the file on every access, so a validator always uses the key store as it stands at
    /// that moment.
    /// </summary>
    public IReadOnlyList<ManufacturerPublicKey> Keys => ManufacturerKeyStore.Load(KeyStorePath);

    public FirmwarePackageValidator CreateValidator(string applicationVersion = "1.0.0") =>
        new(new FirmwarePackageSignatureVerifier(Keys), FirmwareApplicationVersion.Parse(applicationVersion));

    /// <summary>
    /// Writes the format and version from ManufacturerKeyStore, then each key as an id plus its
    /// base64 SubjectPublicKeyInfo. With no arguments the keys array is empty. Duplicate ids are
    /// written exactly as given.
    /// </summary>
    public static string KeyStoreJson(params (string Id, byte[] PublicKey)[] keys) =>
        JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["format"] = ManufacturerKeyStore.StoreFormat,
            ["store_version"] = ManufacturerKeyStore.StoreVersion,
            ["keys"] = keys.Select(key => new Dictionary<string, string>
            {
                ["key_id"] = key.Id,
                ["subject_public_key_info"] = Convert.ToBase64String(key.PublicKey),
            }).ToArray(),
        });

    /// <summary>Writes image, manifest and detached signature into a fresh folder.</summary>
    public FirmwarePackageSource CreatePackage(
        byte[]? image = null,
        string firmwareVersion = "2.1.0",
        string minimumAppVersion = "1.0.0",
        string keyId = KeyId,
        string revision = Revision)
    {
        // Without a given image, 1001 random bytes are used, so each package gets its own image.
        image ??= RandomNumberGenerator.GetBytes(1001);
        var folder = System.IO.Directory.CreateDirectory(Path.Combine(Directory, Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllBytes(Path.Combine(folder, "firmware.bin"), image);
        // The manifest records the image length and its lowercase hex SHA-256. The serialized
        // bytes are kept so that exactly these bytes are written, hashed and signed below.
        var manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["format"] = "quavanor-firmware-manifest",
            ["manifest_version"] = 2,
            ["minimum_app_version"] = minimumAppVersion,
            ["product"] = "QuavaNor NET",
            ["product_id"] = "QUAVANOR_DRARODEX",
            ["target"] = "STM32F405RGT6",
            ["firmware_role"] = "runtime",
            ["build_profile"] = "production",
            ["mcu_id"] = 1043,
            ["flash_address"] = 0x08000000,
            ["external_eeprom_policy"] = "preserve",
            ["firmware_version"] = firmwareVersion,
            ["source_revision"] = revision,
            ["toolchain"] = "arm-none-eabi-gcc 13.2",
            ["supported_mount_variants"] = new[] { "V2", "V3" },
            ["image"] = new Dictionary<string, object>
            {
                ["format"] = "raw-binary",
                ["filename"] = "firmware.bin",
                ["length"] = image.Length,
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(image)),
            },
        }));
        var manifestPath = Path.Combine(folder, "firmware.manifest.json");
        var signaturePath = Path.Combine(folder, "firmware.manifest.sig");
        File.WriteAllBytes(manifestPath, manifest);
        // The envelope holds the key_id and the manifest hash next to a DER-encoded ECDSA SHA-256
        // signature over the raw manifest bytes. A different keyId only changes the label, because
        // the kit key still does the signing.
        File.WriteAllText(signaturePath, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["format"] = FirmwarePackageSignatureVerifier.SignatureFormat,
            ["signature_version"] = FirmwarePackageSignatureVerifier.SignatureVersion,
            ["algorithm"] = FirmwarePackageSignatureVerifier.Algorithm,
            ["key_id"] = keyId,
            ["manifest_sha256"] = Convert.ToHexStringLower(SHA256.HashData(manifest)),
            ["signature"] = Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        }));
        return new FirmwarePackageSource(manifestPath, signaturePath);
    }

    /// <summary>The approval a user gives after the package was validated.</summary>
    public async Task<FirmwarePackageApproval> ApproveAsync(FirmwarePackageSource source) =>
        (await CreateValidator().ValidateAsync(source)).Approval;
}
