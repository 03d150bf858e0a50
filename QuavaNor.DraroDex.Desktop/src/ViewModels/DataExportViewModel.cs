/*
 * Binds the export settings form to the export controller, which holds the live settings and the
 * export state. The constructor and InitializeAsync both fill the editable fields from the
 * controller's snapshot. ApplyAsync parses the port, merges the fields into a copy of the current
 * settings and hands that copy to UpdateAsync, then reloads the fields from what the controller
 * kept. Every status property is computed from the snapshot each time it is read, so RaiseStatus
 * only announces their names; it runs on the captured UI context whenever the controller reports a
 * change. Browsing, copying the URL and opening the CSV folder go through the platform service.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>
/// The data export section of the Configuration page: the loopback HTTP API and the JSON, CSV and
/// Boltwood files, edited here and applied as one settings object through the export controller.
/// It is what starts the controller (InitializeAsync, from ConfigViewModel).
/// </summary>
public sealed class DataExportViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// This class never changes the controller's state directly: it reads Snapshot and calls only
    /// InitializeAsync and UpdateAsync.
    /// </summary>
    private readonly OperationalTelemetryExportController _controller;
    private readonly IDataExportPlatformService _platform;
    private readonly ILogger<DataExportViewModel> _logger;
    /// <summary>
    /// The controller raises Changed from export threads; with a captured context the status is
    /// refreshed there, without one inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// These fields are editable copies of the settings and affect only the form until ApplyAsync
    /// sends them; LoadSettings overwrites them with what the controller holds. The port is kept as
    /// text so that any input can be typed and then rejected on apply.
    /// </summary>
    private bool _apiEnabled;
    private string _apiPort = string.Empty;
    private bool _jsonFileEnabled;
    private string _jsonFilePath = string.Empty;
    private bool _csvFileEnabled;
    private string _csvDirectoryPath = string.Empty;
    private bool _boltwoodFileEnabled;
    private string _boltwoodFilePath = string.Empty;
    /// <summary>
    /// Holds the result of the last apply and stays empty until the first apply.
    /// </summary>
    private string _applyStatus = string.Empty;

    public DataExportViewModel(
        OperationalTelemetryExportController controller,
        IDataExportPlatformService platform,
        ILogger<DataExportViewModel> logger)
    {
        _controller = controller;
        _platform = platform;
        _logger = logger;
        ApplyCommand = new AsyncCommand(ApplyAsync);
        CopyApiUrlCommand = new AsyncCommand(CopyApiUrlAsync);
        // Each browse command passes the field's current value as the starting point, plus a
        // setter that writes the selection back into the form field only.
        BrowseJsonFileCommand = new AsyncCommand(() => Browse(file: true, JsonFilePath, ".json", "JSON files (*.json)|*.json", "Telemetry JSON file", path => JsonFilePath = path));
        BrowseCsvDirectoryCommand = new AsyncCommand(() => Browse(file: false, CsvDirectoryPath, string.Empty, string.Empty, "Weather CSV folder", path => CsvDirectoryPath = path));
        BrowseBoltwoodFileCommand = new AsyncCommand(() => Browse(file: true, BoltwoodFilePath, ".txt", "Boltwood files (*.txt)|*.txt", "Boltwood weather file", path => BoltwoodFilePath = path));
        OpenCsvDirectoryCommand = new AsyncCommand(OpenCsvDirectoryAsync);
        _controller.Changed += OnControllerChanged;
        // Filling the form from the current snapshot here means the fields show the controller's
        // present settings until InitializeAsync reloads them after reading the store.
        LoadSettings(_controller.Snapshot.Settings);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncCommand ApplyCommand { get; }
    public AsyncCommand CopyApiUrlCommand { get; }
    public AsyncCommand BrowseJsonFileCommand { get; }
    public AsyncCommand BrowseCsvDirectoryCommand { get; }
    public AsyncCommand BrowseBoltwoodFileCommand { get; }
    public AsyncCommand OpenCsvDirectoryCommand { get; }

    public bool ApiEnabled { get => _apiEnabled; set => Set(ref _apiEnabled, value); }
    public string ApiPort { get => _apiPort; set => Set(ref _apiPort, value); }
    public bool JsonFileEnabled { get => _jsonFileEnabled; set => Set(ref _jsonFileEnabled, value); }
    public string JsonFilePath { get => _jsonFilePath; set => Set(ref _jsonFilePath, value); }
    public bool CsvFileEnabled { get => _csvFileEnabled; set => Set(ref _csvFileEnabled, value); }
    public string CsvDirectoryPath { get => _csvDirectoryPath; set => Set(ref _csvDirectoryPath, value); }
    public bool BoltwoodFileEnabled { get => _boltwoodFileEnabled; set => Set(ref _boltwoodFileEnabled, value); }
    public string BoltwoodFilePath { get => _boltwoodFilePath; set => Set(ref _boltwoodFilePath, value); }

    public string ApplyStatus { get => _applyStatus; private set => Set(ref _applyStatus, value); }

    /// <summary>
    /// Has no backing field because it is read from the snapshot on every get; RaiseStatus
    /// announces its changes.
    /// </summary>
    public string ApiUrl => _controller.Snapshot.ApiUrl;

    public string ApiStatus
    {
        get
        {
            var snapshot = _controller.Snapshot;
            // Checks run in order: listening wins over an error, and an error wins over the
            // enabled flag. So "Starting…" means enabled, with neither a listener nor an error
            // reported yet.
            return snapshot.ApiListening ? "Listening on " + snapshot.ApiUrl
                : snapshot.ApiError is { } error ? "Not started: " + error
                : snapshot.Settings.ApiEnabled ? "Starting…" : "Off";
        }
    }

    /// <summary>
    /// Each file status is recomputed from the snapshot on every read, following the precedence in
    /// FileStatus.
    /// </summary>
    public string JsonFileStatus => FileStatus(_controller.Snapshot.JsonFile);
    public string CsvFileStatus => FileStatus(_controller.Snapshot.CsvFile);
    public string BoltwoodFileStatus => FileStatus(_controller.Snapshot.BoltwoodFile);

    /// <summary>
    /// Loads the stored settings and starts the enabled outputs. A store that cannot be read leaves
    /// the defaults active (the controller logs it).
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) resumes on the caller's context, so LoadSettings sets the bound
        // properties there.
        await _controller.InitializeAsync(cancellationToken).ConfigureAwait(true);
        // Reloads the form because the stored settings read during initialization can differ from
        // those loaded in the constructor.
        LoadSettings(_controller.Snapshot.Settings);
        RaiseStatus();
    }

    private async Task ApplyAsync()
    {
        // NumberStyles.None accepts digits only, so "+80", " 80" and "8,080" fail, as does a value
        // too large for an int. "0" and "70000" do parse; this line does not check the 1–65535
        // range and leaves it to UpdateAsync.
        if (!int.TryParse(ApiPort, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
        {
            ApplyStatus = "The API port must be a number between 1 and 65535.";
            return;
        }

        // The with expression copies the current settings, so any member not edited on this form
        // keeps the controller's value.
        var settings = _controller.Snapshot.Settings with
        {
            ApiEnabled = ApiEnabled,
            ApiPort = port,
            JsonFileEnabled = JsonFileEnabled,
            JsonFilePath = JsonFilePath,
            CsvFileEnabled = CsvFileEnabled,
            CsvDirectoryPath = CsvDirectoryPath,
            BoltwoodFileEnabled = BoltwoodFileEnabled,
            BoltwoodFilePath = BoltwoodFilePath
        };
        try
        {
            await _controller.UpdateAsync(settings).ConfigureAwait(true);
            // After a successful update the form shows the settings the controller now holds, not
            // the typed values.
            LoadSettings(_controller.Snapshot.Settings);
            ApplyStatus = "Export settings applied.";
        }
        catch (ArgumentException exception)
        {
            // Invalid settings are refused before anything is saved or restarted.
            ApplyStatus = exception.Message;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are handled here; any other exception leaves ApplyAsync
            // unhandled and skips the RaiseStatus below.
            ApplyStatus = "Export settings could not be saved.";
            _logger.LogError(exception, "Telemetry export settings could not be saved");
            _platform.ShowError("Export settings could not be saved.", exception);
        }

        // Runs after a success and after a handled failure. It does not run when the port fails to
        // parse, because the method returns before this point.
        RaiseStatus();
    }

    private Task CopyApiUrlAsync()
    {
        // Copies the snapshot URL whether or not the API is listening.
        try { _platform.CopyText(ApiUrl); }
        catch (Exception exception) { _platform.ShowError("The API address could not be copied.", exception); }
        return Task.CompletedTask;
    }

    private Task OpenCsvDirectoryAsync()
    {
        // Opens the applied folder from the snapshot, not the unapplied path typed into the form.
        try { _platform.OpenDirectory(_controller.Snapshot.Settings.CsvDirectoryPath); }
        catch (Exception exception) { _platform.ShowError("The CSV folder could not be opened.", exception); }
        return Task.CompletedTask;
    }

    private Task Browse(bool file, string current, string extension, string filter, string title, Action<string> apply)
    {
        // A folder choice ignores the extension and filter. A null selection means the dialog was
        // cancelled and leaves the field unchanged.
        var selected = file
            ? _platform.SelectOutputFile(current, extension, filter, title)
            : _platform.SelectOutputDirectory(current, title);
        if (selected is not null) apply(selected);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Goes through the property setters, so only values that actually differ raise
    /// PropertyChanged.
    /// </summary>
    private void LoadSettings(OperationalTelemetryExportSettings settings)
    {
        ApiEnabled = settings.ApiEnabled;
        ApiPort = settings.ApiPort.ToString(CultureInfo.InvariantCulture);
        JsonFileEnabled = settings.JsonFileEnabled;
        JsonFilePath = settings.JsonFilePath;
        CsvFileEnabled = settings.CsvFileEnabled;
        CsvDirectoryPath = settings.CsvDirectoryPath;
        BoltwoodFileEnabled = settings.BoltwoodFileEnabled;
        BoltwoodFilePath = settings.BoltwoodFilePath;
    }

    private void OnControllerChanged(object? sender, EventArgs args)
    {
        // Post queues the refresh on the UI context instead of running it on the export thread
        // that raised Changed.
        if (_uiContext is null) RaiseStatus();
        else _uiContext.Post(_ => RaiseStatus(), null);
    }

    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(ApiUrl));
        OnPropertyChanged(nameof(ApiStatus));
        OnPropertyChanged(nameof(JsonFileStatus));
        OnPropertyChanged(nameof(CsvFileStatus));
        OnPropertyChanged(nameof(BoltwoodFileStatus));
    }

    /// <summary>
    /// Precedence: an error shows even when the output is disabled, then "Off", then the last write
    /// in local time (for example "Written 14:05:09"). An output that is enabled but has never
    /// written shows "Waiting for telemetry".
    /// </summary>
    private static string FileStatus(OperationalTelemetryFileExportStatus status) =>
        status.Error is { } error ? "Error: " + error
        : !status.Enabled ? "Off"
        : status.LastSuccessfulWriteAtUtc is { } written ? $"Written {written.ToLocalTime():HH:mm:ss}"
        : "Waiting for telemetry";

    /// <summary>
    /// Returns whether the value changed. An equal value raises no event, which lets callers skip
    /// follow-up work.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
