using System.Windows;
using System.Windows.Controls;

namespace QuavaNor.DraroDex.Desktop.Views;

public partial class StatusView : UserControl
{
    public StatusView()
    {
        InitializeComponent();
    }

    /// <summary>Raised by the power schedule link; the main window opens the Schedule page.</summary>
    public event EventHandler? PowerScheduleRequested;

    private void PowerSchedule_Click(object sender, RoutedEventArgs e) => PowerScheduleRequested?.Invoke(this, EventArgs.Empty);
}
