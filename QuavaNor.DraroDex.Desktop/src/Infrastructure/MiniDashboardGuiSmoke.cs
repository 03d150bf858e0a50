/*
 * Runs a scripted check of the mini dashboard over the offline preview. It builds the main window
 * with a settings file in the given directory, enters the mini dashboard, saves it as a PNG,
 * leaves it, and verifies that the main window is back and the placement file exists. Each passed
 * check is recorded by label. The first failed check throws, which skips the rest and records the
 * exception text. The JSON report is written in every case, and the return value serves as an exit
 * code.
 */
using QuavaNor.DraroDex.Desktop.ViewModels;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal static class MiniDashboardGuiSmoke
{
    /// <summary>The mini dashboard of a healthy, connected device, for the preview and the smoke.</summary>
    public static MiniDashboardPresentation Healthy { get; } = new(
        new MiniStatus("Connected", MiniStatusTone.Success), "192.168.1.50:3491",
        new MiniStatus("On", MiniStatusTone.Success), "Mount reachable",
        new MiniStatus("Synchronized", MiniStatusTone.Success),
        new MiniStatus("Active", MiniStatusTone.Success),
        "12.4 °C", "54 %", "3.2 °C", "BME280 · fresh")
    {
        UtcSynchronizedAt = new DateTimeOffset(2026, 1, 15, 22, 52, 50, TimeSpan.Zero)
    };

    /// <summary>
    /// Opens the offline main window with its mini dashboard, enters and leaves the mini dashboard
    /// and checks that its placement is saved. Returns 0 when every check passes, else 1; the
    /// result JSON and a screenshot go to the directory.
    /// </summary>
    public static async Task<int> RunAsync(string directory)
    {
        // Created first because the settings file, the screenshot and the report are all written
        // into it. An existing directory is left as it is.
        Directory.CreateDirectory(directory);
        var settingsPath = Path.Combine(directory, "mini-dashboard.json");
        // Under the default shutdown mode, closing the preview window in finally could end the
        // application before the report is written.
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var window = MountReportPreview.Create(true, settingsPath);
        var checks = new List<string>();
        string? failure = null;
        // Passing labels are kept in order. A failing check throws with its label, so the catch
        // records that label's exception as the failure and later checks never run.
        void Check(bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            checks.Add(label);
        }
        try
        {
            window.Show();
            using var controller = new MiniDashboardController(window, new MiniDashboardSettingsStore(settingsPath));
            controller.Enter();
            Check(controller.IsActive && controller.MiniWindow is not null, "Mini dashboard opens");
            // Waits until the dispatcher is idle and has run layout, so ActualWidth and
            // ActualHeight are measured before the bitmap is sized from them.
            await window.Dispatcher.InvokeAsync(controller.MiniWindow!.UpdateLayout, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var mini = controller.MiniWindow!;
            // At 96 DPI, one pixel equals one device-independent unit, so a mini window of 320 by
            // 180 units gives a 320 by 180 pixel image.
            var bitmap = new RenderTargetBitmap((int)mini.ActualWidth, (int)mini.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(mini);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(directory, "mini-dashboard.png"))) encoder.Save(stream);
            // Leaving the mini dashboard should show the main window again and write the
            // placement. The two checks after this line test exactly that.
            controller.Stop();
            Check(!controller.IsActive && window.IsVisible, "Main window restored");
            Check(File.Exists(settingsPath), "Placement saved");
        }
        catch (Exception ex)
        {
            failure = ex.ToString();
        }
        finally
        {
            // Runs even after a failed check or exception, so no preview window is left open. The
            // controller was already disposed when the try block ended.
            window.Close();
        }
        await File.WriteAllTextAsync(Path.Combine(directory, "mini-dashboard-smoke.json"),
            JsonSerializer.Serialize(new { passed = failure == null, checks, failure }, new JsonSerializerOptions { WriteIndented = true }));
        // 0 when every check passed, 1 when any check threw.
        return failure != null ? 1 : 0;
    }
}
