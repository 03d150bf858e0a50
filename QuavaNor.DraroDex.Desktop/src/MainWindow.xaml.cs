/*
 * Runs the application's main window. It hands view models to the pages, shows one page at a time
 * and rearranges the header and footer when the window gets narrow. A second constructor builds an
 * offline window that opens on the Config page with diagnostics, and locks the other menu options
 * unless mini-dashboard settings are given. Once the native handle exists, a window-procedure hook
 * keeps the custom title bar in step with hit tests, theme, DPI and position changes, and bursts
 * of updates are merged into one dispatcher call. A network-setup request from the config view
 * model leads through a dialog to the Config page's device-network section.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows.Controls;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Desktop.Views;
using QuavaNor.DraroDex.Desktop.ViewModels;
namespace QuavaNor.DraroDex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept so OnClosed can remove the hook and so queued title-bar work can check that the source
    /// is not yet disposed.
    /// </summary>
    HwndSource? _windowSource;
    /// <summary>
    /// True while one title-bar update is queued, so further requests are dropped until that update
    /// runs.
    /// </summary>
    bool _titleBarUpdatePending;
    /// <summary>
    /// Null until the first size change, so the first SizeChanged always applies a layout because
    /// null equals neither true nor false.
    /// </summary>
    bool? _compactLayout;
    internal bool IsCompactLayout => _compactLayout ?? false;
    /// <summary>
    /// Null in the offline window when no settings are given, so every use goes through a
    /// null-conditional call.
    /// </summary>
    readonly MiniDashboardController? _miniDashboard;
    /// <summary>
    /// Null only in the offline window, which is how MenuItem_Click and OpenNetworkSetup recognise
    /// that mode.
    /// </summary>
    readonly ConfigViewModel? _config;
    /// <summary>
    /// Set by OpenNetworkSetup so that the next NetworkSetupRequired event is ignored once.
    /// </summary>
    bool _setupNavigationRequested;
    readonly MountDiagnosticsViewModel _mountReport;

    public MainWindow(MainViewModel viewModel,
        PowerScheduleViewModel powerScheduleViewModel,
        ChartsViewModel chartsViewModel,
        AboutViewModel aboutViewModel,
        AscomSetupViewModel ascomSetupViewModel,
        MountDiagnosticsViewModel mountReportViewModel,
        ILogger<MainWindow> logger)
    {
        // Runs first because the lines below use page elements that InitializeComponent creates.
        InitializeComponent();
        DataContext = viewModel;
        // Errors while reading or saving the settings are logged as warnings instead of being
        // thrown.
        _miniDashboard = new MiniDashboardController(this, new MiniDashboardSettingsStore(
            ApplicationEdition.Current.DataPath("mini-dashboard.json"),
            e => logger.LogWarning(e, "Mini dashboard settings could not be read or saved")));
        _mountReport = mountReportViewModel;
        ConfigPage.SetMountDiagnosticsViewModel(mountReportViewModel);
        Closing += (_, _) => _mountReport.Dispose();
        _config = viewModel.Config;
        // Unsubscribed in OnClosed so the config view model keeps no reference to a closed window.
        _config.NetworkSetupRequired += OnNetworkSetupRequired;
        StatusPage.PowerScheduleRequested += OnPowerScheduleRequested;
        PowerSchedulePage.DataContext = powerScheduleViewModel;
        ChartsPage.DataContext = chartsViewModel;
        AboutPage.DataContext = aboutViewModel;
        ConfigPage.SetMaintenanceViewModel(aboutViewModel);
        ConfigPage.SetAscomViewModel(ascomSetupViewModel);
    }

    internal MainWindow(
        MountDiagnosticsViewModel report,
        object status,
        object? diagnostics,
        MiniDashboardSettingsStore? miniSettings = null)
    {
        InitializeComponent();
        _mountReport = report;
        // Setting null locally stops these pages from inheriting the status object assigned to the
        // window below.
        StatusPage.DataContext = null;
        PowerSchedulePage.DataContext = null;
        ChartsPage.DataContext = null;
        AboutPage.DataContext = null;
        ConfigPage.ShowOfflineDiagnostics(report, diagnostics);
        DataContext = status;
        // Without mini-dashboard settings, every radio button beside Config in the menu panel is
        // disabled, so Config is the only reachable page.
        if (miniSettings is null)
            foreach (var child in ((Panel)ConfigMenuItem.Parent).Children)
                if (child is RadioButton option && option != ConfigMenuItem) option.IsEnabled = false;
        NetworkSetupActionButton.Visibility = Visibility.Collapsed;
        if (miniSettings is null) MiniDashboardButton.Visibility = Visibility.Collapsed;
        else
        {
            _miniDashboard = new MiniDashboardController(this, miniSettings);
            StatusPage.PowerScheduleRequested += OnPowerScheduleRequested;
        }
        // Setting IsChecked in code raises no Click, so NavigateTo has to be called explicitly to
        // match the checked item.
        ConfigMenuItem.IsChecked = true;
        NavigateTo("Config");
        Closing += (_, _) => _mountReport.Dispose();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle first exists here, which is why the hook is added here and not in a
        // constructor.
        _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _windowSource.AddHook(WindowProcedure);
        NativeTitleBar.Apply(this, _windowSource.Handle);
        QueueTitleBarUpdate();
    }

    protected override void OnClosed(EventArgs e)
    {
        _miniDashboard?.Dispose();
        if (_config is not null) _config.NetworkSetupRequired -= OnNetworkSetupRequired;
        StatusPage.PowerScheduleRequested -= OnPowerScheduleRequested;
        _windowSource?.RemoveHook(WindowProcedure);
        base.OnClosed(e);
    }

    IntPtr WindowProcedure(IntPtr windowHandle, int message, IntPtr wordParameter,
        IntPtr longParameter, ref bool handled)
    {
        // Messages this method does not handle return IntPtr.Zero with handled left false, so WPF
        // still processes them normally.
        var hitTestMessage = 0x84; // WM_NCHITTEST
        // Only while the caption icon is shown and the pointer is over it is this message marked
        // handled and answered with 3 (HTSYSMENU). Everything else goes to default handling.
        if (message == hitTestMessage && CaptionIcon.IsVisible
            && NativeTitleBar.IsOverIcon(this, longParameter))
        {
            handled = true;
            return new IntPtr(3);
        }
        // The title bar is reapplied later through the dispatcher, and that work is skipped if the
        // source was disposed in the meantime.
        if (message == 0x001A || message == 0x031A) // WM_SETTINGCHANGE / WM_THEMECHANGED
            Dispatcher.BeginInvoke(() =>
            {
                if (_windowSource is { IsDisposed: false })
                {
                    NativeTitleBar.Apply(this, _windowSource.Handle);
                    QueueTitleBarUpdate();
                }
            });
        if (message is 0x0047 or 0x02E0 or 0x031E) // WM_WINDOWPOSCHANGED / WM_DPICHANGED / WM_DWMCOMPOSITIONCHANGED
            QueueTitleBarUpdate();
        return IntPtr.Zero;
    }

    void QueueTitleBarUpdate()
    {
        // Merges bursts of requests, such as a run of position changes while dragging, into one
        // update at Loaded priority.
        if (_titleBarUpdatePending) return;
        _titleBarUpdatePending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Cleared before the work runs, so a request made during the update queues a fresh
            // one.
            _titleBarUpdatePending = false;
            if (_windowSource is { IsDisposed: false })
            {
                NativeTitleBar.UpdateLayout(this, _windowSource.Handle);
                UpdatePageViewport();
            }
        });
    }

    void ClientLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The threshold is 1000 device-independent units: a width of 999 is compact and a width of
        // 1000 is wide.
        var compact = e.NewSize.Width < 1000;
        // Grid placement is changed only when the mode flips, not on every resize.
        if (_compactLayout == compact) return;
        _compactLayout = compact;
        HeaderBrand.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HeaderLayout.MinHeight = compact ? 52 : 94;
        HeaderNavigation.Margin = compact ? new Thickness(0,12,0,12) : new Thickness(0,0,0,14);
        // In compact mode the navigation moves to column 0 and spans four columns. Otherwise it
        // sits alone in column 2.
        Grid.SetColumn(HeaderNavigation, compact ? 0 : 2);
        Grid.SetColumnSpan(HeaderNavigation, compact ? 4 : 1);
        Grid.SetColumnSpan(FooterConnection, compact ? 3 : 1);
        Grid.SetColumn(FooterDetails, compact ? 0 : 2);
        Grid.SetColumnSpan(FooterDetails, compact ? 3 : 1);
        // In compact mode the footer details drop to the second row, aligned left, below the
        // connection area.
        Grid.SetRow(FooterDetails, compact ? 1 : 0);
        FooterDetails.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        FooterDetails.Margin = compact ? new Thickness(0,0,0,6) : new Thickness(0);
    }

    void PageScroller_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePageViewport();

    void UpdatePageViewport()
    {
        // Sizes are zero before the first layout pass, so nothing is computed then.
        if (PageScroller.ActualWidth <= 0 || PageScroller.ActualHeight <= 0)
            return;
        // PageViewportLayout.Calculate takes the scroller size, the host's minimum size and the
        // system scrollbar sizes. Its result sets the host size and which scrollbars are shown.
        var viewport = PageViewportLayout.Calculate(
            PageScroller.ActualWidth, PageScroller.ActualHeight,
            PageHost.MinWidth, PageHost.MinHeight,
            SystemParameters.VerticalScrollBarWidth, SystemParameters.HorizontalScrollBarHeight);
        PageHost.Width = viewport.Width;
        PageHost.Height = viewport.Height;
        // Disabled, not Hidden, so the scroller offers no scrolling at all on an axis that is not
        // needed.
        PageScroller.HorizontalScrollBarVisibility = viewport.HorizontalScroll ? ScrollBarVisibility.Visible : ScrollBarVisibility.Disabled;
        PageScroller.VerticalScrollBarVisibility = viewport.VerticalScroll ? ScrollBarVisibility.Visible : ScrollBarVisibility.Disabled;
    }

    void PageScroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Walks up from the element under the pointer toward PageScroller. The first nested
        // ScrollViewer found decides what happens.
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && source != PageScroller)
        {
            if (source is ScrollViewer innerScroller)
            {
                // A positive Delta means the wheel moved up. The inner scroller can still move up
                // if its offset is above 0, and down if its offset is below ScrollableHeight.
                var innerCanScroll = e.Delta > 0 ? innerScroller.VerticalOffset > 0
                    : innerScroller.VerticalOffset < innerScroller.ScrollableHeight;
                if (!innerCanScroll && PageScroller.ScrollableHeight > 0)
                {
                    // One notch up gives a Delta of 120, which lowers the outer offset by 120 and
                    // so scrolls the page upward.
                    PageScroller.ScrollToVerticalOffset(PageScroller.VerticalOffset - e.Delta);
                    e.Handled = true;
                }
                // Returns after the first inner scroller whether or not the event was handled, so
                // an inner scroller that can still scroll keeps the wheel.
                return;
            }
            // Content elements that are not visuals have no visual parent, so the walk uses their
            // logical parent instead.
            source = source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
    }

    public void OfferInitialNetworkSetup()
    {
        // The prompt appears only when a config view model exists and no application network
        // address is set.
        if (_config is not null && !_config.HasApplicationNetworkAddress)
            OfferNetworkSetup(false);
    }

    void OnNetworkSetupRequired(object? sender, EventArgs e)
    {
        if (_setupNavigationRequested)
        {
            _setupNavigationRequested = false;
            return;
        }
        OfferNetworkSetup(true);
        // Clears the flag that OpenNetworkSetup may have just set during this prompt, so no later
        // event is skipped.
        _setupNavigationRequested = false;
    }

    void OfferNetworkSetup(bool confirmedUnconfigured)
    {
        // The mini dashboard is restored before the modal dialog, which this window owns.
        // Declining the dialog defers setup through the config view model.
        _miniDashboard?.Restore();
        var dialog = new NetworkSetupDialog(confirmedUnconfigured) { Owner = this };
        if (dialog.ShowDialog() == true) OpenNetworkSetup();
        else _config?.DeferNetworkSetup();
    }

    void MiniDashboard_Click(object sender, RoutedEventArgs e) => _miniDashboard?.Enter();
    internal void StopMiniDashboard() => _miniDashboard?.Stop();

    void ConfigureNetwork_Click(object sender, RoutedEventArgs e) => OpenNetworkSetup();

    void OnPowerScheduleRequested(object? sender, EventArgs e)
    {
        ScheduleMenuItem.IsChecked = true;
        NavigateTo("Schedule");
    }

    void OpenNetworkSetup()
    {
        if (_config is null) return;
        // Must be set before ShowDeviceNetwork so the next NetworkSetupRequired event is ignored
        // once.
        _setupNavigationRequested = true;
        ConfigMenuItem.IsChecked = true;
        NavigateTo("Config");
        ConfigPage.ShowDeviceNetwork();
    }

    void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The button's string Tag names the page to show.
        if (sender is not RadioButton { Tag: string destination }) return;
        // In the offline window without a mini dashboard, only Config passes this check.
        if (_config is null && _miniDashboard is null && destination != "Config") return;
        NavigateTo(destination);
    }

    void NavigateTo(string destination)
    {
        // A destination that matches no page hides every page.
        StatusPage.Visibility = destination == "Status" ? Visibility.Visible : Visibility.Collapsed;
        ConfigPage.Visibility = destination == "Config" ? Visibility.Visible : Visibility.Collapsed;
        PowerSchedulePage.Visibility = destination == "Schedule" ? Visibility.Visible : Visibility.Collapsed;
        ChartsPage.Visibility = destination == "Charts" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = destination == "About" ? Visibility.Visible : Visibility.Collapsed;
        // Each page switch scrolls back to the top-left corner.
        PageScroller.ScrollToHome();
    }
}
