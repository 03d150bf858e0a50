using System.Windows;
using System.Windows.Input;

namespace QuavaNor.DraroDex.Desktop;

/// <summary>
/// The compact window the mini dashboard shows instead of the main window. Its DataContext is the
/// main window's (MainViewModel, or the preview's stand-in object); it binds MiniDashboard.
/// </summary>
public partial class MiniDashboardWindow : Window
{
    public MiniDashboardWindow(bool alwaysOnTop)
    {
        InitializeComponent();
        Topmost = alwaysOnTop;
        AlwaysOnTop.IsChecked = alwaysOnTop;
    }

    /// <summary>Raised by the "Open DraroDex" button.</summary>
    public event EventHandler? RestoreRequested;

    private void Restore_Click(object sender, RoutedEventArgs e) => RestoreRequested?.Invoke(this, EventArgs.Empty);

    private void AlwaysOnTop_Changed(object sender, RoutedEventArgs e) => Topmost = AlwaysOnTop.IsChecked == true;

    /// <summary>The window has a tool frame only; dragging its surface moves it.</summary>
    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
