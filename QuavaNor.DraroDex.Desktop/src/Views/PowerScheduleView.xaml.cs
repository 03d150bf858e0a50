/*
 * Code-behind for a WPF user control whose constructor only loads its markup-defined layout.
 */
using System.Windows.Controls;

namespace QuavaNor.DraroDex.Desktop.Views;

public partial class PowerScheduleView : UserControl
{
    public PowerScheduleView()
    {
        InitializeComponent();
    }
}
