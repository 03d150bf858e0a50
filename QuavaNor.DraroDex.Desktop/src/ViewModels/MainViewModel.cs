/*
 * Turns the device connection's status and latest snapshot into text, flags and tones for the
 * desktop status bar, dashboard and power panel, and runs the mount power-pulse command. Almost
 * every property is computed fresh on each read; most device-derived values are gated by the
 * per-section freshness checks near the end and show placeholders such as "—" or "Unavailable"
 * otherwise. Connection and snapshot events are marshalled onto the UI context captured at
 * construction, update the cached UTC session state, then raise change notifications for the whole
 * property set. A one-shot timer, re-armed near each second boundary, refreshes the clock texts.
 * The power toggle confirms with the user, sends the pulse, may retry once, and then polls the
 * mount until its pulse cooldown ends.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using Microsoft.Extensions.Logging;
namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>
/// Readers must re-read every property after a change notification, because nothing except the UTC
/// session state and the power-toggle state is cached. Disposal cancels in-flight power operations
/// and detaches all event handlers.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private readonly IEthernetConnectionService _ethernetConnection;
    private readonly IMountOperations _mountOperations;
    private readonly IPowerOperations _powerOperations;
    private readonly IPowerToggleDialogService _powerToggleDialogs;
    private readonly ILogger<MainViewModel> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Kept for the view model's lifetime; each snapshot or status update feeds it through Observe,
    /// and the returned state is stored in _utcSessionState.
    /// </summary>
    private readonly UtcSynchronizationSession _utcSynchronizationSession = new();
    /// <summary>
    /// One-shot timer whose callback only posts work to the UI context; each run re-arms it through
    /// ScheduleUtcDisplayTimer.
    /// </summary>
    private readonly Timer _utcDisplayTimer;
    /// <summary>
    /// Token source passed to the power pulse and cooldown polling, so disposal can stop them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Captured by the field initializer, so it is the context of the thread that constructs the
    /// view model. When it is null, PostToUi runs actions on whatever thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Volatile because it is set in DisposeAsync and read by timer callbacks that may already be
    /// queued on the UI context.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Replaced, not mutated, by UpdateUtcSynchronizationSession; it starts as NotSynchronized
    /// until the first fresh configuration arrives.
    /// </summary>
    private UtcSynchronizationSessionState _utcSessionState = new(UtcSynchronizationSessionStatus.NotSynchronized);
    /// <summary>
    /// True only while the pulse request itself is in flight; it is cleared before the cooldown
    /// polling begins.
    /// </summary>
    private bool _powerToggleBusy;
    /// <summary>
    /// An empty string means "no operation message", and PowerToggleStatusText then falls back to
    /// the live pulse state from FormatPulseStatus.
    /// </summary>
    private string _powerToggleStatus = string.Empty;

    public MainViewModel(
        ConfigViewModel config,
        IEthernetConnectionService ethernetConnection,
        IMountOperations mountOperations,
        IPowerOperations powerOperations,
        IPowerToggleDialogService powerToggleDialogs,
        ILogger<MainViewModel> logger,
        TimeProvider? timeProvider = null)
    {
        Config = config;
        _ethernetConnection = ethernetConnection;
        _mountOperations = mountOperations;
        _powerOperations = powerOperations;
        _powerToggleDialogs = powerToggleDialogs;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The command's can-execute reads CanToggleMountPower, which is only re-evaluated when
        // RaiseCanExecuteChanged is called. SetPowerToggleBusy and RaiseOperationalProperties both
        // call it.
        PowerToggleCommand = new AsyncCommand(ExecutePowerToggleAsync, () => CanToggleMountPower);
        // Created with infinite due time and period, so it never fires until
        // ScheduleUtcDisplayTimer arms it. The callback runs on a thread-pool thread, hence
        // PostToUi.
        _utcDisplayTimer = new Timer(_ => PostToUi(OnUtcDisplayTimer), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Config.PropertyChanged += OnConfigPropertyChanged;
        _ethernetConnection.StatusChanged += OnEthernetStatusChanged;
        _ethernetConnection.SnapshotChanged += OnSnapshotChanged;
        // Arms the first tick immediately so the clock texts refresh even before any snapshot
        // arrives.
        ScheduleUtcDisplayTimer();
    }

    public ConfigViewModel Config { get; }
    public AsyncCommand PowerToggleCommand { get; }
    /// <summary>
    /// Builds a new presentation object on every read, with tone rules evaluated in order; for
    /// example, a Failed connection that is neither connected nor pending gets the Warning tone.
    /// The endpoint and error are joined by a newline and trimmed, so an empty error leaves only
    /// the endpoint. The synchronized-at time is only filled when configuration is fresh and the
    /// mount link is usable, matching the UTC status text.
    /// </summary>
    public MiniDashboardPresentation MiniDashboard => new(
        new MiniStatus(
            QuavaNorConnectionText,
            IsStatusBarConnected ? MiniStatusTone.Success : IsStatusBarPending ? MiniStatusTone.Pending : _ethernetConnection.Status.State == EthernetConnectionState.Failed ? MiniStatusTone.Warning : MiniStatusTone.Neutral),
        $"{_ethernetConnection.Status.Endpoint}\n{_ethernetConnection.Status.Error}".Trim(),
        new MiniStatus(
            MountPowerText,
            IsMountOn ? MiniStatusTone.Success : IsMountExplicitlyOff ? MiniStatusTone.Warning : MiniStatusTone.Neutral),
        MountPowerDetailText,
        new MiniStatus(
            UtcSyncStatusText,
            IsUtcSynchronized ? MiniStatusTone.Success : IsUtcSyncPending ? MiniStatusTone.Pending : UtcSyncStatusText == "Failed" ? MiniStatusTone.Warning : MiniStatusTone.Neutral),
        new MiniStatus(
            WeatherSyncStatusText,
            IsWeatherSyncActive ? MiniStatusTone.Success :
            IsWeatherSyncPending || WeatherSyncStatusText == "Result unknown" ? MiniStatusTone.Pending :
            WeatherSyncStatusText == "Failed" ? MiniStatusTone.Warning : MiniStatusTone.Neutral),
        WeatherTemperatureText,
        WeatherHumidityText,
        WeatherDewPointText,
        $"Current sensor readings · {WeatherSensorText}")
    {
        UtcSynchronizedAt = IsOperationalConfigurationFresh && !IsUtcSyncUnavailableByMount
            ? ParseSynchronizationUtc(_utcSessionState.SynchronizedAtUnixSeconds)
            : null,
    };

    /// <summary>
    /// Any state not listed, including the default enum value, shows "DISCONNECTED".
    /// </summary>
    public string StatusBarConnectionState => _ethernetConnection.Status.State switch
    {
        EthernetConnectionState.Connecting => "CONNECTING",
        EthernetConnectionState.Connected => "CONNECTED",
        EthernetConnectionState.Reconnecting => "RECONNECTING",
        EthernetConnectionState.Failed => "FAILED",
        _ => "DISCONNECTED",
    };

    public string StatusBarConnectionTarget => $"· {_ethernetConnection.Status.Endpoint}";

    /// <summary>
    /// Reflects the Config view model's connection flag, not the Ethernet connection state.
    /// </summary>
    public string StatusBarMode => Config.IsConnected ? "SERVICE" : "NORMAL";

    /// <summary>
    /// Recomputed from the current snapshot on every read; StatusBarOffsets and the two offset
    /// flags each call it again.
    /// </summary>
    public WeatherOffsetStatus WeatherOffsetsStatus => WeatherOffsetStatusCalculator.FromSnapshot(_ethernetConnection.Snapshot);

    public string StatusBarOffsets => WeatherOffsetsStatus switch
    {
        WeatherOffsetStatus.Active => "ON",
        WeatherOffsetStatus.Inactive => "OFF",
        _ => "—",
    };


    /// <summary>
    /// Passes DeviceSnapshot.Empty whenever the Ethernet link is not Connected, so the schedule
    /// indicator cannot show values from an older snapshot.
    /// </summary>
    private PowerScheduleStatusPresentation PowerSchedulePresentation =>
        PowerScheduleStatusPresentation.FromSnapshot(_ethernetConnection.Status.State == EthernetConnectionState.Connected
            ? _ethernetConnection.Snapshot
            : DeviceSnapshot.Empty);

    public string StatusBarSchedule => PowerSchedulePresentation.IndicatorText;
    public string PowerScheduleQuickText => PowerSchedulePresentation.QuickSettingsText;
    public string PowerScheduleToolTip => PowerSchedulePresentation.ToolTipText;
    public bool IsPowerScheduleAvailable => PowerSchedulePresentation.State != PowerScheduleIndicatorState.Unavailable;
    public bool IsPowerScheduleActive => PowerSchedulePresentation.State == PowerScheduleIndicatorState.On;
    public bool IsPowerScheduleWarning => PowerSchedulePresentation.State == PowerScheduleIndicatorState.Waiting;
    public bool IsPowerScheduleFault => PowerSchedulePresentation.State == PowerScheduleIndicatorState.Fault;

    /// <summary>
    /// Only the two listed time-sync modes count as a known correction policy; any other or missing
    /// mode makes the status bar show "—".
    /// </summary>
    public bool IsUtcCorrectionAvailable => IsOperationalConfigurationFresh &&
        AutoSync?.TimeSyncMode.KnownValue is "STATIONARY_FULL" or "TRACKING_FINE_ALLOWED";
    public bool IsUtcFineCorrectionAllowed => IsUtcCorrectionAvailable &&
        AutoSync?.TimeSyncMode.KnownValue == "TRACKING_FINE_ALLOWED";
    /// <summary>
    /// True in STATIONARY_FULL mode, where fine correction is not permitted.
    /// </summary>
    public bool IsUtcCorrectionBlocked => IsUtcCorrectionAvailable && !IsUtcFineCorrectionAllowed;

    public string StatusBarUtcCorrection => IsUtcCorrectionAvailable
        ? (IsUtcFineCorrectionAllowed ? "FINE" : "BLOCKED")
        : "—";

    public bool AreWeatherOffsetsActive => WeatherOffsetsStatus == WeatherOffsetStatus.Active;
    public bool AreWeatherOffsetsAvailable => WeatherOffsetsStatus != WeatherOffsetStatus.Unknown;

    public bool IsServiceMode => Config.IsConnected;
    public bool IsStatusBarConnected => _ethernetConnection.Status.State == EthernetConnectionState.Connected;
    public bool IsStatusBarPending => _ethernetConnection.Status.State is EthernetConnectionState.Connecting or EthernetConnectionState.Reconnecting;
    public string QuavaNorConnectionText => _ethernetConnection.Status.State switch
    {
        EthernetConnectionState.Connecting => "Connecting",
        EthernetConnectionState.Connected => "Connected",
        EthernetConnectionState.Reconnecting => "Reconnecting",
        EthernetConnectionState.Failed => "Failed",
        _ => "Disconnected",
    };

    /// <summary>
    /// Only the link value from a Connected session is read; "UP" and "DOWN" map to text, and any
    /// other value, or a missing network section, gives "Unknown".
    /// </summary>
    public string EthernetLinkText => _ethernetConnection.Status.State == EthernetConnectionState.Connected
        ? _ethernetConnection.Snapshot.Network?.Value?.Link.KnownValue switch
        {
            "UP" => "Connected",
            "DOWN" => "Down",
            _ => "Unknown",
        }
        : "Unavailable";

    public bool IsEthernetLinkUp => _ethernetConnection.Status.State == EthernetConnectionState.Connected &&
        _ethernetConnection.Snapshot.Network?.Value?.Link.KnownValue == "UP";

    /// <summary>
    /// These accessors read straight from the live snapshot each time and may return null at any
    /// level; they do not check freshness themselves.
    /// </summary>
    private SnapshotValue<GpsState>? GpsSnapshot => _ethernetConnection.Snapshot.Gps;
    private GpsState? Gps => GpsSnapshot?.Value;
    private SnapshotValue<ConfigurationState>? ConfigurationSnapshot => _ethernetConnection.Snapshot.Configuration;
    private SnapshotValue<MountState>? MountSnapshot => _ethernetConnection.Snapshot.Mount;
    private SnapshotValue<WeatherState>? WeatherSnapshot => _ethernetConnection.Snapshot.Weather;
    private WeatherState? Weather => WeatherSnapshot?.Value;
    private AutoSyncConfigurationState? AutoSync => ConfigurationSnapshot?.Value?.AutoSync;
    private LocationSynchronizationState? LocationSynchronization => MountSnapshot?.Value?.LocationSynchronization;

    /// <summary>
    /// Requires both the TCP flag and the transport state CONNECTED; either one alone is treated as
    /// not connected.
    /// </summary>
    public bool IsMountLinkConnected =>
        IsOperationalMountFresh && MountSnapshot?.Value?.Transport.TcpConnected == true &&
        MountSnapshot.Value.Transport.State.KnownValue == "CONNECTED";

    public bool IsMountLinkPending => IsOperationalMountFresh &&
        MountSnapshot?.Value?.Transport.State.KnownValue is "OPENING" or "CONNECTING" or "CLOSING" or "BACKOFF";

    /// <summary>
    /// Arms are tried in order. A CONNECTED state whose TcpConnected is not true skips the first
    /// arm, matches no other, and falls to the default, which shows the raw state value, so the
    /// text reads "CONNECTED" in capitals.
    /// </summary>
    public string MountLinkText => IsOperationalMountFresh
        ? MountSnapshot?.Value?.Transport.State.KnownValue switch
        {
            "CONNECTED" when MountSnapshot.Value.Transport.TcpConnected == true => "Connected",
            "OPENING" or "CONNECTING" => "Connecting",
            "CLOSING" => "Disconnecting",
            "BACKOFF" => "Retrying",
            "DISABLED" => "Disabled",
            "DISCONNECTED" => "Disconnected",
            _ => MountSnapshot?.Value?.Transport.State.RawValue ?? "Unknown",
        }
        : "Unavailable";

    public bool IsWeatherSensorConnected => IsOperationalWeatherFresh &&
        Weather?.State.KnownValue == "FRESH" && Weather.SampleValid == true;

    /// <summary>
    /// A FRESH state with an invalid sample misses the first arm and reaches the default, which
    /// prints "Invalid sample"; an unrecognised state prints its raw value.
    /// </summary>
    public string WeatherSensorText => IsOperationalWeatherFresh
        ? Weather?.State.KnownValue switch
        {
            "FRESH" when Weather.SampleValid == true => "Connected",
            "STALE" => "Stale",
            "UNAVAILABLE" => "Unavailable",
            "INVALID" => "Invalid",
            _ => Weather?.SampleValid == false ? "Invalid sample" : Weather?.State.RawValue ?? "Unknown",
        }
        : "Unavailable";

    public bool IsGpsHealthy => IsOperationalGpsFresh && Gps?.State.KnownValue == "UART_ACTIVE";
    /// <summary>
    /// A LOCKED PPS only counts when the GPS time is also valid.
    /// </summary>
    public bool IsPpsLocked => IsOperationalGpsFresh &&
        Gps?.PpsState.KnownValue == "LOCKED" && Gps.TimeValid == true;
    public bool IsPpsLocking => IsOperationalGpsFresh && Gps?.PpsState.KnownValue == "LOCKING";
    public bool IsGpsBatteryOk => IsOperationalGpsFresh && Gps?.BackupBattery.State.KnownValue == "OK";

    public string GpsSensorText => IsOperationalGpsFresh
        ? Gps?.State.KnownValue switch
        {
            "UART_ACTIVE" => "Connected",
            "UART_STALE" => "Stale",
            "NO_DATA" => "No data",
            _ => Gps?.State.RawValue ?? "Unknown",
        }
        : "Unavailable";

    /// <summary>
    /// Matches on the raw value, unlike the sibling switches. A raw "LOCKED" without valid GPS time
    /// reaches the default arm and prints "LOCKED" as received.
    /// </summary>
    public string PpsSignalText => IsOperationalGpsFresh
        ? Gps?.PpsState.RawValue switch
        {
            "LOCKED" when Gps.TimeValid == true => "Locked",
            "LOCKING" => "Locking",
            "UNMATCHED" => "Unmatched",
            "STALE" => "Stale",
            "ABSENT" => "Absent",
            _ => Gps?.PpsState.RawValue ?? "Unknown",
        }
        : "Unavailable";

    /// <summary>
    /// GpsUtcText and the two reference clocks below are also refreshed by the display timer, not
    /// only by snapshot changes.
    /// </summary>
    public string GpsUtcText => IsOperationalGpsFresh ? FormatGpsUtc() : "—";
    public string CurrentUtcReferenceText => _timeProvider.GetUtcNow().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    public string CurrentLocalReferenceText => $"Local {_timeProvider.GetLocalNow():HH:mm:ss zzz}";
    /// <summary>
    /// The 90 and 180 limits bound the accepted absolute latitude and longitude; out-of-range
    /// values show "No data".
    /// </summary>
    public string GpsLatitudeText => FormatCoordinate(Gps?.LatitudeDegrees, GeographicCoordinateFormatter.FormatLatitude, 90d);
    public string GpsLongitudeText => FormatCoordinate(Gps?.LongitudeDegrees, GeographicCoordinateFormatter.FormatLongitude, 180d);

    public string GpsElevationText => FormatElevation();
    public string GpsSatellitesText => FormatSatellites();
    /// <summary>
    /// The age arrives in microseconds and is shown in milliseconds; for example, 12345 µs becomes
    /// "12.3 ms". A fresh GPS section without an age shows "No data", while stale GPS shows "—".
    /// </summary>
    public string GpsPpsAgeText => IsOperationalGpsFresh && Gps?.PpsAgeUsAtSnapshot is { } age
        ? (age / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " ms"
        : IsOperationalGpsFresh ? "No data" : "—";

    /// <summary>
    /// Scores are clamped to 0..5 stars by BuildGpsQualityStars.
    /// </summary>
    public string GpsQualityStars => IsOperationalGpsFresh && Gps?.QualityScore is { } score
        ? BuildGpsQualityStars(score)
        : "—";

    public string GpsBatteryText => IsOperationalGpsFresh
        ? Gps?.BackupBattery.State.KnownValue switch
        {
            "OK" => "OK",
            "LOW" => "LOW",
            _ => "—",
        }
        : "—";

    /// <summary>
    /// These values are shown only while IsWeatherSensorConnected holds, which means a fresh
    /// section, a FRESH state and a valid sample.
    /// </summary>
    public string WeatherTemperatureText => FormatWeatherValue(Weather?.TemperatureCelsius, "°C");
    public string WeatherPressureText => FormatWeatherValue(Weather?.PressureHpa, "hPa");
    public string WeatherHumidityText => FormatWeatherValue(Weather?.HumidityPercent, "%");
    /// <summary>
    /// Example: 20.0 °C at 50 % humidity gives a dew point of about 9.3 °C; see CalculateDewPoint.
    /// </summary>
    public string WeatherDewPointText => TryGetWeatherValues(out var temperature, out var humidity)
        ? CalculateDewPoint(temperature, humidity).ToString("0.0", CultureInfo.InvariantCulture) + " °C"
        : "—";
    /// <summary>
    /// The gap between air temperature and dew point; for 20.0 °C and 50 % it is 20.0 − 9.26, shown
    /// as "10.7 °C".
    /// </summary>
    public string WeatherDewMarginText => TryGetWeatherValues(out var temperature, out var humidity)
        ? (temperature - CalculateDewPoint(temperature, humidity)).ToString("0.0", CultureInfo.InvariantCulture) + " °C"
        : "—";
    /// <summary>
    /// AgeMs is converted to seconds with one decimal, so 4200 ms is shown as "4.2 s".
    /// </summary>
    public string WeatherSampleAgeText => IsOperationalWeatherFresh && IsWeatherSensorConnected && Weather?.AgeMs is { } age
        ? (age / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s"
        : "—";

    /// <summary>
    /// The UTC flags read the cached session state, so they change only after
    /// UpdateUtcSynchronizationSession runs on a status or snapshot event. They are forced false
    /// whenever the mount is off, stale or unlinked.
    /// </summary>
    public bool IsUtcSynchronized => IsOperationalConfigurationFresh && !IsUtcSyncUnavailableByMount &&
        _utcSessionState.Status == UtcSynchronizationSessionStatus.Synchronized;
    /// <summary>
    /// WaitingForGps and Waiting both count as pending, alongside Synchronizing.
    /// </summary>
    public bool IsUtcSyncPending => IsOperationalConfigurationFresh && !IsUtcSyncUnavailableByMount && _utcSessionState.Status is
        UtcSynchronizationSessionStatus.Waiting or
        UtcSynchronizationSessionStatus.WaitingForGps or
        UtcSynchronizationSessionStatus.Synchronizing;
    private LocationSynchronizationPresentation LocationPresentation =>
        LocationSynchronizationPresentation.FromState(LocationSynchronization);
    /// <summary>
    /// Location flags require a fresh mount that is not explicitly off and whose link is connected
    /// before the presentation's own flags are used.
    /// </summary>
    public bool IsLocationSynchronized => IsOperationalMountFresh && !IsMountExplicitlyOff && IsMountLinkConnected &&
        LocationPresentation.IsSynchronized;
    public bool IsLocationSyncPending => IsOperationalMountFresh && !IsMountExplicitlyOff && IsMountLinkConnected &&
        LocationPresentation.IsPending;
    public bool IsMountOn => IsOperationalMountFresh && MountSnapshot?.Value?.PowerState.KnownValue == "ON";
    public bool IsMountExplicitlyOff => IsOperationalMountFresh && MountSnapshot?.Value?.PowerState.KnownValue == "OFF";
    /// <summary>
    /// True when mount data is stale or missing, the mount is explicitly off, or its link is down.
    /// Any of these hides the UTC session status behind "Unavailable".
    /// </summary>
    private bool IsUtcSyncUnavailableByMount => !IsOperationalMountFresh || IsMountExplicitlyOff || !IsMountLinkConnected;
    public string MountPowerText => IsMountOn ? "ON" : IsMountExplicitlyOff ? "OFF" : "—";
    /// <summary>
    /// An empty string is returned when the power state is known, so there is no detail line for ON
    /// or OFF.
    /// </summary>
    public string MountPowerDetailText => !IsOperationalMountFresh
        ? "Power state unavailable"
        : IsMountOn || IsMountExplicitlyOff ? string.Empty : "Power state unknown";
    /// <summary>
    /// Every condition must hold: no pulse in flight, fresh mount data with a known ON or OFF power
    /// state, pulse state READY, fresh device info, and a POWER_TOGGLE capability matched with an
    /// ordinal, case-sensitive comparison.
    /// </summary>
    public bool CanToggleMountPower => !_powerToggleBusy && IsOperationalMountFresh &&
        MountSnapshot?.Value?.PowerState.KnownValue is "ON" or "OFF" &&
        MountSnapshot.Value.Pulse.State.KnownValue == "READY" &&
        _ethernetConnection.Snapshot.DeviceInfo?.Quality == DataQuality.Fresh &&
        _ethernetConnection.Snapshot.DeviceInfo.Value
            ?.Capabilities.Contains("POWER_TOGGLE", StringComparer.Ordinal) == true;
    /// <summary>
    /// Checks run in this order: busy first, then unknown power, then the pulse state. For example,
    /// COOLDOWN with 1500 ms remaining shows "Cooling down… 2 s", and READY shows the action
    /// opposite to the current power state.
    /// </summary>
    public string MountPowerButtonText => _powerToggleBusy
        ? "Switching…"
        : !IsMountOn && !IsMountExplicitlyOff
            ? "Power unavailable"
            : MountSnapshot?.Value?.Pulse.State.KnownValue switch
            {
                "ACTIVE" => "Pulse active…",
                "COOLDOWN" when MountSnapshot.Value.Pulse.CooldownRemainingMs is { } remaining =>
                    $"Cooling down… {FormatRemainingSeconds(remaining)} s",
                "COOLDOWN" => "Cooling down…",
                "BOOT_INHIBIT" => "Starting…",
                _ => IsMountOn ? "Turn OFF" : "Turn ON",
            };

    /// <summary>
    /// A stored operation message wins over the live pulse state until it is cleared to empty.
    /// </summary>
    public string PowerToggleStatusText => string.IsNullOrEmpty(_powerToggleStatus)
        ? FormatPulseStatus()
        : _powerToggleStatus;
    /// <summary>
    /// Produces "Controller {variant}", then adds " · Model {name}" when the model has a known
    /// display name and " · firmware {value}" when firmware is reported.
    /// </summary>
    public string MountControllerText
    {
        get
        {
            // Stale or missing mount data and an unknown variant both give the same placeholder.
            if (!IsOperationalMountFresh)
            {
                return "Controller —";
            }

            var state = MountSnapshot?.Value;
            var variant = state?.Variant.KnownValue;
            var firmware = state?.Probe.MountFirmware;
            if (variant is null)
            {
                return "Controller —";
            }

            var model = MountModelNames.GetKnownDisplayName(state?.Probe.MountModel);
            var identity = model is null
                ? $"Controller {variant}"
                : $"Controller {variant} · Model {model}";
            return firmware is null ? identity : identity + " · firmware " + firmware;
        }
    }
    public bool IsAutoSyncEnabled => IsOperationalConfigurationFresh && AutoSync?.Enabled == true;
    public bool IsDarkModeEnabled => IsOperationalConfigurationFresh && ConfigurationSnapshot?.Value?.DarkMode == true;
    /// <summary>
    /// Availability only needs the dark-mode value to be present; its value decides ON or OFF in
    /// StatusBarDarkMode.
    /// </summary>
    public bool IsDarkModeAvailable => IsOperationalConfigurationFresh && ConfigurationSnapshot?.Value?.DarkMode is not null;
    public string StatusBarDarkMode => IsDarkModeAvailable ? (IsDarkModeEnabled ? "ON" : "OFF") : "—";
    /// <summary>
    /// Waiting and WaitingForGps share one label; UtcSyncDetailText tells them apart.
    /// </summary>
    public string UtcSyncStatusText => !IsOperationalConfigurationFresh
        ? "Unavailable"
        : IsUtcSyncUnavailableByMount ? "Unavailable" : _utcSessionState.Status switch
        {
            UtcSynchronizationSessionStatus.NotSynchronized => "Not synchronized",
            UtcSynchronizationSessionStatus.Waiting => "Waiting…",
            UtcSynchronizationSessionStatus.WaitingForGps => "Waiting…",
            UtcSynchronizationSessionStatus.Synchronizing => "Synchronizing…",
            UtcSynchronizationSessionStatus.Synchronized => "Synchronized",
            UtcSynchronizationSessionStatus.Failed => "Failed",
            _ => "Not synchronized",
        };
    public string UtcSyncDetailText => FormatUtcSessionDetail();
    public string LocationSyncStatusText =>
        IsOperationalMountFresh && !IsMountExplicitlyOff && IsMountLinkConnected
            ? LocationPresentation.Text
            : "Unavailable";
    /// <summary>
    /// Stale mount data gives an empty detail here, while the status line above shows
    /// "Unavailable".
    /// </summary>
    public string LocationSyncDetailText =>
        IsOperationalMountFresh
            ? IsMountExplicitlyOff
                ? "Mount off"
                : IsMountLinkConnected ? LocationPresentation.Detail : FormatMountLinkUnavailableDetail()
            : string.Empty;

    /// <summary>
    /// The delivery status is computed from the whole snapshot plus whether the Ethernet link is
    /// Connected. Each of the four properties below rebuilds it on read.
    /// </summary>
    private WeatherDeliveryPresentation CurrentWeatherDeliveryPresentation =>
        WeatherDeliveryPresentation.FromStatus(WeatherDeliveryStatusCalculator.FromSnapshot(
            _ethernetConnection.Snapshot,
            _ethernetConnection.Status.State == EthernetConnectionState.Connected));

    public string WeatherSyncStatusText
        => CurrentWeatherDeliveryPresentation.Text;
    public bool IsWeatherSyncActive
        => CurrentWeatherDeliveryPresentation.IsActive;
    public bool IsWeatherSyncPending
        => CurrentWeatherDeliveryPresentation.IsPending;
    public bool IsWeatherSyncReady
        => CurrentWeatherDeliveryPresentation.IsReady;

    /// <summary>
    /// The interval text is fixed and is not read from the device.
    /// </summary>
    public string WeatherSyncDetailText => IsOperationalWeatherFresh
        ? Weather?.SampleValid == true ? "5 s interval" : "Weather invalid"
        : "No weather data";
    /// <summary>
    /// The status and detail switches map the same three modes; any other mode is "Unknown" or
    /// "Unavailable" respectively.
    /// </summary>
    public string RefractionStatusText => IsOperationalMountFresh
        ? MountSnapshot?.Value?.Refraction.Mode.KnownValue switch
        {
            "DISABLED" => "Disabled",
            "WHEN_NOT_TRACKING" => "When idle",
            "CONTINUOUS_15S_FILTER" => "Continuous",
            _ => "Unknown",
        }
        : "Unavailable";
    /// <summary>
    /// True only for the three modes that the text switches recognise.
    /// </summary>
    public bool IsRefractionStatusConfirmed => IsOperationalMountFresh &&
        MountSnapshot?.Value?.Refraction.Mode.KnownValue is "DISABLED" or "WHEN_NOT_TRACKING" or "CONTINUOUS_15S_FILTER";
    public string RefractionDetailText => IsOperationalMountFresh
        ? MountSnapshot?.Value?.Refraction.Mode.KnownValue switch
        {
            "DISABLED" => "Off",
            "WHEN_NOT_TRACKING" => "When idle",
            "CONTINUOUS_15S_FILTER" => "15 s filter",
            _ => "Unavailable",
        }
        : "No mount data";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only the Config view model needs async start-up; this view model's state comes from events.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return Config.InitializeAsync(cancellationToken);
    }

    /// <summary>
    /// Nothing here awaits; the method completes synchronously and returns a completed task.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Set first so that timer callbacks already queued on the UI context return without
        // touching the disposed timer.
        _disposed = true;
        // Cancels any in-flight pulse request or cooldown polling before the token source is
        // disposed further down.
        _lifetime.Cancel();
        _utcDisplayTimer.Dispose();
        Config.PropertyChanged -= OnConfigPropertyChanged;
        _ethernetConnection.StatusChanged -= OnEthernetStatusChanged;
        _ethernetConnection.SnapshotChanged -= OnSnapshotChanged;
        _lifetime.Dispose();
        await ValueTask.CompletedTask;
    }

    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the two Config properties that feed the status bar mode cause a refresh; this
        // handler is not routed through PostToUi.
        if (args.PropertyName is nameof(ConfigViewModel.IsConnected) or nameof(ConfigViewModel.ConnectedServicePort))
        {
            RaiseStatusBarProperties();
        }
    }

    private void OnEthernetStatusChanged(object? sender, EthernetConnectionStatusChangedEventArgs args)
    {
        // The status event may be raised on a non-UI thread, so the refresh is posted to the
        // captured UI context.
        PostToUi(RaiseStatusBarProperties);
    }

    private void OnSnapshotChanged(object? sender, DeviceSnapshot snapshot)
    {
        // Only the operational set is raised here; connection-state text is refreshed by status
        // events.
        PostToUi(() =>
        {
            // Must run before the notifications, because the UTC properties read the cached
            // session state rather than the snapshot.
            UpdateUtcSynchronizationSession();
            RaiseOperationalProperties();
        });
    }

    private void RaiseStatusBarProperties()
    {
        // Updated first so the UTC properties raised by RaiseOperationalProperties read the new
        // session state, for example a reset to NotSynchronized after a disconnect.
        UpdateUtcSynchronizationSession();
        OnPropertyChanged(nameof(StatusBarConnectionState));
        OnPropertyChanged(nameof(StatusBarConnectionTarget));
        OnPropertyChanged(nameof(StatusBarMode));
        OnPropertyChanged(nameof(IsServiceMode));
        OnPropertyChanged(nameof(IsStatusBarConnected));
        OnPropertyChanged(nameof(IsStatusBarPending));
        RaiseOperationalProperties();
    }

    /// <summary>
    /// Raises a change for every snapshot-derived property, because none of them are cached; a new
    /// property bound in the UI must be added here or it will not refresh.
    /// </summary>
    private void RaiseOperationalProperties()
    {
        OnPropertyChanged(nameof(QuavaNorConnectionText));
        OnPropertyChanged(nameof(EthernetLinkText));
        OnPropertyChanged(nameof(IsEthernetLinkUp));
        OnPropertyChanged(nameof(MountLinkText));
        OnPropertyChanged(nameof(IsMountLinkConnected));
        OnPropertyChanged(nameof(IsMountLinkPending));
        OnPropertyChanged(nameof(WeatherSensorText));
        OnPropertyChanged(nameof(IsWeatherSensorConnected));
        OnPropertyChanged(nameof(WeatherOffsetsStatus));
        OnPropertyChanged(nameof(StatusBarOffsets));
        OnPropertyChanged(nameof(AreWeatherOffsetsActive));
        OnPropertyChanged(nameof(AreWeatherOffsetsAvailable));
        OnPropertyChanged(nameof(StatusBarSchedule));
        OnPropertyChanged(nameof(PowerScheduleQuickText));
        OnPropertyChanged(nameof(PowerScheduleToolTip));
        OnPropertyChanged(nameof(IsPowerScheduleAvailable));
        OnPropertyChanged(nameof(IsPowerScheduleActive));
        OnPropertyChanged(nameof(IsPowerScheduleWarning));
        OnPropertyChanged(nameof(IsPowerScheduleFault));
        OnPropertyChanged(nameof(IsUtcCorrectionAvailable));
        OnPropertyChanged(nameof(IsUtcFineCorrectionAllowed));
        OnPropertyChanged(nameof(IsUtcCorrectionBlocked));
        OnPropertyChanged(nameof(StatusBarUtcCorrection));
        OnPropertyChanged(nameof(IsGpsHealthy));
        OnPropertyChanged(nameof(IsPpsLocked));
        OnPropertyChanged(nameof(IsPpsLocking));
        OnPropertyChanged(nameof(IsGpsBatteryOk));
        OnPropertyChanged(nameof(GpsSensorText));
        OnPropertyChanged(nameof(PpsSignalText));
        OnPropertyChanged(nameof(GpsUtcText));
        OnPropertyChanged(nameof(GpsLatitudeText));
        OnPropertyChanged(nameof(GpsLongitudeText));
        OnPropertyChanged(nameof(GpsElevationText));
        OnPropertyChanged(nameof(GpsSatellitesText));
        OnPropertyChanged(nameof(GpsPpsAgeText));
        OnPropertyChanged(nameof(GpsQualityStars));
        OnPropertyChanged(nameof(GpsBatteryText));
        OnPropertyChanged(nameof(WeatherTemperatureText));
        OnPropertyChanged(nameof(WeatherPressureText));
        OnPropertyChanged(nameof(WeatherHumidityText));
        OnPropertyChanged(nameof(WeatherDewPointText));
        OnPropertyChanged(nameof(WeatherDewMarginText));
        OnPropertyChanged(nameof(WeatherSampleAgeText));
        OnPropertyChanged(nameof(IsUtcSynchronized));
        OnPropertyChanged(nameof(IsUtcSyncPending));
        OnPropertyChanged(nameof(IsLocationSynchronized));
        OnPropertyChanged(nameof(IsLocationSyncPending));
        OnPropertyChanged(nameof(IsMountOn));
        OnPropertyChanged(nameof(IsMountExplicitlyOff));
        OnPropertyChanged(nameof(MountPowerText));
        OnPropertyChanged(nameof(MountPowerDetailText));
        OnPropertyChanged(nameof(CanToggleMountPower));
        OnPropertyChanged(nameof(MountPowerButtonText));
        OnPropertyChanged(nameof(PowerToggleStatusText));
        OnPropertyChanged(nameof(MountControllerText));
        OnPropertyChanged(nameof(IsAutoSyncEnabled));
        OnPropertyChanged(nameof(IsDarkModeEnabled));
        OnPropertyChanged(nameof(IsDarkModeAvailable));
        OnPropertyChanged(nameof(StatusBarDarkMode));
        OnPropertyChanged(nameof(UtcSyncStatusText));
        OnPropertyChanged(nameof(UtcSyncDetailText));
        OnPropertyChanged(nameof(LocationSyncStatusText));
        OnPropertyChanged(nameof(LocationSyncDetailText));
        OnPropertyChanged(nameof(WeatherSyncStatusText));
        OnPropertyChanged(nameof(IsWeatherSyncActive));
        OnPropertyChanged(nameof(IsWeatherSyncPending));
        OnPropertyChanged(nameof(IsWeatherSyncReady));
        OnPropertyChanged(nameof(WeatherSyncDetailText));
        OnPropertyChanged(nameof(RefractionStatusText));
        OnPropertyChanged(nameof(IsRefractionStatusConfirmed));
        OnPropertyChanged(nameof(RefractionDetailText));
        // Re-evaluates the command, because CanToggleMountPower depends on the pulse state and
        // device info in the new snapshot.
        PowerToggleCommand.RaiseCanExecuteChanged();
        // Raised last so the dashboard rebuild sees the same state as the individual properties.
        OnPropertyChanged(nameof(MiniDashboard));
        // Re-aligns the display timer to the newest GPS time estimate, which may have shifted the
        // second boundary.
        ScheduleUtcDisplayTimer();
    }

    /// <summary>
    /// Runs the pulse through its stages: confirmation, send, an optional single retry, then
    /// cooldown polling. Every exit path passes through the finally block, which clears the busy
    /// flag and publishes the last message. ConfigureAwait(true) keeps the continuations on the UI
    /// context that raised the command, so the property notifications stay on that thread.
    /// </summary>
    private async Task ExecutePowerToggleAsync()
    {
        // Only used to word the confirmation dialog; the request itself is a pulse and carries no
        // target state.
        var desiredOn = !IsMountOn;
        // Declining here returns before the busy flag is set, so the finally block is never
        // entered.
        if (!_powerToggleDialogs.ConfirmNewOperation(desiredOn))
        {
            return;
        }

        // Sets busy before sending, which disables the command through CanToggleMountPower.
        SetPowerToggleBusy(true, "Sending power pulse…");
        try
        {
            // The first attempt passes false; true is passed only on the retry below, after the
            // user confirms.
            var result = await _powerOperations.ToggleMountPowerAsync(false, _lifetime.Token).ConfigureAwait(true);
            // This detail asks for confirmation before retrying; the retry dialog is shown with
            // the operation id from this result.
            if (result.Detail == "RETRY_CONFIRMATION_REQUIRED")
            {
                // Busy is cleared while the dialog is open. If the user declines, the early return
                // runs the finally block, which keeps this message.
                SetPowerToggleBusy(false, "Previous pulse result is unknown.");
                if (!_powerToggleDialogs.ConfirmRetry(result.OperationId!.Value))
                {
                    return;
                }

                SetPowerToggleBusy(true, "Retrying the same operation…");
                result = await _powerOperations.ToggleMountPowerAsync(true, _lifetime.Token).ConfigureAwait(true);
            }

            // Stored before the success check so that any non-success state becomes the final
            // message written by the finally block.
            _powerToggleStatus = FormatPowerToggleResult(result);
            // Only a successful pulse triggers cooldown polling; the finally block publishes every
            // other outcome as formatted above.
            if (result.State == OperationState.Succeeded)
            {
                // Clears busy before polling; the command still stays disabled while the pulse
                // state is not READY.
                SetPowerToggleBusy(false, _powerToggleStatus);
                try
                {
                    await ObservePulseCooldownAsync(_lifetime.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer handler reports the operation as cancelled, rather
                    // than reporting a cooldown read-back failure.
                    throw;
                }
                catch (Exception exception)
                {
                    // The pulse itself succeeded, so this is only a warning; the message keeps the
                    // exception text.
                    _logger.LogWarning(exception, "Power pulse succeeded but cooldown read-back failed");
                    _powerToggleStatus = "Power pulse completed; cooldown readiness was not confirmed: " + exception.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when _lifetime is cancelled, for example by DisposeAsync.
            _powerToggleStatus = "Power pulse was cancelled.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Mount power operation failed");
            // The outer handler covers exceptions from the send, the retry and the dialogs.
            _powerToggleStatus = "Pulse not sent: " + exception.Message;
        }
        finally
        {
            // Always clears busy and republishes whatever message the path above left in
            // _powerToggleStatus.
            SetPowerToggleBusy(false, _powerToggleStatus);
        }
    }

    /// <summary>
    /// Raises every property that depends on the busy flag or the stored message, plus the
    /// command's can-execute.
    /// </summary>
    private void SetPowerToggleBusy(bool busy, string status)
    {
        _powerToggleBusy = busy;
        _powerToggleStatus = status;
        OnPropertyChanged(nameof(CanToggleMountPower));
        OnPropertyChanged(nameof(MountPowerButtonText));
        OnPropertyChanged(nameof(PowerToggleStatusText));
        PowerToggleCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Polls the mount about once a second for up to 35 s while the pulse is ACTIVE or in COOLDOWN.
    /// It then writes a final message that depends on whether fresh mount data shows READY. It
    /// relies on RefreshMountAsync updating the snapshot read by MountSnapshot.
    /// </summary>
    private async Task ObservePulseCooldownAsync(CancellationToken cancellationToken)
    {
        // The deadline and the delay below both use the injected TimeProvider, so one clock
        // governs the whole wait.
        var deadline = _timeProvider.GetUtcNow() + TimeSpan.FromSeconds(35);
        // The pulse state is re-read from the snapshot on each pass. If it is already READY on
        // entry, the loop body never runs.
        while (_timeProvider.GetUtcNow() < deadline &&
               MountSnapshot?.Value?.Pulse.State.KnownValue is "ACTIVE" or "COOLDOWN")
        {
            // Clearing the message lets PowerToggleStatusText show the live countdown from
            // FormatPulseStatus during the wait.
            _powerToggleStatus = string.Empty;
            OnPropertyChanged(nameof(PowerToggleStatusText));
            await Task.Delay(TimeSpan.FromSeconds(1), _timeProvider, cancellationToken).ConfigureAwait(true);
            // Cancellation or failure of either await escapes to the caller, which rethrows
            // cancellation and logs other failures as a warning.
            await _mountOperations.RefreshMountAsync(cancellationToken).ConfigureAwait(true);
        }

        // Reached either by leaving ACTIVE/COOLDOWN or by hitting the deadline; only a fresh READY
        // pulse counts as confirmed.
        _powerToggleStatus = IsOperationalMountFresh && MountSnapshot?.Value?.Pulse.State.KnownValue == "READY"
            ? "Power pulse completed successfully."
            : "Pulse completed, but readiness was not confirmed.";
        OnPropertyChanged(nameof(PowerToggleStatusText));
        OnPropertyChanged(nameof(CanToggleMountPower));
        OnPropertyChanged(nameof(MountPowerButtonText));
        PowerToggleCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Live pulse message shown when no operation message is stored; stale mount data and a READY
    /// pulse both give an empty string.
    /// </summary>
    private string FormatPulseStatus()
    {
        if (!IsOperationalMountFresh)
        {
            return string.Empty;
        }

        var pulse = MountSnapshot?.Value?.Pulse;
        return pulse?.State.KnownValue switch
        {
            "ACTIVE" => "Power pulse is active.",
            "COOLDOWN" when pulse.CooldownRemainingMs is { } remaining =>
                $"Ready in {FormatRemainingSeconds(remaining)} s.",
            "COOLDOWN" => "Pulse cooldown is active.",
            "BOOT_INHIBIT" => "Pulse is inhibited during startup.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Rounds up so any partial second still counts: 1500 ms gives 2, 1000 ms gives 1, and 1 ms
    /// gives 1.
    /// </summary>
    private static long FormatRemainingSeconds(ulong remainingMilliseconds) =>
        (long)Math.Ceiling(remainingMilliseconds / 1000.0);

    /// <summary>
    /// Rejections include the raw result, or else the detail, or else "unknown reason". Any state
    /// not listed is reported as still in progress.
    /// </summary>
    private static string FormatPowerToggleResult(OperationStatus result)
    {
        return result.State switch
        {
            OperationState.Succeeded => "Power pulse completed successfully.",
            OperationState.Failed => "Power pulse failed.",
            OperationState.Rejected => "Power pulse rejected: " + (result.RawResult ?? result.Detail ?? "unknown reason") + ".",
            OperationState.ResultUnknown => "Power pulse result is unknown. Verify the physical mount state.",
            _ => "Power pulse is still in progress.",
        };
    }

    /// <summary>
    /// These four gates underlie nearly every device-derived property. Each requires a Connected
    /// Ethernet session, Fresh quality for its section, and a non-null value. Losing any one of
    /// them turns the related texts into placeholders.
    /// </summary>
    private bool IsOperationalGpsFresh => _ethernetConnection.Status.State == EthernetConnectionState.Connected &&
        GpsSnapshot?.Quality == DataQuality.Fresh && Gps is not null;

    private bool IsOperationalConfigurationFresh => _ethernetConnection.Status.State == EthernetConnectionState.Connected &&
        ConfigurationSnapshot?.Quality == DataQuality.Fresh && ConfigurationSnapshot.Value is not null;

    private bool IsOperationalMountFresh => _ethernetConnection.Status.State == EthernetConnectionState.Connected &&
        MountSnapshot?.Quality == DataQuality.Fresh && MountSnapshot.Value is not null;

    private bool IsOperationalWeatherFresh => _ethernetConnection.Status.State == EthernetConnectionState.Connected &&
        WeatherSnapshot?.Quality == DataQuality.Fresh && WeatherSnapshot.Value is not null;

    /// <summary>
    /// Called on every status and snapshot event before notifications are raised. When
    /// configuration is not fresh, or has no auto-sync section, only the cached state is reset to
    /// NotSynchronized and the session object is not consulted.
    /// </summary>
    private void UpdateUtcSynchronizationSession()
    {
        var autoSync = AutoSync;
        if (!IsOperationalConfigurationFresh || autoSync is null)
        {
            _utcSessionState = new UtcSynchronizationSessionState(UtcSynchronizationSessionStatus.NotSynchronized);
            return;
        }

        // Null flags are passed as false. Source readiness and tracking deferral are derived from
        // GPS and mount data at the moment of the call.
        _utcSessionState = _utcSynchronizationSession.Observe(
            autoSync.Enabled == true,
            autoSync.UtcEnabled == true,
            autoSync.RuntimeState.KnownValue,
            autoSync.RuntimeReason.RawValue,
            autoSync.SessionTimeVerifiedAtUnixSeconds,
            IsUtcSynchronizationSourceReady(),
            IsUtcSynchronizationDeferredByTrackingPolicy(autoSync));
    }

    /// <summary>
    /// True only for STATIONARY_FULL mode, a DEFERRED runtime state with reason
    /// MOUNT_STATE_BLOCKED, and a mount whose status detail is valid, has code 0 and reports
    /// TRACKING.
    /// </summary>
    private bool IsUtcSynchronizationDeferredByTrackingPolicy(AutoSyncConfigurationState autoSync)
    {
        if (autoSync.TimeSyncMode.KnownValue != "STATIONARY_FULL" ||
            autoSync.RuntimeState.KnownValue != "DEFERRED" ||
            autoSync.RuntimeReason.RawValue != "MOUNT_STATE_BLOCKED") return false;
        // Apply tracking policy only to mount-blocked waiting states; other runtime blockers are not deferrals.
        var status = MountSnapshot?.Value?.StatusDetail;
        return status?.Valid == true && status.Code == 0 && status.State?.KnownValue == "TRACKING";
    }

    /// <summary>
    /// Order matters: mount problems take priority, then a stored sync time, then status-specific
    /// reasons. A NotSynchronized state with a real failure reason still explains that failure.
    /// </summary>
    private string FormatUtcSessionDetail()
    {
        if (!IsOperationalMountFresh) return "No mount data";
        if (IsMountExplicitlyOff) return "Mount off";
        if (!IsMountLinkConnected) return FormatMountLinkUnavailableDetail();
        // Any valid synchronization time replaces the status reason, whatever the status is.
        if (FormatSynchronizationUtc(_utcSessionState.SynchronizedAtUnixSeconds) is { } utc) return utc;

        return _utcSessionState.Status switch
        {
            UtcSynchronizationSessionStatus.NotSynchronized when _utcSessionState.FailureReason is not null and not "NONE" =>
                FormatUtcFailureReason(),
            UtcSynchronizationSessionStatus.WaitingForGps => FormatUtcSourceWaitingReason(),
            UtcSynchronizationSessionStatus.Waiting => FormatUtcRuntimeWaitingReason(),
            UtcSynchronizationSessionStatus.Synchronizing => FormatUtcSynchronizationStage(),
            UtcSynchronizationSessionStatus.Failed => FormatUtcFailureReason(),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Requires fresh GPS with time ready, a LOCKED PPS and valid time;
    /// UpdateUtcSynchronizationSession passes the result to the session.
    /// </summary>
    private bool IsUtcSynchronizationSourceReady()
    {
        var gps = Gps;
        return IsOperationalGpsFresh && gps is not null && gps.TimeReady == true &&
            gps.PpsState.KnownValue == "LOCKED" && gps.TimeValid == true;
    }

    /// <summary>
    /// Explicit time-reason codes are checked first, then PPS lock, then time readiness. The
    /// stable-fix seconds come from configuration and fall back to 15 when configuration has no
    /// value.
    /// </summary>
    private string FormatUtcSourceWaitingReason()
    {
        var gps = Gps;
        if (!IsOperationalGpsFresh || gps is null)
        {
            return "No GPS data";
        }

        return gps.TimeReason.RawValue switch
        {
            "RECEIVER_UNAVAILABLE" => "No GPS receiver",
            "UTC_INVALID" => "UTC invalid",
            "UTC_STALE" => "UTC stale",
            _ when gps.PpsState.KnownValue != "LOCKED" || gps.TimeValid != true => "No PPS lock",
            _ when gps.TimeReady != true =>
                $"UTC check · {ConfigurationSnapshot?.Value?.GpsPolicy.RequiredStableFixSeconds ?? 15} s",
            _ => "UTC not ready",
        };
    }

    private string FormatUtcRuntimeWaitingReason()
    {
        // The guarded mount arms come before the unguarded one, so both mount reasons read "Mount
        // off" only when the mount is explicitly off. Unknown reasons show "Next check".
        return AutoSync?.RuntimeReason.RawValue switch
        {
            "PPS_NOT_LOCKED" => "No PPS lock",
            "MOUNT_STATE_BLOCKED" when !IsMountExplicitlyOff => "Mount busy",
            "MOUNT_NOT_READY" when !IsMountExplicitlyOff => "Mount not ready",
            "MOUNT_STATE_BLOCKED" or "MOUNT_NOT_READY" => "Mount off",
            "TRACKING_CORRECTION_TOO_LARGE" => "Mount busy",
            "LEAP_TABLE_UNTRUSTED" => "No leap data",
            "LEAP_SECOND_BLACKOUT" => "Leap blackout",
            _ => "Next check",
        };
    }

    /// <summary>
    /// Used when mount data is fresh but the link is not connected; any unlisted transport state
    /// reads "Mount disconnected".
    /// </summary>
    private string FormatMountLinkUnavailableDetail()
    {
        return MountSnapshot?.Value?.Transport.State.KnownValue switch
        {
            "OPENING" or "CONNECTING" => "Mount connecting",
            "CLOSING" => "Mount disconnecting",
            "BACKOFF" => "Mount reconnecting",
            "DISABLED" => "Mount link disabled",
            _ => "Mount disconnected",
        };
    }

    /// <summary>
    /// Matches the raw runtime state; unrecognised stages show the generic "Syncing".
    /// </summary>
    private string FormatUtcSynchronizationStage()
    {
        return AutoSync?.RuntimeState.RawValue switch
        {
            "MEASURING" => "Reading mount",
            "RECHECKING_MOUNT" => "Checking mount",
            "WAITING_PPS_PHASE" => "UTC phase",
            "SETTING_COARSE_UTC" => "Setting UTC",
            "ADJUSTING_TIME" => "Fine correction",
            "VERIFYING" => "Verifying UTC",
            "SAVING_HISTORY" => "Saving",
            _ => "Syncing",
        };
    }

    /// <summary>
    /// Reads the failure reason kept in the cached session state, not the live configuration. A
    /// missing or NONE reason gives "Sync failed", and any unlisted code gives "Error".
    /// </summary>
    private string FormatUtcFailureReason()
    {
        return _utcSessionState.FailureReason switch
        {
            "PPS_NOT_LOCKED" => "PPS lost",
            "MOUNT_STATE_BLOCKED" => "Mount blocked",
            "LEAP_TABLE_UNTRUSTED" => "No leap data",
            "SAMPLE_INVALID" => "Invalid sample",
            "SAMPLE_TIMING_UNAVAILABLE" => "Timing unavailable",
            "CONFIGURATION_UNAVAILABLE" => "Config unavailable",
            "MOUNT_NOT_READY" => "Mount unavailable",
            "ESTIMATE_FAILED" => "Estimate failed",
            "SET_REJECTED" => "Set rejected",
            "SET_RESULT_UNKNOWN" => "Result unknown",
            "HISTORY_FAILED" => "Save failed",
            "EFFECTS_DISARMED" => "Effects disabled",
            "VERIFICATION_FAILED" => "Verify failed",
            "TRACKING_CORRECTION_TOO_LARGE" => "Coarse correction not verified",
            null or "NONE" => "Sync failed",
            _ => "Error",
        };
    }

    /// <summary>
    /// Returns null when the timestamp cannot be parsed, which lets FormatUtcSessionDetail fall
    /// through to the status reasons.
    /// </summary>
    private static string? FormatSynchronizationUtc(ulong? unixSeconds)
    {
        var timestamp = ParseSynchronizationUtc(unixSeconds);
        return timestamp?.ToString("HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null, zero and values above long.MaxValue all mean "no synchronization time".
    /// </summary>
    private static DateTimeOffset? ParseSynchronizationUtc(ulong? unixSeconds)
    {
        if (!unixSeconds.HasValue || unixSeconds.Value == 0 || unixSeconds.Value > long.MaxValue)
        {
            return null;
        }

        // Seconds beyond the DateTimeOffset range make FromUnixTimeSeconds throw, and they are
        // mapped to null here as well.
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)unixSeconds.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by latitude and longitude: the navigation age is checked first, and then the value
    /// must be valid, finite and within the given magnitude.
    /// </summary>
    private string FormatCoordinate(
        double? value,
        Func<double, string> formatter,
        double maximumMagnitude)
    {
        if (!IsOperationalGpsFresh)
        {
            return "—";
        }

        var age = Gps?.Navigation.AgeMs;
        if (age is null)
        {
            return "No data";
        }

        // Navigation data older than 3000 ms shows "Stale" instead of a position.
        if (age > 3_000)
        {
            return "Stale";
        }

        return Gps?.Navigation.Valid == true && value is { } coordinate &&
            double.IsFinite(coordinate) && Math.Abs(coordinate) <= maximumMagnitude
            ? formatter(coordinate)
            : "No data";
    }

    /// <summary>
    /// Elevation needs a GGA sample no older than 3000 ms with a fix quality above zero; the value
    /// is shown in metres with one decimal.
    /// </summary>
    private string FormatElevation()
    {
        if (!IsOperationalGpsFresh)
        {
            return "—";
        }

        var age = Gps?.Fix.GgaAgeMs;
        if (age is null)
        {
            return "No data";
        }

        if (age > 3_000)
        {
            return "Stale";
        }

        return Gps.Fix.GgaQuality > 0 && Gps.ElevationMeters is { } elevation
            ? elevation.ToString("0.0", CultureInfo.InvariantCulture) + " m"
            : "No data";
    }

    /// <summary>
    /// Used and visible counts are aged separately from their own sentences, so the text can read,
    /// for example, "8 used · Stale visible".
    /// </summary>
    private string FormatSatellites()
    {
        if (!IsOperationalGpsFresh)
        {
            return "—";
        }

        var usedAge = Gps?.Fix.GgaAgeMs;
        var usedText = usedAge is null ? "No data" : usedAge > 3_000 ? "Stale" : Gps?.Fix.SatellitesUsed?.ToString(CultureInfo.InvariantCulture) ?? "No data";
        var viewAge = Gps?.Fix.GsvAgeMs;
        var viewText = viewAge is null ? "No data" : viewAge > 3_000 ? "Stale" : Gps?.Fix.SatellitesInView?.ToString(CultureInfo.InvariantCulture) ?? "No data";
        return usedText + " used · " + viewText + " visible";
    }

    /// <summary>
    /// Always five characters: a score of 3 gives ★★★☆☆, 7 is clamped to five filled stars, and −2
    /// gives five empty ones.
    /// </summary>
    private static string BuildGpsQualityStars(int score)
    {
        var normalized = Math.Clamp(score, 0, 5);
        return new string('★', normalized) + new string('☆', 5 - normalized);
    }

    /// <summary>
    /// The value must also be finite, so NaN or infinity shows "—".
    /// </summary>
    private string FormatWeatherValue(double? value, string unit)
    {
        return IsWeatherSensorConnected && value is { } number && double.IsFinite(number)
            ? number.ToString("0.0", CultureInfo.InvariantCulture) + " " + unit
            : "—";
    }

    /// <summary>
    /// Both outputs are zero when it returns false. Success also needs a finite dew point, so the
    /// callers' second CalculateDewPoint call cannot yield NaN or infinity.
    /// </summary>
    private bool TryGetWeatherValues(out double temperature, out double humidity)
    {
        temperature = humidity = 0;
        if (!IsWeatherSensorConnected ||
            Weather?.TemperatureCelsius is not { } sample ||
            Weather.HumidityPercent is not { } rawHumidity ||
            !double.IsFinite(sample) || !double.IsFinite(rawHumidity))
        {
            return false;
        }

        var dewPoint = CalculateDewPoint(sample, rawHumidity);
        if (!double.IsFinite(dewPoint))
        {
            return false;
        }

        temperature = sample;
        humidity = rawHumidity;
        return true;
    }

    /// <summary>
    /// Magnus-form approximation. For 20 °C and 50 %: ln 0.5 = −0.693, plus 17.62·20/263.12 =
    /// 1.339, gives 0.646. Then 243.12·0.646/(17.62 − 0.646) ≈ 9.26 °C.
    /// </summary>
    private static double CalculateDewPoint(double temperatureCelsius, double humidityPercent)
    {
        // Clamping humidity to at least 0.1 % keeps the logarithm finite for zero or negative
        // readings.
        var humidity = Math.Clamp(humidityPercent, 0.1, 100) / 100.0;
        var saturation = Math.Log(humidity) + 17.62 * temperatureCelsius / (243.12 + temperatureCelsius);
        return 243.12 * saturation / (17.62 - saturation);
    }

    /// <summary>
    /// Shown with milliseconds; returns "—" when no current estimate is available.
    /// </summary>
    private string FormatGpsUtc()
    {
        return TryGetCurrentGpsUtc(out var current)
            ? current.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
            : "—";
    }

    /// <summary>
    /// Projects the GPS time estimated at snapshot time forward by the snapshot's age. For example,
    /// 10:00:00.100 with an age of 0.4 s gives 10:00:00.500.
    /// </summary>
    private bool TryGetCurrentGpsUtc(out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (Gps?.Utc.EstimateAtSnapshot(Gps.Timing) is not { } estimated || GpsSnapshot is null)
        {
            return false;
        }

        // Negative ages and ages over 2.5 s are rejected, so an old snapshot never drives the
        // clock display.
        var age = GpsSnapshot.Age(_timeProvider);
        if (age < TimeSpan.Zero || age > TimeSpan.FromSeconds(2.5))
        {
            return false;
        }

        timestamp = estimated.Add(age);
        return true;
    }

    /// <summary>
    /// Runs on the UI context via PostToUi; it refreshes only the three clock texts and then
    /// re-arms itself.
    /// </summary>
    private void OnUtcDisplayTimer()
    {
        if (_disposed)
        {
            return;
        }

        OnPropertyChanged(nameof(GpsUtcText));
        OnPropertyChanged(nameof(CurrentUtcReferenceText));
        OnPropertyChanged(nameof(CurrentLocalReferenceText));
        ScheduleUtcDisplayTimer();
    }

    private void ScheduleUtcDisplayTimer()
    {
        if (_disposed)
        {
            return;
        }

        // Aligns to the GPS-derived second when one is available, otherwise to the system clock.
        var current = TryGetCurrentGpsUtc(out var timestamp) ? timestamp : _timeProvider.GetUtcNow();
        // Example: at .250 s, 2,500,000 ticks have passed in the second, so 7,500,000 ticks (750
        // ms) remain, plus 2 ms, giving 752 ms.
        var subsecondTicks = current.UtcTicks % TimeSpan.TicksPerSecond;
        var untilSecondBoundary = TimeSpan.FromTicks(TimeSpan.TicksPerSecond - subsecondTicks) +
            TimeSpan.FromMilliseconds(2);
        // One-shot: the period stays infinite, so each tick must call this again to keep the
        // display running.
        _utcDisplayTimer.Change(untilSecondBoundary, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs inline when no context was captured or when already on it; otherwise it queues the
    /// action asynchronously, so it runs after the caller returns.
    /// </summary>
    private void PostToUi(Action action)
    {
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            action();
            return;
        }

        _uiContext.Post(_ => action(), null);
    }

    /// <summary>
    /// Raised on the calling thread; callers reach it from the UI context through PostToUi or from
    /// command code.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
