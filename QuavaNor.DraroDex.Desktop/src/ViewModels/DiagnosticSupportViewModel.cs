/*
 * Backs the diagnostics tools. The log folder and clipboard commands act at once and report in
 * ToolsStatus. The package preview and the package save both build a DiagnosticPackagePreview
 * through PreviewAsync for the selected period. One busy flag, changed only by SetBusy, disables
 * refresh, save and the period choice while either operation runs. Package details are built
 * lazily: _detailsCurrent records whether the preview text still matches, InvalidateDetails clears
 * it, and expanding the details or invalidating them while they are open rebuilds them. The path
 * of the last saved package enables showing that package in its folder.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Diagnostics;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>
/// The diagnostics section of the About and Configuration pages: the log folder, a copy of the
/// system information and a redacted support package of the logs of a chosen period.
/// </summary>
public sealed class DiagnosticSupportViewModel : INotifyPropertyChanged
{
    private readonly ILogFolderService _logFolder;
    private readonly IClipboardService _clipboard;
    private readonly IDiagnosticPackageDestinationService _packageDestination;
    private readonly IDiagnosticSupportService _diagnosticSupport;
    /// <summary>
    /// The first delegate's text is copied to the clipboard as is; the second delegate's text goes
    /// into the package.
    /// </summary>
    private readonly Func<string> _systemInformation;
    private readonly Func<string> _supportSystemInformation;
    private readonly ILogger _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Index into DiagnosticPeriods. PreviewAsync treats 1 as seven days and any other value as two
    /// days.
    /// </summary>
    private int _diagnosticPeriodIndex;
    private string _toolsStatus = string.Empty;
    /// <summary>
    /// Shown until the details are built for the first time.
    /// </summary>
    private string _diagnosticPackagePreview = "Show the details to see what the package will contain.";
    private string _diagnosticPackageStatus = string.Empty;
    /// <summary>
    /// Stays null until a save succeeds. After that it holds the last successful path, which a
    /// later failed save does not clear.
    /// </summary>
    private string? _savedPackagePath;
    private bool _isPackageDetailsExpanded;
    /// <summary>
    /// Starts false, so the first expansion builds the preview.
    /// </summary>
    private bool _detailsCurrent;
    private bool _isBusy;

    public DiagnosticSupportViewModel(
        ILogFolderService logFolder,
        IClipboardService clipboard,
        IDiagnosticPackageDestinationService packageDestination,
        IDiagnosticSupportService diagnosticSupport,
        Func<string> systemInformation,
        Func<string> supportSystemInformation,
        ILogger logger,
        TimeProvider timeProvider)
    {
        _logFolder = logFolder;
        _clipboard = clipboard;
        _packageDestination = packageDestination;
        _diagnosticSupport = diagnosticSupport;
        _systemInformation = systemInformation;
        _supportSystemInformation = supportSystemInformation;
        _logger = logger;
        _timeProvider = timeProvider;
        OpenLogFolderCommand = new AsyncCommand(OpenLogFolderAsync);
        CopySystemInformationCommand = new AsyncCommand(CopySystemInformationAsync);
        // These predicates are re-evaluated only when SetBusy or the save's finally block raises
        // CanExecuteChanged.
        ShowPackageInFolderCommand = new AsyncCommand(ShowPackageInFolderAsync, () => HasSavedPackage);
        RefreshPackageDetailsCommand = new AsyncCommand(RefreshPackageDetailsAsync, () => !_isBusy);
        SaveDiagnosticPackageCommand = new AsyncCommand(SaveDiagnosticPackageAsync, () => !_isBusy);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string LogDirectory => _logFolder.Path;

    /// <summary>Index 0 takes today's and yesterday's logs, index 1 the last seven days'.</summary>
    public string[] DiagnosticPeriods { get; } = ["Today and yesterday", "Last 7 days"];

    public int DiagnosticPeriodIndex
    {
        get => _diagnosticPeriodIndex;
        set
        {
            // Invalidates only on a real change, so setting the same index again does nothing.
            if (Set(ref _diagnosticPeriodIndex, value)) InvalidateDetails();
        }
    }

    public bool CanSelectPeriod => !_isBusy;

    public string ToolsStatus
    {
        get => _toolsStatus;
        private set => Set(ref _toolsStatus, value);
    }

    public string DiagnosticPackagePreview
    {
        get => _diagnosticPackagePreview;
        private set => Set(ref _diagnosticPackagePreview, value);
    }

    public string DiagnosticPackageStatus
    {
        get => _diagnosticPackageStatus;
        private set => Set(ref _diagnosticPackageStatus, value);
    }

    public bool HasSavedPackage => _savedPackagePath is not null;

    /// <summary>Expanding the details builds them when they are not current.</summary>
    public bool IsPackageDetailsExpanded
    {
        get => _isPackageDetailsExpanded;
        set
        {
            // Refreshes only on a change to expanded while the details are stale. Collapsing, or
            // expanding with current details, does nothing.
            if (Set(ref _isPackageDetailsExpanded, value) && value && !_detailsCurrent)
                RefreshPackageDetailsCommand.Execute(null);
        }
    }

    public AsyncCommand OpenLogFolderCommand { get; }

    public AsyncCommand CopySystemInformationCommand { get; }

    public AsyncCommand ShowPackageInFolderCommand { get; }

    public AsyncCommand RefreshPackageDetailsCommand { get; }

    public AsyncCommand SaveDiagnosticPackageCommand { get; }

    /// <summary>
    /// Marks the package details as out of date (the device identity or the period changed); open
    /// details are rebuilt at once.
    /// </summary>
    public void InvalidateDetails()
    {
        _detailsCurrent = false;
        // Collapsed details are only marked stale; the IsPackageDetailsExpanded setter rebuilds
        // them when they are next expanded.
        if (IsPackageDetailsExpanded) RefreshPackageDetailsCommand.Execute(null);
    }

    private Task OpenLogFolderAsync()
    {
        try
        {
            _logFolder.Open();
            // Clears an earlier failure message after a success.
            ToolsStatus = string.Empty;
        }
        catch (Exception exception)
        {
            ToolsStatus = "Could not open the log folder. Copy the path above instead.";
            // The path is logged so the folder can still be found from the log.
            _logger.LogError(exception, "Could not open log folder. Path={Path}", _logFolder.Path);
        }

        return Task.CompletedTask;
    }

    private Task CopySystemInformationAsync()
    {
        try
        {
            _clipboard.SetText(_systemInformation());
            ToolsStatus = "System information copied.";
        }
        catch (Exception exception)
        {
            ToolsStatus = "Could not copy the system information.";
            _logger.LogError(exception, "Could not copy system information");
        }

        return Task.CompletedTask;
    }

    private Task ShowPackageInFolderAsync()
    {
        try
        {
            // Does nothing when no package has been saved; the command's CanExecute already
            // requires a saved path.
            if (_savedPackagePath is { } path) _packageDestination.ShowInFolder(path);
        }
        catch (Exception exception)
        {
            DiagnosticPackageStatus = "Could not show the package: " + exception.Message;
            _logger.LogWarning(exception, "Could not show diagnostic package");
        }

        return Task.CompletedTask;
    }

    private async Task RefreshPackageDetailsAsync()
    {
        SetBusy(true);
        try
        {
            // Both awaits resume on the caller's context, so the preview property is set there.
            var preview = await PreviewAsync().ConfigureAwait(true);
            var lastError = await _diagnosticSupport.ReadLastSignificantErrorAsync().ConfigureAwait(true);
            // The text has a summary line, one bullet per log file, a bullet for
            // system-information.txt and the last problem, for example "120 entries · about 1.5 KB
            // before compression".
            var text = new StringBuilder()
                .Append(CultureInfo.InvariantCulture, $"{preview.EntryCount} entries · about {FormatSize(preview.TotalBytes)} before compression");
            foreach (var file in preview.LogFiles) text.AppendLine().Append("· ").Append(file.Name);
            text.AppendLine().Append("· system-information.txt");
            text.AppendLine().Append("Last logged problem: ").Append(lastError ?? "none");
            DiagnosticPackagePreview = text.ToString();
            // Set only on success, so after a failure the next expansion tries again.
            _detailsCurrent = true;
        }
        catch (Exception exception)
        {
            DiagnosticPackagePreview = "Package details unavailable: " + exception.Message;
            _logger.LogWarning(exception, "Diagnostic package preview failed");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task SaveDiagnosticPackageAsync()
    {
        // The destination is chosen before going busy. The suggested name carries the local time
        // to the second.
        var destination = _packageDestination.SelectDestination(
            $"QuavaNor-DraroDex-diagnostics-{_timeProvider.GetLocalNow():yyyyMMdd-HHmmss}.zip");
        // A null destination means the dialog was cancelled; nothing is saved and the busy state
        // is not touched.
        if (destination is null)
        {
            DiagnosticPackageStatus = "Package was not saved.";
            return;
        }

        SetBusy(true);
        try
        {
            DiagnosticPackageStatus = "Saving diagnostic package…";
            // The preview is built afresh at save time instead of reusing the displayed details,
            // so the package follows the current period and log files even when the details are
            // stale.
            var preview = await PreviewAsync().ConfigureAwait(true);
            await _diagnosticSupport.CreatePackageAsync(preview, destination).ConfigureAwait(true);
            // Recorded only after CreatePackageAsync completes.
            _savedPackagePath = destination;
            DiagnosticPackageStatus = $"Saved {preview.EntryCount} entries to {destination}.";
            _logger.LogInformation("Diagnostic package saved. Path={Path} Entries={Entries}", destination, preview.EntryCount);
        }
        catch (Exception exception)
        {
            DiagnosticPackageStatus = "Could not save the package: " + exception.Message;
            _logger.LogError(exception, "Diagnostic package could not be saved");
        }
        finally
        {
            // Raised on both outcomes; after a failure an earlier saved path stays usable.
            OnPropertyChanged(nameof(HasSavedPackage));
            ShowPackageInFolderCommand.RaiseCanExecuteChanged();
            SetBusy(false);
        }
    }

    /// <summary>
    /// The package carries the support copy of the system information; the service redacts it.
    /// </summary>
    private Task<DiagnosticPackagePreview> PreviewAsync()
    {
        // Both bounds are local calendar days. For index 1, day D gives D−6 through D, seven days.
        // For any other index it gives D−1 through D.
        var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        var period = new DiagnosticLogPeriod(today.AddDays(DiagnosticPeriodIndex == 1 ? -6 : -1), today);
        return _diagnosticSupport.PreviewPackageAsync(_supportSystemInformation(), default, period);
    }

    private void SetBusy(bool busy)
    {
        // The flag is a plain bool, not a count. Each operation sets it at its start and clears it
        // in its finally block.
        _isBusy = busy;
        OnPropertyChanged(nameof(CanSelectPeriod));
        RefreshPackageDetailsCommand.RaiseCanExecuteChanged();
        SaveDiagnosticPackageCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Example: 1,536 bytes shows "1.5 KB".</summary>
    private static string FormatSize(long bytes) => bytes < 1024
        ? $"{bytes} B"
        : bytes < 1024 * 1024
            ? (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
            : (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Returns whether the value changed; DiagnosticPeriodIndex and IsPackageDetailsExpanded act
    /// only on a real change.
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
