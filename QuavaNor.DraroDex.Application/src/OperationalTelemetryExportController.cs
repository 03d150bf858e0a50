/*
 * Runs the telemetry outputs that read from one shared feed: a loopback HTTP API and up to three
 * file exports (a JSON file, a CSV directory and a Boltwood text file). InitializeAsync loads the
 * stored settings once and falls back to the defaults if loading fails, while UpdateAsync saves
 * new settings. Both normalize the settings, record them, then stop every running output and start
 * a new one for each enabled setting. A semaphore makes initialize, update and dispose run one at
 * a time, while a separate lock guards the fields that Snapshot copies, so readers never wait for
 * an output to start. If one output fails to start, the failure is logged and kept as that
 * output's error, and the other outputs still start.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// The trailing outputs default to off with empty paths, and Normalize fills any blank path from
/// the defaults or from the JSON file's folder.
/// </summary>
public sealed record OperationalTelemetryExportSettings(
    bool ApiEnabled,
    int ApiPort,
    bool JsonFileEnabled,
    string JsonFilePath,
    bool CsvFileEnabled = false,
    string CsvDirectoryPath = "",
    bool BoltwoodFileEnabled = false,
    string BoltwoodFilePath = "")
{
    /// <summary>
    /// Every output starts disabled on port 5491, with paths under the full form of baseDirectory,
    /// so a relative "data" resolves against the current directory.
    /// </summary>
    public static OperationalTelemetryExportSettings CreateDefault(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory)) throw new ArgumentException("A base directory is required.", nameof(baseDirectory));
        return new(
            false,
            5491,
            false,
            Path.Combine(Path.GetFullPath(baseDirectory), "quavanor_telemetry.json"),
            false,
            Path.Combine(Path.GetFullPath(baseDirectory), "Weather CSV"),
            false,
            Path.Combine(Path.GetFullPath(baseDirectory), "quavanor_boltwood.txt"));
    }
}

/// <summary>
/// Copied under the state lock, so all fields describe the same moment.
/// </summary>
public sealed record OperationalTelemetryExportSnapshot(
    OperationalTelemetryExportSettings Settings,
    bool Initialized,
    string ApiUrl,
    bool ApiListening,
    string? ApiError,
    OperationalTelemetryFileExportStatus JsonFile,
    OperationalTelemetryFileExportStatus CsvFile,
    OperationalTelemetryFileExportStatus BoltwoodFile);

public sealed class OperationalTelemetryExportController : IAsyncDisposable
{
    private readonly IOperationalTelemetryFeed _feed;
    private readonly IOperationalTelemetryExportSettingsStore _settingsStore;
    private readonly OperationalTelemetryExportSettings _defaults;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<OperationalTelemetryExportController> _logger;
    /// <summary>
    /// Only one initialize, update or dispose may run at a time; DisposeAsync disposes this
    /// semaphore after its final release.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Held only for short field copies and never across an await, so Snapshot stays cheap to read
    /// while outputs start or stop.
    /// </summary>
    private readonly object _stateGate = new();
    private OperationalTelemetryExportSettings _settings;
    private OperationalTelemetryHttpServer? _httpServer;
    private OperationalTelemetryFileExport? _jsonFileExport;
    private OperationalTelemetryCsvExport? _csvFileExport;
    private OperationalTelemetryFileExport? _boltwoodFileExport;
    private bool _initialized;
    /// <summary>
    /// Each error holds the start failure message of an output whose export is null, and
    /// StopOutputsAsync clears it before every restart.
    /// </summary>
    private string? _apiError;
    private string? _jsonFileError;
    private string? _csvFileError;
    private string? _boltwoodFileError;
    private bool _disposed;

    public OperationalTelemetryExportController(
        IOperationalTelemetryFeed feed,
        IOperationalTelemetryExportSettingsStore settingsStore,
        OperationalTelemetryExportSettings defaults,
        TimeProvider? timeProvider = null,
        ILogger<OperationalTelemetryExportController>? logger = null)
    {
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        // The defaults are checked against themselves, so null defaults, a port outside 1–65535 or
        // a shared file path fails here in the constructor.
        _defaults = Normalize(defaults, defaults);
        _settings = _defaults;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<OperationalTelemetryExportController>.Instance;
    }

    public OperationalTelemetryExportSnapshot Snapshot
    {
        get
        {
            lock (_stateGate)
            {
                // A running export reports its own status, and an absent one gets a placeholder.
                // For example, an enabled JSON file that failed to start shows enabled with its
                // error message.
                return new OperationalTelemetryExportSnapshot(
                    _settings,
                    _initialized,
                    ApiUrl(_settings.ApiPort),
                    _httpServer is not null,
                    _apiError,
                    _jsonFileExport?.Status ?? DisabledStatus(_settings.JsonFileEnabled, _jsonFileError),
                    _csvFileExport?.Status ?? DisabledStatus(_settings.CsvFileEnabled, _csvFileError),
                    _boltwoodFileExport?.Status ?? DisabledStatus(_settings.BoltwoodFileEnabled, _boltwoodFileError));
            }
        }
    }

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // If the wait is cancelled the exception is thrown before the try, so the semaphore is not
        // released for a slot it never took.
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // A repeat call returns without reloading, and since it leaves through the finally
            // block it does not raise Changed.
            if (_initialized) return;
            OperationalTelemetryExportSettings effective;
            try
            {
                // Stored settings that fail Normalize, such as port 0 or two enabled outputs on
                // one file, throw an ArgumentException, which is caught below.
                effective = Normalize(await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false), _defaults);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Only these three exception types fall back to the defaults; cancellation and any
                // other failure propagate to the caller.
                _logger.LogWarning(exception, "Telemetry export settings could not be loaded; defaults are active");
                effective = _defaults;
            }
            lock (_stateGate)
            {
                _settings = effective;
                _initialized = true;
            }
            await ApplyAsync(effective).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
        // Raised after the semaphore is released, so a handler that calls UpdateAsync does not
        // wait on this call's slot.
        RaiseChanged();
    }

    public async Task UpdateAsync(
        OperationalTelemetryExportSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Normalized before waiting, so invalid settings throw without touching the store or the
        // running outputs.
        settings = Normalize(settings, _defaults);
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // Saving comes first: if it throws, the previous settings and outputs stay as they
            // were.
            await _settingsStore.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
            lock (_stateGate)
            {
                _settings = settings;
                // An update also counts as initialization, so a later InitializeAsync does not
                // load over these settings.
                _initialized = true;
            }
            await ApplyAsync(settings).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
        RaiseChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // The first check skips the wait when already disposed, and the check under the semaphore
        // stops a second caller from stopping outputs again.
        if (_disposed) return;
        await _operations.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            await StopOutputsAsync().ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
            _operations.Dispose();
        }
    }

    /// <summary>
    /// Results are gathered in locals and published in one locked block, so Snapshot never shows a
    /// mix of old and new outputs. Between the stop and that publish, Snapshot shows no outputs
    /// running.
    /// </summary>
    private async Task ApplyAsync(OperationalTelemetryExportSettings settings)
    {
        await StopOutputsAsync().ConfigureAwait(false);
        string? apiError = null;
        string? jsonError = null;
        string? csvError = null;
        string? boltwoodError = null;
        OperationalTelemetryHttpServer? server = null;
        OperationalTelemetryFileExport? jsonFileExport = null;
        OperationalTelemetryCsvExport? csvFileExport = null;
        OperationalTelemetryFileExport? boltwoodFileExport = null;

        if (settings.ApiEnabled)
        {
            try
            {
                // The server binds only to the loopback address, and client handler failures are
                // logged instead of being thrown out of the handler.
                server = new OperationalTelemetryHttpServer(
                    _feed,
                    System.Net.IPAddress.Loopback,
                    settings.ApiPort,
                    _timeProvider,
                    null,
                    OperationalTelemetryHttpServer.DefaultMaximumConcurrentClients,
                    (Exception exception) => _logger.LogError(exception, "Telemetry HTTP client handler failed"));
            }
            catch (Exception exception) when (exception is System.Net.Sockets.SocketException or
                IOException or UnauthorizedAccessException)
            {
                _logger.LogError(exception, "Telemetry HTTP API failed to start. Port={Port}", settings.ApiPort);
                apiError = exception.Message;
            }
        }

        if (settings.JsonFileEnabled)
        {
            try
            {
                jsonFileExport = new OperationalTelemetryFileExport(
                    _feed,
                    new AtomicTelemetryFileWriter(settings.JsonFilePath),
                    _timeProvider);
                // Each file export's status changes feed the controller's Changed event until
                // StopOutputsAsync unhooks them.
                jsonFileExport.StatusChanged += OnFileStatusChanged;
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or
                UnauthorizedAccessException or NotSupportedException)
            {
                _logger.LogError(exception, "JSON telemetry export failed to start. Path={Path}", settings.JsonFilePath);
                jsonError = exception.Message;
            }
        }

        if (settings.CsvFileEnabled)
        {
            try
            {
                csvFileExport = new OperationalTelemetryCsvExport(
                    _feed,
                    new RotatingWeatherCsvWriter(settings.CsvDirectoryPath),
                    _timeProvider);
                csvFileExport.StatusChanged += OnFileStatusChanged;
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or
                UnauthorizedAccessException or NotSupportedException)
            {
                _logger.LogError(exception, "CSV telemetry export failed to start. Path={Path}", settings.CsvDirectoryPath);
                csvError = exception.Message;
            }
        }

        if (settings.BoltwoodFileEnabled)
        {
            try
            {
                // Unlike the JSON export, this one formats the snapshot's document as Boltwood
                // text and passes an explicit five-second TimeSpan.
                boltwoodFileExport = new OperationalTelemetryFileExport(
                    _feed,
                    new AtomicTelemetryFileWriter(settings.BoltwoodFilePath),
                    _timeProvider,
                    snapshot => BoltwoodWeather.Serialize(snapshot.Document),
                    TimeSpan.FromSeconds(5));
                boltwoodFileExport.StatusChanged += OnFileStatusChanged;
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or
                UnauthorizedAccessException or NotSupportedException)
            {
                _logger.LogError(exception, "Boltwood telemetry export failed to start. Path={Path}", settings.BoltwoodFilePath);
                boltwoodError = exception.Message;
            }
        }

        lock (_stateGate)
        {
            _apiError = apiError;
            _jsonFileError = jsonError;
            _csvFileError = csvError;
            _boltwoodFileError = boltwoodError;
            _httpServer = server;
            _jsonFileExport = jsonFileExport;
            _csvFileExport = csvFileExport;
            _boltwoodFileExport = boltwoodFileExport;
        }
    }

    /// <summary>
    /// The fields are detached and errors cleared under the lock, but disposal is awaited outside
    /// it because a lock cannot span an await.
    /// </summary>
    private async Task StopOutputsAsync()
    {
        OperationalTelemetryHttpServer? server;
        OperationalTelemetryFileExport? jsonFileExport;
        OperationalTelemetryCsvExport? csvFileExport;
        OperationalTelemetryFileExport? boltwoodFileExport;
        lock (_stateGate)
        {
            server = _httpServer;
            jsonFileExport = _jsonFileExport;
            csvFileExport = _csvFileExport;
            boltwoodFileExport = _boltwoodFileExport;
            _httpServer = null;
            _jsonFileExport = null;
            _csvFileExport = null;
            _boltwoodFileExport = null;
            _apiError = null;
            _jsonFileError = null;
            _csvFileError = null;
            _boltwoodFileError = null;
        }
        if (jsonFileExport is not null)
        {
            // Unhooked before disposal, so any status change raised while the export shuts down
            // does not reach Changed.
            jsonFileExport.StatusChanged -= OnFileStatusChanged;
            await jsonFileExport.DisposeAsync().ConfigureAwait(false);
        }
        if (csvFileExport is not null)
        {
            csvFileExport.StatusChanged -= OnFileStatusChanged;
            await csvFileExport.DisposeAsync().ConfigureAwait(false);
        }
        if (boltwoodFileExport is not null)
        {
            boltwoodFileExport.StatusChanged -= OnFileStatusChanged;
            await boltwoodFileExport.DisposeAsync().ConfigureAwait(false);
        }
        if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
    }

    private void OnFileStatusChanged(object? sender, EventArgs args) => RaiseChanged();

    /// <summary>
    /// Each subscriber is called on its own, so one that throws is logged as a warning and the
    /// remaining subscribers still run.
    /// </summary>
    private void RaiseChanged()
    {
        EventHandler? handler = Changed;
        if (handler is null) return;
        foreach (EventHandler subscriber in handler.GetInvocationList().Cast<EventHandler>())
        {
            try { subscriber(this, EventArgs.Empty); }
            catch (Exception exception) { _logger.LogWarning(exception, "Telemetry export status consumer failed"); }
        }
    }

    /// <summary>
    /// Rejects a port outside 1–65535, replaces blank paths with fallbacks, turns every path into a
    /// full path, and refuses enabled files that share a path. Enable flags and the port pass
    /// through unchanged.
    /// </summary>
    private static OperationalTelemetryExportSettings Normalize(
        OperationalTelemetryExportSettings settings,
        OperationalTelemetryExportSettings defaults)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.ApiPort is < 1 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(settings), "The telemetry API port must be between 1 and 65535.");
        string jsonPath = RequiredPath(settings.JsonFilePath, defaults.JsonFilePath, "JSON");
        // The CSV and Boltwood fallbacks come from the JSON file's folder when the defaults lack
        // them. For example, /data/quavanor_telemetry.json gives /data/Weather CSV and
        // /data/quavanor_boltwood.txt.
        string defaultDirectory = Path.GetDirectoryName(jsonPath) ?? Environment.CurrentDirectory;
        string defaultCsvDirectory = string.IsNullOrWhiteSpace(defaults.CsvDirectoryPath)
            ? Path.Combine(defaultDirectory, "Weather CSV")
            : defaults.CsvDirectoryPath;
        string defaultBoltwoodPath = string.IsNullOrWhiteSpace(defaults.BoltwoodFilePath)
            ? Path.Combine(defaultDirectory, "quavanor_boltwood.txt")
            : defaults.BoltwoodFilePath;
        var effective = settings with
        {
            JsonFilePath = jsonPath,
            CsvDirectoryPath = RequiredPath(settings.CsvDirectoryPath, defaultCsvDirectory, "CSV directory"),
            BoltwoodFilePath = RequiredPath(settings.BoltwoodFilePath, defaultBoltwoodPath, "Boltwood"),
        };
        EnsureDistinctEnabledPaths(effective);
        return effective;
    }

    /// <summary>
    /// A blank value uses the fallback, and if both are blank it throws. For example, "  " with
    /// fallback "/data/x.json" gives "/data/x.json".
    /// </summary>
    private static string RequiredPath(string value, string fallback, string format)
    {
        string effective = string.IsNullOrWhiteSpace(value) ? fallback : value;
        if (string.IsNullOrWhiteSpace(effective)) throw new ArgumentException($"A {format} output path is required.");
        return Path.GetFullPath(effective);
    }

    /// <summary>
    /// The status keeps only the enabled flag and the error, with null and zero in the other
    /// fields.
    /// </summary>
    private static OperationalTelemetryFileExportStatus DisabledStatus(bool enabled, string? error) =>
        new(enabled, null, null, error, 0);

    /// <summary>
    /// Only the JSON and Boltwood files are compared, because the CSV setting is a directory. Case
    /// is ignored, so "/data/A.txt" and "/data/a.txt" count as the same file.
    /// </summary>
    private static void EnsureDistinctEnabledPaths(OperationalTelemetryExportSettings settings)
    {
        StringComparer comparer = StringComparer.OrdinalIgnoreCase;
        List<string> enabledFiles = [];
        if (settings.JsonFileEnabled) enabledFiles.Add(settings.JsonFilePath);
        if (settings.BoltwoodFileEnabled) enabledFiles.Add(settings.BoltwoodFilePath);
        if (enabledFiles.Distinct(comparer).Count() != enabledFiles.Count)
            throw new ArgumentException("Enabled telemetry outputs must use different files.");
    }

    private static string ApiUrl(int port) => $"http://127.0.0.1:{port}{OperationalTelemetryHttpServer.Path}";

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
