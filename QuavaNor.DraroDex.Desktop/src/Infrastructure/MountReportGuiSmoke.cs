/*
 * Drives the mount diagnostics view through a scripted run against in-memory fakes: an empty
 * template, a completed report, a narrow layout, export, a failure part way, a cancellation and
 * unsupported firmware. Each step is rendered to a PNG in the given directory and checked, and the
 * first failed check aborts the script. A trace listener captures binding errors. At the end a
 * JSON summary of passed checks, failure text and binding messages is written, and the return
 * value is 0 on success and 1 otherwise.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.ViewModels;
using QuavaNor.DraroDex.Desktop.Views;
using QuavaNor.DraroDex.Domain;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal static partial class MountReportGuiSmoke
{
    public static async Task<int> RunAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        var gateway = new FixtureGateway();
        var saver = new FixtureSave();
        using var vm = new MountDiagnosticsViewModel(
            new MountDiagnosticSession(gateway, new FastClock()), new UiDispatcher(), saver);
        var view = new MountDiagnosticsView { DataContext = vm };
        var window = new Window
        {
            Title = "Mount report · fixture verification", Width = 1040, Height = 840,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("WindowBackgroundBrush"),
            Content = view
        };
        // Without this, closing the window in the finally block could end the application before
        // the summary is written.
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        using var bindingErrors = new BindingErrors();
        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
        // Only error-level binding messages reach the listener, and the count of those messages is
        // the final check.
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        var checks = new List<string>();
        string? failure = null;
        // A failing check throws with its label as the message, so the label appears in the
        // recorded failure text and every later step is skipped. The checks list holds only labels
        // that passed.
        void Check(bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            checks.Add(label);
        }
        async Task Shot(string name)
        {
            // Waiting until ApplicationIdle lets layout and bindings settle, so the bitmap shows
            // the state just reached. The image uses the window's current size at 96 DPI.
            await window.Dispatcher.InvokeAsync(window.UpdateLayout, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(directory, name + ".png"));
            encoder.Save(stream);
        }
        try
        {
            window.Show();
            await Shot("01-empty-1040");
            Check(gateway.Calls == 0, "Opening the view performs no I/O");
            Check(vm.Rows.Count(r => !r.IsGroup) == 50, "Stable empty template");
            // Execute returns before the run ends, so CanExecute is checked while the run is still
            // in progress. Awaiting ExecutionTask then waits for it to finish.
            vm.GenerateCommand.Execute(null);
            await Shot("02-running-1040");
            Check(!vm.GenerateCommand.CanExecute(null), "Generate disabled while running");
            await vm.GenerateCommand.ExecutionTask;
            await Shot("03-complete-1040");
            Check(vm.Report.State == "Complete", "Complete report rendered");
            Check(vm.Report.Finished != null, "Completion timestamp present");
            window.Width = 760;
            await Shot("04-complete-760");
            var scroll = Find<ScrollViewer>(view);
            // If no ScrollViewer is found, both scroll calls are skipped. Scrolling back to the
            // top restores the view for later captures.
            scroll?.ScrollToBottom();
            await Shot("05-last-groups-760");
            scroll?.ScrollToTop();
            vm.SaveCommand.Execute(null);
            await vm.SaveCommand.ExecutionTask;
            Check(saver.Saved == vm.Report, "Export uses displayed immutable report");
            // Writes both export formats of the displayed report next to the screenshots.
            await File.WriteAllTextAsync(Path.Combine(directory, "fixture-report.json"), MountDiagnosticExport.Json(vm.Report));
            await File.WriteAllTextAsync(Path.Combine(directory, "fixture-report.txt"), MountDiagnosticExport.Text(vm.Report));
            // The gateway throws on the request for subfield 3, so the run fails part way and the
            // report must end as Partial.
            gateway.FailAt = 3;
            vm.GenerateCommand.Execute(null);
            await vm.GenerateCommand.ExecutionTask;
            await Shot("06-partial-760");
            Check(vm.Report.State == "Partial", "Partial result preserved");
            gateway.FailAt = null;
            vm.GenerateCommand.Execute(null);
            // Cancel is issued immediately after starting, before the run can finish.
            vm.CancelCommand.Execute(null);
            await vm.GenerateCommand.ExecutionTask;
            await Shot("07-cancelled-760");
            Check(vm.Report.State == "Cancelled", "Cancel stops report");
            // With Available false, CaptureReport returns no connection, and the call counter must
            // not move.
            gateway.Available = false;
            var before = gateway.Calls;
            vm.GenerateCommand.Execute(null);
            await vm.GenerateCommand.ExecutionTask;
            await Shot("08-unsupported-760");
            Check(gateway.Calls == before, "Unsupported firmware causes no request");
            Check(bindingErrors.Messages.Count == 0, "No WPF binding errors");
        }
        catch (Exception ex)
        {
            failure = ex.ToString();
        }
        finally
        {
            PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingErrors);
            window.Close();
        }
        // This runs after the finally block, so a summary exists whether or not a check failed.
        await File.WriteAllTextAsync(Path.Combine(directory, "mount-report-smoke.json"),
            JsonSerializer.Serialize(new { passed = failure == null, checks, failure, bindingErrors = bindingErrors.Messages }, new JsonSerializerOptions { WriteIndented = true }));
        return failure != null ? 1 : 0;
    }

    private sealed class BindingErrors : TraceListener
    {
        public List<string> Messages { get; } = [];
        /// <summary>
        /// Blank messages are dropped. WriteLine goes through Write, so each message is stored
        /// once.
        /// </summary>
        public override void Write(string? message) { if (!string.IsNullOrWhiteSpace(message)) Messages.Add(message); }
        public override void WriteLine(string? message) => Write(message);
    }

    private sealed class FastClock : TimeProvider
    {
        /// <summary>
        /// Due time and period shrink a hundredfold, so 2 s fires after 20 ms. The infinite
        /// sentinel is passed through unchanged, because dividing it would give a negative value
        /// that no longer means "never".
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
            => TimeProvider.System.CreateTimer(callback, state,
                dueTime == Timeout.InfiniteTimeSpan ? dueTime : dueTime / 100,
                period == Timeout.InfiniteTimeSpan ? period : period / 100);
    }

    private sealed class FixtureSave : IMountReportSaveService
    {
        /// <summary>
        /// Holds the last report passed to SaveAsync, for the export check.
        /// </summary>
        public MountDiagnosticReport? Saved;
        public Task SaveAsync(MountDiagnosticReport report) { Saved = report; return Task.CompletedTask; }
    }

    internal sealed class FixtureGateway : IMountDiagnosticGateway
    {
        /// <summary>
        /// Calls counts every request, including one that then throws. FailAt selects the subfield
        /// index that throws.
        /// </summary>
        public int Calls;
        public int? FailAt;
        public bool Available = true;
        /// <summary>
        /// The first value is null when Available is false; the unsupported-firmware step expects
        /// no request to follow.
        /// </summary>
        public DiagnosticConnection CaptureReport()
            => new(Available ? new(1, 1) : null,
                "Mount diagnostic report requires compatible firmware", DeviceSnapshot.Empty);
        public Task<MountDiagnosticReply> RequestReportAsync(DeviceSessionKey key, string command, uint id,
            int? index, CancellationToken token)
        {
            Calls++;
            // The HasValue test is needed because null equals null under lifted equality. Without
            // it, a request with no index would throw whenever FailAt is null. The exception is
            // thrown directly from the call, not through the returned task.
            if (index == FailAt && index.HasValue) throw new IOException("Fixture: mount connection lost");
            // Subfields missing from the table get an empty value and are marked Unavailable
            // below.
            string value = index switch
            {
                0 => "3.4", 1 => "10micron GM2000HPS", 2 => "Q-TYPE2016",
                3 => "01234567890123456789", 4 => "E,G,N,h", 6 => "+032.6", 7 => "+030.8", 8 => "0",
                21 => "1", 22 => "5", 23 => "1", 24 => "10", 25 => "1.000", 26 => "7.50", 27 => "1", 28 => "1",
                29 => "10", 30 => "05", 31 => "+10*", 32 => "+85*", 33 => "0", 34 => "1", 38 => "1",
                39 => "+015.0", 40 => "1013.0", 41 => "52", 42 => "000.0000,+52.0000,00.0233,090.00,E,+00.01,-00.02,22,00005.8",
                43 => "100",
                _ => ""
            };
            // Requests without an index get no field. Otherwise the last value is the subfield
            // times 1000, so 3 gives 3000.
            var field = index is int subfield
                ? new MountDiagnosticField(subfield, value.Length == 0 ? "Unavailable" : "Collected", value, (uint)(subfield * 1000))
                : null;
            // Only the command name decides the status: the cancel command yields Cancelled, and
            // anything else yields Complete.
            return Task.FromResult(new MountDiagnosticReply(
                id, 1,
                command == "CANCEL_MOUNT_REPORT" ? "Cancelled" : "Complete",
                50, field));
        }
    }
}
