using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal static class MountReportShellSmoke
{
    /// <summary>
    /// Opens the offline main window (the shell around the mount report) and checks that it lands
    /// on the configuration page. Returns 0 when every check passes, else 1; the result JSON and a
    /// screenshot go to the directory.
    /// </summary>
    public static async Task<int> RunAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var window = MountReportPreview.Create();
        var checks = new List<string>();
        string? failure = null;
        try
        {
            window.Show();
            await window.Dispatcher.InvokeAsync(window.UpdateLayout, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(directory, "mount-report-shell.png"))) encoder.Save(stream);
            if (!window.ConfigPage.IsVisible) throw new InvalidOperationException("Shell opens on the configuration page");
            checks.Add("Shell opens on the configuration page");
        }
        catch (Exception ex)
        {
            failure = ex.ToString();
        }
        finally
        {
            window.Close();
        }
        await File.WriteAllTextAsync(Path.Combine(directory, "mount-report-shell-smoke.json"),
            JsonSerializer.Serialize(new { passed = failure == null, checks, failure }, new JsonSerializerOptions { WriteIndented = true }));
        return failure != null ? 1 : 0;
    }
}
