/*
 * Builds an offline preview of the main window. Mount diagnostics run against the shared fixture
 * gateway with a tenfold faster clock, while the status, diagnostics-package and weather
 * configuration parts get fixed synthetic objects. The mini dashboard store is attached only when
 * requested with a settings path. MountReportSaveService is the real export path: it asks for a
 * file through a save dialog and writes text or JSON.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.ViewModels;
using System.Text;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal static class MountReportPreview
{
    public static MainWindow Create(bool enableMini = false, string? miniSettingsPath = null)
    {
        var vm = new MountDiagnosticsViewModel(
            new MountDiagnosticSession(new MountReportGuiSmoke.FixtureGateway(), new PreviewClock()),
            new UiDispatcher(), new MountReportSaveService());
        var fixture = new DiagnosticFixture();
        // An anonymous object is read-only and raises no change notifications, so these offline
        // values stay as set for the window's lifetime.
        var status = new
        {
            MiniDashboard = MiniDashboardGuiSmoke.Healthy,
            Config = new { NetworkSetupNotice = "Offline preview", ShowDeferredNetworkSetupAction = false },
            StatusBarConnectionState = "OFFLINE PREVIEW",
            StatusBarConnectionTarget = "Synthetic data · hardware disabled",
            StatusBarMode = "PREVIEW",
            StatusBarUtcCorrection = "—",
            StatusBarSchedule = "—",
            StatusBarDarkMode = "—",
            StatusBarOffsets = "—",
            GpsBatteryText = "—",
            CurrentUtcReferenceText = "22:52:50 UTC",
            CurrentLocalReferenceText = "Offline preview",
            IsStatusBarConnected = false,
            IsStatusBarPending = false,
            IsServiceMode = false,
            IsUtcCorrectionAvailable = false,
            IsUtcCorrectionBlocked = false,
            IsGpsBatteryOk = false,
            IsPowerScheduleActive = false,
            IsPowerScheduleAvailable = false,
            IsPowerScheduleFault = false,
            IsPowerScheduleWarning = false,
            PowerScheduleToolTip = "Disabled in offline preview",
            IsDarkModeAvailable = false,
            IsDarkModeEnabled = false,
            AreWeatherOffsetsActive = false,
            AreWeatherOffsetsAvailable = false
        };
        // A store is created only when enableMini is set and a path is given. enableMini alone
        // still replaces the status page's data context below.
        var window = new MainWindow(vm, status, fixture,
            enableMini && miniSettingsPath is not null ? new MiniDashboardSettingsStore(miniSettingsPath) : null);
        if (enableMini) window.StatusPage.DataContext = new StatusLayoutFixture();
        // The weather model is disposed when the window closes, so the window owns its lifetime.
        var ascom = new AscomWeatherPreview.Fixture(true).CreateModel();
        window.ConfigPage.SetAscomViewModel(ascom);
        window.ConfigPage.AscomNavigation.IsEnabled = true;
        window.Closed += (_, _) => ascom.Dispose();
        return window;
    }

    internal sealed class DiagnosticFixture
    {
        /// <summary>
        /// One command whose CanExecute is always false backs every command property, so none of
        /// the package actions can run.
        /// </summary>
        private readonly AsyncCommand disabled = new(() => Task.CompletedTask, () => false);

        public int DiagnosticPeriodIndex { get; set; }
        /// <summary>
        /// Returns itself, so a path through Diagnostics resolves to this same object.
        /// </summary>
        public DiagnosticFixture Diagnostics => this;
        public string LogDirectory => @"C:\Users\Preview\AppData\Local\QuavaNor\MountReportTest\Logs";
        public string ToolsStatus => string.Empty;
        public string[] DiagnosticPeriods => ["Today and yesterday", "Last 7 days"];
        public bool CanSelectPeriod => true;
        public string DiagnosticPackagePreview => "Device support packages are disabled in this offline preview.";
        public string DiagnosticPackageStatus => string.Empty;
        public bool HasSavedPackage => false;
        public bool IsPackageDetailsExpanded { get; set; }
        public AsyncCommand OpenLogFolderCommand => disabled;
        public AsyncCommand CopySystemInformationCommand => disabled;
        public AsyncCommand ShowPackageInFolderCommand => disabled;
        public AsyncCommand RefreshPackageDetailsCommand => disabled;
        public AsyncCommand SaveDiagnosticPackageCommand => disabled;
    }

    private sealed class PreviewClock : TimeProvider
    {
        /// <summary>
        /// Timers run ten times faster than requested, so 2 s becomes 200 ms. The infinite sentinel
        /// is passed through unchanged.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
            => TimeProvider.System.CreateTimer(callback, state,
                dueTime == Timeout.InfiniteTimeSpan ? dueTime : dueTime / 10,
                period == Timeout.InfiniteTimeSpan ? period : period / 10);
    }
}

public sealed class MountReportSaveService : IMountReportSaveService
{
    public async Task SaveAsync(QuavaNor.DraroDex.Domain.MountDiagnosticReport report)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save mount technical report",
            Filter = "Technical report (*.txt)|*.txt|Structured report (*.json)|*.json",
            FileName = $"Mount-report-{report.Finished:yyyyMMdd-HHmmss}",
            AddExtension = true,
            DefaultExt = ".txt"
        };
        // ShowDialog returns a nullable bool, and anything but true, including cancel, writes
        // nothing.
        if (dialog.ShowDialog() != true) return;
        // FilterIndex is 1-based, so 2 is the JSON entry and any other index writes text.
        var content = dialog.FilterIndex == 2
            ? MountDiagnosticExport.Json(report) : MountDiagnosticExport.Text(report);
        // Writes UTF-8 without a byte order mark.
        await File.WriteAllTextAsync(dialog.FileName, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
}
