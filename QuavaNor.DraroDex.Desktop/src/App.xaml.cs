/*
 * Hosts the desktop application: the constructor creates the diagnostic log session, builds a
 * dependency-injection host that logs through that session, and hooks process-wide exception
 * handlers. OnStartup chooses a mode from the command-line arguments: a preview window, a smoke
 * run that exits with its own result code, the retired monitor mode, the offline report preview,
 * or full startup, which starts the host, shows the main window and initializes view models. Every
 * shutdown path goes through ShutdownHostAsync, which caches one task so that stopping the host,
 * disposing it and disposing the log session happen only once. Window closing is cancelled until
 * that task finishes, and OnExit waits for it only if nothing else completed it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Desktop.ViewModels;
using QuavaNor.DraroDex.Diagnostics;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using QuavaNor.DraroDex.FirmwareUpdate.Host;

namespace QuavaNor.DraroDex.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Built in the constructor but started only on the full startup path. ShutdownHostCoreAsync
    /// still stops and disposes it on every shutdown path, including preview and smoke runs where
    /// it never started.
    /// </summary>
    private readonly IHost _host;
    /// <summary>
    /// Created before the host and registered both as its logging provider and as the emergency
    /// exception log, so it must outlive the host; ShutdownHostCoreAsync disposes it last.
    /// </summary>
    private readonly DiagnosticLogSession _diagnostics;
    private readonly UnhandledExceptionReporter _exceptionReporter;
    private readonly ILogger<App> _logger;
    /// <summary>
    /// Holds the single shutdown task. After the first call, later callers get the same task, so
    /// the first exit code wins: if a window close starts shutdown with 0 and OnExit later passes
    /// another code, the log still reads ExitCode=0.
    /// </summary>
    private Task? _shutdownTask;
    /// <summary>
    /// Lets OnMainWindowClosing allow the close and lets OnExit skip its blocking wait once the
    /// host has been shut down.
    /// </summary>
    private bool _shutdownCompleted;
    /// <summary>
    /// Prevents a second Closing event, raised while shutdown is still awaited, from starting the
    /// deferral again.
    /// </summary>
    private bool _closeDeferralStarted;

    public App()
    {
        var edition = ApplicationEdition.Current;
        // The test edition logs under its own data path. Otherwise preview runs log under
        // LocalApplicationData\QuavaNor\MountReportPreview\Logs and normal runs under
        // ...\DraroDex\Logs, keeping the two apart.
        var logDirectory = edition.IsMountReportTest
            ? edition.DataPath("Logs")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuavaNor",
                IsMountReportPreview(Environment.GetCommandLineArgs()) ? "MountReportPreview" : "DraroDex",
                "Logs");
        // Falls back to "unknown" when the assembly carries no version.
        var applicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        // The test edition keeps the environment-derived options but replaces the fallback
        // directory with its own.
        var logOptions = DiagnosticLogOptions.FromEnvironment(logDirectory);
        if (edition.IsMountReportTest)
        {
            logOptions = logOptions with { FallbackDirectoryPath = edition.FallbackLogDirectory };
        }

        // Process-wide facts are handed to the session when it is created, before any service
        // exists.
        _diagnostics = DiagnosticLogSession.Create(
            logOptions,
            new Dictionary<string, object?>
            {
                ["ApplicationVersion"] = applicationVersion,
                ["Runtime"] = RuntimeInformation.FrameworkDescription,
                ["OperatingSystem"] = RuntimeInformation.OSDescription,
                ["ProcessArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString()
            });

        var builder = Host.CreateApplicationBuilder();
        // After ClearProviders, the diagnostic session is the only logging provider, filtered at
        // the minimum level taken from the log options.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(logOptions.MinimumLevel);
        builder.Logging.AddProvider(_diagnostics);
        ConfigureServices(builder.Services, _diagnostics);
        _host = builder.Build();
        _logger = _host.Services.GetRequiredService<ILogger<App>>();
        _exceptionReporter = _host.Services.GetRequiredService<UnhandledExceptionReporter>();
        // Registered last because the handlers call _exceptionReporter. An exception raised before
        // this point would find the field still unset.
        RegisterGlobalExceptionHandlers();
    }

    internal static bool IsMountReportPreview(string[] args)
    {
        // Both the constructor, to choose the log folder, and OnStartup, to choose the window,
        // decide preview mode through this one check.
        return ApplicationEdition.Current.IsOfflinePreview(args, false);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Base startup runs before any mode is chosen.
        base.OnStartup(e);
        try
        {
            // The preview mode needs exactly two arguments. The second is a folder that is created
            // if missing and holds preview-settings.json. The host is not started, but closing
            // still goes through OnMainWindowClosing, which shuts the host down.
            if (e.Args.Length == 2 && e.Args[0] == "--mini-dashboard-preview")
            {
                Directory.CreateDirectory(e.Args[1]);
                MainWindow = MountReportPreview.Create(true, Path.Combine(e.Args[1], "preview-settings.json"));
                MainWindow.Closing += OnMainWindowClosing;
                MainWindow.Show();
                return;
            }

            if (e.Args.Length == 2 && e.Args[0] == "--mini-dashboard-smoke")
            {
                // Each smoke mode awaits its run, shuts the host down with the run's result code,
                // and marks shutdown complete before calling Shutdown, so OnExit does not wait a
                // second time.
                var exit = await MiniDashboardGuiSmoke.RunAsync(e.Args[1]);
                await ShutdownHostAsync(exit);
                _shutdownCompleted = true;
                Shutdown(exit);
                return;
            }

            // Matched at any position with ordinal comparison. It reports to both the log and
            // standard error and exits with code 2 without starting the host.
            if (e.Args.Contains("--mount-monitor-smoke", StringComparer.Ordinal))
            {
                _logger.LogError("{Message}", "The Mount Monitor smoke mode has been retired. Use --mount-report-smoke or --mount-report-shell-smoke for offline report verification. No device connection was started.");
                Console.Error.WriteLine("The Mount Monitor smoke mode has been retired. Use --mount-report-smoke or --mount-report-shell-smoke for offline report verification. No device connection was started.");
                await ShutdownHostAsync(2);
                _shutdownCompleted = true;
                Shutdown(2);
                return;
            }

            if (e.Args.Length == 2 && e.Args[0] == "--mount-report-shell-smoke")
            {
                var exit = await MountReportShellSmoke.RunAsync(e.Args[1]);
                await ShutdownHostAsync(exit);
                _shutdownCompleted = true;
                Shutdown(exit);
                return;
            }

            if (e.Args.Length == 2 && e.Args[0] == "--mount-report-smoke")
            {
                var exit = await MountReportGuiSmoke.RunAsync(e.Args[1]);
                await ShutdownHostAsync(exit);
                _shutdownCompleted = true;
                Shutdown(exit);
                return;
            }

            // Reached only when no two-argument mode matched, so the offline preview opens without
            // starting the host.
            if (IsMountReportPreview(e.Args))
            {
                MainWindow = MountReportPreview.Create(false);
                MainWindow.Closing += OnMainWindowClosing;
                MainWindow.Show();
                return;
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the window and
            // view-model calls below require.
            await _host.StartAsync().ConfigureAwait(true);
            var connection = _host.Services.GetRequiredService<IEthernetConnectionService>();
            _logger.LogInformation(
                "QuavaNor DRARODEX starting. Version={Version} Runtime={Runtime} OS={OS} Architecture={Architecture} Endpoint={Endpoint} LogDirectory={LogDirectory} DebugLogging={DebugLogging}",
                Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                RuntimeInformation.FrameworkDescription,
                RuntimeInformation.OSDescription,
                RuntimeInformation.ProcessArchitecture,
                connection.Settings.Endpoint,
                _diagnostics.LogDirectory,
                _logger.IsEnabled(LogLevel.Debug));
            // A non-null StartupFailure means the session fell back from its primary folder, so
            // the warning records the folder actually in use.
            if (_diagnostics.StartupFailure is not null)
            {
                _logger.LogWarning(
                    _diagnostics.StartupFailure,
                    "Primary log directory was unavailable; fallback logging is active. Directory={Directory}",
                    _diagnostics.LogDirectory);
            }

            // Closing is hooked before Show so every close goes through the deferred shutdown. The
            // window shows before the view models initialize, and the network-setup offer comes
            // only after both have finished.
            MainWindow = _host.Services.GetRequiredService<MainWindow>();
            MainWindow.Closing += OnMainWindowClosing;
            MainWindow.Show();
            var model = _host.Services.GetRequiredService<MainViewModel>();
            await model.InitializeAsync().ConfigureAwait(true);
            var power = _host.Services.GetRequiredService<PowerScheduleViewModel>();
            await power.InitializeAsync().ConfigureAwait(true);
            ((MainWindow)MainWindow).OfferInitialNetworkSetup();
            _logger.LogInformation("Application initialization completed. Endpoint={Endpoint}", connection.Settings.Endpoint);
        }
        catch (Exception ex)
        {
            // Any exception from any mode ends here: it is logged as critical, shown to the user,
            // and the host is shut down with exit code -1.
            _logger.LogCritical(ex, "Application startup failed");
            MessageBox.Show(
                "QuavaNor DRARODEX could not start. See the diagnostic log for details.",
                "Startup error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            await ShutdownHostAsync(-1).ConfigureAwait(true);
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (!_shutdownCompleted)
            {
                // This runs only when no other path finished shutdown, for example when Shutdown
                // was called from elsewhere. It blocks until the shared shutdown task completes;
                // that task does not resume on the UI thread, so the wait cannot deadlock.
                ShutdownHostAsync(e.ApplicationExitCode).GetAwaiter().GetResult();
            }
        }
        finally
        {
            // Runs in finally so WPF's exit handling completes even if host shutdown throws.
            base.OnExit(e);
        }
    }

    /// <summary>
    /// The first close request is cancelled, the mini dashboard stopped and host shutdown awaited.
    /// The handler is then unhooked and Shutdown called, which closes the window. Requests arriving
    /// while shutdown is in flight are only cancelled.
    /// </summary>
    private async void OnMainWindowClosing(object? sender, CancelEventArgs args)
    {
        if (_shutdownCompleted)
        {
            return;
        }
        args.Cancel = true;
        if (_closeDeferralStarted)
        {
            return;
        }

        _closeDeferralStarted = true;
        (MainWindow as MainWindow)?.StopMiniDashboard();
        await ShutdownHostAsync(0).ConfigureAwait(true);
        _shutdownCompleted = true;
        if (MainWindow is not null)
        {
            MainWindow.Closing -= OnMainWindowClosing;
        }

        Shutdown();
    }

    private Task ShutdownHostAsync(int exitCode)
    {
        // Every caller runs on the UI thread, so ??= starts the core shutdown at most once and
        // hands every caller the same task.
        _shutdownTask ??= ShutdownHostCoreAsync(exitCode);
        return _shutdownTask;
    }

    private async Task ShutdownHostCoreAsync(int exitCode)
    {
        _logger.LogInformation("QuavaNor DRARODEX shutting down. ExitCode={ExitCode}", exitCode);
        try
        {
            // Stopping is bounded to five seconds, and failures are logged rather than thrown so
            // disposal still runs. ConfigureAwait(false) lets the rest continue off the UI thread,
            // which keeps OnExit's blocking wait from deadlocking.
            await _host.StopAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Host shutdown failed");
        }

        try
        {
            // Asynchronous disposal is preferred when the host supports it; otherwise the
            // synchronous Dispose is used.
            if (_host is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                _host.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Host disposal failed");
        }

        // Disposed on every exit path, so the log session's async buffer is flushed.
        _diagnostics.Dispose();
        // Set here as well because some paths, such as the startup failure handler, call Shutdown
        // without setting the flag themselves; without it OnExit would wait again.
        _shutdownCompleted = true;
    }

    /// <summary>
    /// Registers every service as a singleton. EthernetConnectionService is registered once as its
    /// concrete type, and each operation interface resolves through a factory to that same
    /// instance, so all of them share one connection.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services, DiagnosticLogSession diagnostics)
    {
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IEmergencyExceptionLog>(diagnostics);
        services.AddSingleton<UnhandledExceptionReporter>();
        services.AddSingleton<ILogFolderService>(new WindowsLogFolderService(diagnostics.LogDirectory));
        services.AddSingleton(AboutApplicationInformation.Create(typeof(App).Assembly));
        services.AddSingleton<IExternalLinkService, WindowsExternalLinkService>();
        services.AddSingleton<IClipboardService, WindowsClipboardService>();
        services.AddSingleton<IDiagnosticPackageDestinationService, WindowsDiagnosticPackageDestinationService>();
        services.AddSingleton<IDiagnosticSupportService>(new DiagnosticSupportService(diagnostics.LogDirectory));
        services.AddSingleton<QuavaNor.DraroDex.Transport.IUsbSerialConnectionFactory, WindowsUsbSerialConnectionFactory>();
        services.AddSingleton<IConfigurationDeviceSessionFactory, UsbConfigurationDeviceSessionFactory>();
        services.AddSingleton<IUsbPortAccessArbiter, UsbPortAccessArbiter>();
        // The delay is built on the registered TimeProvider, so delays and timestamps use the same
        // clock.
        services.AddSingleton<QuavaNor.DraroDex.Transport.IAsyncDelay>(serviceProvider =>
            new QuavaNor.DraroDex.Application.ApplicationDelay(serviceProvider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IUsbConfigurationWorkflow, UsbConfigurationWorkflow>();
        services.AddSingleton<IFirmwarePackageSelectionService, WindowsFirmwarePackageSelectionService>();
        services.AddSingleton<IFirmwareUpdateDialogService, MessageBoxFirmwareUpdateDialogService>();
        services.AddSingleton<IFirmwareTrustProvider, FirmwareTrustProvider>();
        services.AddSingleton<IFirmwareUpdaterLaunchProvider, FirmwareUpdaterLaunchProvider>();
        services.AddSingleton<IFirmwareUpdaterProcessClient, FirmwareUpdaterProcessClient>();
        services.AddSingleton<IFirmwareUpdateCoordinator, FirmwareUpdateCoordinator>();
        // Data files for power operations, settings and telemetry export are placed under the
        // current edition's data path.
        services.AddSingleton<IPowerOperationStore>(_ => new JsonFilePowerOperationStore(
            ApplicationEdition.Current.DataPath("power-operations.json")));
        services.AddSingleton<IOperationalDeviceClientFactory, TcpOperationalDeviceClientFactory>();
        services.AddSingleton<IApplicationSettingsStore>(serviceProvider =>
            new JsonApplicationSettingsStore(
                ApplicationEdition.Current.DataPath("settings.json"),
                serviceProvider.GetRequiredService<ILogger<JsonApplicationSettingsStore>>()));
        services.AddSingleton<EthernetConnectionService>();
        // Resolving the concrete registration instead of registering the type again keeps this
        // interface on the shared instance.
        services.AddSingleton<IEthernetConnectionService>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<ApplicationPowerLifecycle>();
        services.AddHostedService<WindowsPowerModeMonitor>();
        services.AddSingleton<IMountOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<IWeatherOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<IGpsPolicyOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<IDarkModeOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<IAutoSyncOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<IPowerOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<IPowerScheduleOperations>(serviceProvider =>
            serviceProvider.GetRequiredService<EthernetConnectionService>());
        // Both the feed and the weather chart session below take the connection through its
        // interface plus the shared clock.
        services.AddSingleton<IOperationalTelemetryFeed>(serviceProvider =>
            new OperationalTelemetryFeed(
                serviceProvider.GetRequiredService<IEthernetConnectionService>(),
                serviceProvider.GetRequiredService<TimeProvider>(),
                logger: serviceProvider.GetRequiredService<ILogger<OperationalTelemetryFeed>>()));
        // The default export settings derive from the edition's telemetry directory, and the
        // export settings store below receives them.
        services.AddSingleton(_ => OperationalTelemetryExportSettings.CreateDefault(
            ApplicationEdition.Current.TelemetryDirectory));
        services.AddSingleton<IOperationalTelemetryExportSettingsStore>(serviceProvider =>
            new JsonOperationalTelemetryExportSettingsStore(
                serviceProvider.GetRequiredService<OperationalTelemetryExportSettings>(),
                ApplicationEdition.Current.DataPath("telemetry-export-settings.json"),
                serviceProvider.GetRequiredService<ILogger<JsonOperationalTelemetryExportSettingsStore>>()));
        services.AddSingleton<OperationalTelemetryExportController>();
        services.AddSingleton<IWeatherChartSession>(serviceProvider =>
            new WeatherChartSession(
                serviceProvider.GetRequiredService<IEthernetConnectionService>(),
                serviceProvider.GetRequiredService<TimeProvider>(),
                logger: serviceProvider.GetRequiredService<ILogger<WeatherChartSession>>()));
        services.AddSingleton<IServicePortCatalog, WindowsServicePortCatalog>();
        services.AddSingleton<IPowerToggleDialogService, MessageBoxPowerToggleDialogService>();
        services.AddSingleton<IDataExportPlatformService, WindowsDataExportPlatformService>();
        services.AddSingleton<DataExportViewModel>();
        services.AddSingleton<ConfigViewModel>();
        services.AddSingleton<IMountDiagnosticGateway>(sp => sp.GetRequiredService<EthernetConnectionService>());
        services.AddSingleton<MountDiagnosticSession>();
        services.AddSingleton<IMountReportSaveService, MountReportSaveService>();
        services.AddSingleton<IUiDispatcher, UiDispatcher>();
        services.AddSingleton<MountDiagnosticsViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<PowerScheduleViewModel>();
        services.AddSingleton<ChartsViewModel>();
        services.AddSingleton<AboutViewModel>();
        services.AddSingleton<IAscomPlatformGateway, WindowsAscomPlatformGateway>();
        services.AddSingleton<IAscomWeatherSetup, AscomWeatherSetup>();
        // A single shared HttpClient that does not follow redirects and bypasses any proxy.
        // Connecting is limited to 3 seconds and each whole request to 8 seconds.
        services.AddSingleton(_ => new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(3)
        }) { Timeout = TimeSpan.FromSeconds(8) });
        services.AddSingleton<IAlpacaWeatherProbe, AlpacaWeatherProbe>();
        services.AddSingleton<AscomSetupViewModel>();
        // The main window is a singleton resolved once during full startup.
        services.AddSingleton<MainWindow>();
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Reports three sources of unhandled exceptions: the UI dispatcher, the application domain
        // and unobserved tasks.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Handled is left unset, so after reporting the exception continues to WPF's default
        // handling.
        _exceptionReporter.ReportDispatcher(e.Exception);
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // IsTerminating is passed through so the reporter knows whether the process is ending.
        _exceptionReporter.ReportAppDomain(e.ExceptionObject, e.IsTerminating);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        _exceptionReporter.ReportUnobservedTask(e.Exception);
        // Marks the task exception observed after it has been reported.
        e.SetObserved();
    }
}
