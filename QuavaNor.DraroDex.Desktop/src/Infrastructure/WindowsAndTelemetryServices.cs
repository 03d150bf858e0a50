/*
 * Windows-side services for the desktop app. They let the operator pick a signed firmware manifest
 * and work out where its signature sits, find the firmware updater and the process that launches
 * it, and load the manufacturer key store lazily to build package validators. They also keep
 * connection and telemetry-export settings as indented JSON and open the log folder in the shell.
 * Both settings stores fall back to defaults when the file is missing or unreadable, and both save
 * by writing a uniquely named temporary file beside the target and then moving it over the target.
 * FirmwareTrustProvider tries to load its keys at most once per instance, on first use of any
 * public member, and afterwards reuses the cached keys or the cached failure.
 */
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.FirmwareUpdate.Host;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using System.Diagnostics;
using System.Text.Json;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Selects signed firmware manifest and sibling signature using the Windows file dialog.</summary>
public sealed class WindowsFirmwarePackageSelectionService : IFirmwarePackageSelectionService
{
    public FirmwarePackageSource? SelectPackage()
    {
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            Filter = "QuavaNor signed manifests (*.manifest.json)|*.manifest.json",
            Multiselect = false,
            Title = "Choose signed QuavaNor firmware package"
        };
        // A cancelled or closed dialog yields false or null, so no selection is reported.
        if (dialog.ShowDialog() != true) return null;
        // The signature is a sibling of the manifest. For example, C:\pkg\fw.manifest.json maps to
        // C:\pkg\fw.manifest.sig, and the suffix match ignores case. Any other name just gets .sig
        // appended, so fw.json maps to fw.json.sig.
        var signaturePath = dialog.FileName.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase)
            ? dialog.FileName[..^".manifest.json".Length] + ".manifest.sig"
            : dialog.FileName + ".sig";
        return new FirmwarePackageSource(dialog.FileName, signaturePath);
    }
}

/// <summary>Resolves the sidecar updater from an optional environment override or the application directory.</summary>
public sealed class FirmwareUpdaterLaunchProvider : IFirmwareUpdaterLaunchProvider
{
    public const string UpdaterPathEnvironmentVariable = "QUAVANOR_DRARODEX_UPDATER_PATH";

    public FirmwareUpdaterLaunch Resolve()
    {
        var configuredPath = Environment.GetEnvironmentVariable(UpdaterPathEnvironmentVariable);
        // An unset, empty or whitespace-only override falls back to the application directory. A
        // relative override is resolved against the current working directory.
        var updaterPath = string.IsNullOrWhiteSpace(configuredPath) ? DefaultUpdaterPath() : Path.GetFullPath(configuredPath);
        // A .dll cannot be started directly, so it is passed as the single argument to the .NET
        // host. The host comes from DOTNET_HOST_PATH when set, or is the bare command "dotnet". An
        // .exe is launched directly with no arguments.
        return updaterPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new FirmwareUpdaterLaunch(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [updaterPath])
            : new FirmwareUpdaterLaunch(updaterPath, []);
    }

    private static string DefaultUpdaterPath()
    {
        var executable = Path.Combine(AppContext.BaseDirectory, "QuavaNor.DraroDex.FirmwareUpdater.exe");
        // The .exe is preferred when present. Otherwise the .dll path is returned without checking
        // that it exists, so Resolve always produces a path.
        return File.Exists(executable) ? executable : Path.Combine(AppContext.BaseDirectory, "QuavaNor.DraroDex.FirmwareUpdater.dll");
    }
}

/// <summary>Immutable Desktop-composed authority retained after a signed package is selected.</summary>
public sealed record FirmwareUpdateConfirmation(
    string CurrentVersion,
    FirmwarePackageApproval ApprovedPackage,
    string PortName,
    bool RecoveryMode,
    FirmwareUpdateDeviceBaseline? Device);

/// <summary>Shows the operator what a confirmed firmware update will do.</summary>
public interface IFirmwareUpdateDialogService
{
    bool ConfirmStart(FirmwareUpdateConfirmation confirmation);
}

/// <summary>Verifies firmware packages against the installed manufacturer key store.</summary>
public sealed class FirmwareTrustProvider : IFirmwareTrustProvider
{
    private readonly string _keyStorePath = ManufacturerKeyStore.ResolvePath(AppContext.BaseDirectory);
    private IReadOnlyList<ManufacturerPublicKey>? _keys;
    private Exception? _failure;
    /// <summary>
    /// This flag is kept apart from _keys because a failed load leaves _keys null, and the flag
    /// still stops any further load attempts.
    /// </summary>
    private bool _loaded;

    public bool IsConfigured { get { EnsureLoaded(); return _keys is not null; } }

    public string ReadinessMessage
    {
        get
        {
            EnsureLoaded();
            // When no keys are loaded, the exception message from the failed load is shown, or the
            // fixed "not installed" text if the load returned null. With two keys the result reads
            // "Ready · 2 trusted manufacturer key(s) installed".
            return _keys is null ? _failure?.Message ?? "Manufacturer firmware key store is not installed." : $"Ready · {_keys.Count} trusted manufacturer key(s) installed";
        }
    }

    public IFirmwarePackageValidator CreateValidator()
    {
        EnsureLoaded();
        // Callers should check IsConfigured first. Otherwise this throws, with the readiness
        // message as its text and the original load exception, if any, as the inner exception.
        return _keys is null
            ? throw new InvalidOperationException(ReadinessMessage, _failure)
            : new FirmwarePackageValidator(new FirmwarePackageSignatureVerifier(_keys), FirmwareApplicationVersion.FromAssembly(typeof(FirmwareTrustProvider).Assembly));
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before loading, so a throwing load is recorded once in _failure and
        // never retried by later property reads.
        _loaded = true;
        try { _keys = ManufacturerKeyStore.Load(_keyStorePath); }
        catch (Exception exception) { _failure = exception; }
    }
}
/// <summary>Reads and writes Desktop settings under the user's application-data directory.</summary>
/// <param name="path">Explicit test location. Null selects <c>%LocalAppData%\QuavaNor\DraroDex\settings.json</c>.</param>
/// <param name="logger">Optional diagnostic sink. Null discards diagnostics.</param>
public sealed class JsonApplicationSettingsStore(string? path = null, ILogger<JsonApplicationSettingsStore>? logger = null) : IApplicationSettingsStore
{
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaNor", "DraroDex", "settings.json");
    private readonly ILogger<JsonApplicationSettingsStore> _logger = logger ?? NullLogger<JsonApplicationSettingsStore>.Instance;

    public async Task<ApplicationConnectionSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is the normal first-run case, so it returns defaults without logging a
        // warning.
        if (!File.Exists(_path)) return ApplicationConnectionSettings.Default;
        try
        {
            await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
            // A file containing the JSON literal null deserializes to null and also maps to the
            // defaults.
            return await JsonSerializer.DeserializeAsync<ApplicationConnectionSettings>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false) ?? ApplicationConnectionSettings.Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are downgraded to defaults. Cancellation and any
            // other exception still reach the caller.
            _logger.LogWarning(exception, "Application settings could not be loaded. Path={Path}", _path);
            return ApplicationConnectionSettings.Default;
        }
    }

    public async Task SaveAsync(ApplicationConnectionSettings settings, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Saving application settings. Path={Path}", _path);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The temporary file sits in the same directory as the target, so the later move stays on
        // one volume. The 32-hex-digit GUID makes the name unique, so concurrent saves never share
        // a file.
        var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file. WriteThrough asks the OS not to
            // hold the written bytes in its cache.
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // The target is replaced only after the temporary file is fully written, so readers
            // see either the old or the new settings. If serialization or the move throws, the
            // finally block deletes the leftover temporary file.
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Shared by all instances of this store, for both reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
}

/// <summary>Reads and writes export settings under the user's application-data directory.</summary>
/// <param name="defaults">Effective platform defaults used before an update has been saved.</param>
/// <param name="path">Explicit test location. Null selects <c>%LocalAppData%\QuavaNor\DraroDex\telemetry-export-settings.json</c>.</param>
/// <param name="logger">Optional diagnostic sink. Null discards diagnostics.</param>
public sealed class JsonOperationalTelemetryExportSettingsStore(
    OperationalTelemetryExportSettings defaults,
    string? path = null,
    ILogger<JsonOperationalTelemetryExportSettingsStore>? logger = null) : IOperationalTelemetryExportSettingsStore
{
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaNor", "DraroDex", "telemetry-export-settings.json");
    /// <summary>
    /// The defaults are mandatory, because they are what LoadAsync returns for a missing, null or
    /// unreadable file.
    /// </summary>
    private readonly OperationalTelemetryExportSettings _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
    private readonly ILogger<JsonOperationalTelemetryExportSettingsStore> _logger = logger ?? NullLogger<JsonOperationalTelemetryExportSettingsStore>.Instance;

    public async Task<OperationalTelemetryExportSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The same defaults instance passed to the constructor is returned, not a copy.
        if (!File.Exists(_path)) return _defaults;
        try
        {
            await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
            return await JsonSerializer.DeserializeAsync<OperationalTelemetryExportSettings>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false) ?? _defaults;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // As with the connection settings, only I/O, access and JSON failures fall back to
            // defaults. Other exceptions, including cancellation, propagate.
            _logger.LogWarning(exception, "Telemetry export settings could not be loaded. Path={Path}", _path);
            return _defaults;
        }
    }

    public async Task SaveAsync(OperationalTelemetryExportSettings settings, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Saving telemetry export settings. Path={Path}", _path);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) also asks the OS to flush its buffers to disk, so the data is
                // persisted before the move replaces the target.
                stream.Flush(true);
            }
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
}

/// <summary>
/// Opens a fixed log directory in the Windows shell. The path is required, and null throws at
/// construction.
/// </summary>
public sealed class WindowsLogFolderService(string path) : ILogFolderService
{
    public string Path { get; } = path ?? throw new ArgumentNullException(nameof(path));
    /// <summary>
    /// The directory is created first so the shell always has an existing folder to open.
    /// UseShellExecute makes Windows open the folder with its default handler instead of trying to
    /// run it as a program.
    /// </summary>
    public void Open() { Directory.CreateDirectory(Path); Process.Start(new ProcessStartInfo { FileName = Path, UseShellExecute = true }); }
}
