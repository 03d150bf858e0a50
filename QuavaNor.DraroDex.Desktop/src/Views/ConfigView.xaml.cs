using System.Windows;
using System.Windows.Controls;
using QuavaNor.DraroDex.Desktop.ViewModels;

namespace QuavaNor.DraroDex.Desktop.Views;

public partial class ConfigView : UserControl
{
    private AscomSetupViewModel? _ascom;

    public ConfigView()
    {
        InitializeComponent();
    }

    public void SetMountDiagnosticsViewModel(MountDiagnosticsViewModel viewModel) => MountDiagnostics.DataContext = viewModel;

    /// <summary>The diagnostics section binds the About page's view model (its Diagnostics).</summary>
    public void SetMaintenanceViewModel(AboutViewModel viewModel) => DiagnosticsSection.DataContext = viewModel;

    public void SetAscomViewModel(AscomSetupViewModel viewModel)
    {
        _ascom?.SetActive(false);
        _ascom = viewModel;
        AscomSection.DataContext = viewModel;
        viewModel.SetActive(IsVisible && AscomNavigation.IsSelected);
    }

    /// <summary>
    /// Offline window: only the mount report (over its fixture gateway), the diagnostics fixture
    /// and, when the caller enables it, the ASCOM section are offered; the device sections are hidden.
    /// </summary>
    public void ShowOfflineDiagnostics(MountDiagnosticsViewModel viewModel, object? diagnostics)
    {
        MountDiagnostics.DataContext = viewModel;
        DiagnosticsSection.DataContext = diagnostics;
        DiagnosticsNavigation.Visibility = diagnostics is null ? Visibility.Collapsed : Visibility.Visible;
        ServiceNavigation.Visibility = Visibility.Collapsed;
        NetworkNavigation.Visibility = Visibility.Collapsed;
        EthernetNavigation.Visibility = Visibility.Collapsed;
        DeviceSettingsNavigation.Visibility = Visibility.Collapsed;
        DataExportNavigation.Visibility = Visibility.Collapsed;
        AscomNavigation.IsEnabled = false;
        MountReportNavigation.IsSelected = true;
    }

    /// <summary>Opens the device network section (the network setup offer leads here).</summary>
    public void ShowDeviceNetwork() => NetworkNavigation.IsSelected = true;

    /// <summary>
    /// The ASCOM section inspects the connected device only while it is shown. Selection events
    /// of the combo boxes inside the tabs bubble up here too and are ignored.
    /// </summary>
    private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Sections)) return;
        _ascom?.SetActive(AscomNavigation.IsSelected);
    }
}
