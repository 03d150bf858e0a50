using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaNor.DraroDex.Desktop.ViewModels;

namespace QuavaNor.DraroDex.Desktop.Views;

public partial class ChartsView : UserControl
{
    public ChartsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A zoom (wheel) or pan (drag) changes the rendered time axis. The view model is asked to
    /// rescale the vertical axes once the plot has handled the input and rendered again.
    /// </summary>
    private void Plot_Interaction(object sender, InputEventArgs e)
    {
        if (DataContext is ChartsViewModel model)
            Dispatcher.BeginInvoke(new Action(model.RefreshVisibleAxisRange), DispatcherPriority.Background);
    }
}
