using System.Windows;
using QuavaNor.DraroDex.Desktop.Infrastructure;

namespace QuavaNor.DraroDex.Desktop;

/// <summary>
/// Swaps the main window for the mini dashboard and back. The mini window's place and its
/// always-on-top choice are kept in the settings store between uses and runs.
/// </summary>
public sealed class MiniDashboardController : IDisposable
{
    private readonly MainWindow _owner;
    private readonly MiniDashboardSettingsStore _settings;
    private MiniDashboardWindow? _window;

    public MiniDashboardController(MainWindow owner, MiniDashboardSettingsStore settings)
    {
        _owner = owner;
        _settings = settings;
    }

    public bool IsActive => _window is not null;

    public Window? MiniWindow => _window;

    public void Enter()
    {
        if (_window is not null) return;
        var settings = _settings.Load();
        var window = new MiniDashboardWindow(settings.AlwaysOnTop) { DataContext = _owner.DataContext };
        if (settings.Left is { } left && settings.Top is { } top)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // The saved place is kept inside the current work area, so a window saved on a
            // display that is gone still comes up visible.
            var area = SystemParameters.WorkArea;
            var (x, y) = MiniWindowPlacement.Clamp(left, top, 420, 160,
                (int)area.Left, (int)area.Top, (int)area.Right, (int)area.Bottom);
            window.Left = x;
            window.Top = y;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.RestoreRequested += (_, _) => Restore();
        // Closing the mini window by its frame also brings the main window back.
        window.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_window, window)) return;
            _window = null;
            Save(window);
            _owner.Show();
            _owner.Activate();
        };
        _window = window;
        _owner.Hide();
        window.Show();
    }

    /// <summary>Closes the mini dashboard and shows the main window again.</summary>
    public void Restore()
    {
        if (!Close()) return;
        _owner.Show();
        _owner.Activate();
    }

    /// <summary>Closes the mini dashboard without showing the main window (application exit).</summary>
    public void Stop() => Close();

    public void Dispose() => Stop();

    private bool Close()
    {
        var window = _window;
        if (window is null) return false;
        _window = null;
        Save(window);
        window.Close();
        return true;
    }

    private void Save(Window window) =>
        _settings.Save(new MiniDashboardSettings(window.Topmost, (int)window.Left, (int)window.Top));
}
