/*
 * Drives an OxyPlot chart of temperature, humidity and dew point from a weather chart session,
 * plus text read-outs and an offsets status from the Ethernet connection's device snapshot. The
 * constructor builds one time axis and two value axes, subscribes to the session's Changed and the
 * connection's SnapshotChanged events, and applies both current snapshots at once. Events are
 * posted to the synchronization context captured at construction. ApplySnapshot then refreshes the
 * texts and, only when its render key changes, rebuilds all three series and the gap annotations
 * before UpdateAxes sets the ranges. The public RefreshVisibleAxisRange detects a zoom or pan and
 * makes the value axes follow the visible window; Dispose unsubscribes and turns later callbacks
 * into no-ops.
 */
using System.Globalization;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using QuavaNor.DraroDex.Application;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

public sealed class ChartsViewModel : INotifyPropertyChanged, IDisposable
{
    private static readonly OxyColor TemperatureColor = OxyColor.Parse("#35D07F");
    private static readonly OxyColor HumidityColor = OxyColor.Parse("#4C76FF");
    private static readonly OxyColor DewPointColor = OxyColor.Parse("#F0A84B");
    private static readonly OxyColor GapColor = OxyColor.Parse("#D98C55");
    private static readonly OxyColor TextColor = OxyColor.Parse("#A9B6C7");
    /// <summary>
    /// Grid lines reuse the text colour's RGB with alpha 48 out of 255, so they stay faint behind
    /// the series.
    /// </summary>
    private static readonly OxyColor GridColor = OxyColor.FromArgb(48, 169, 182, 199);

    private const string TemperatureAxisKey = "temperature";
    private const string HumidityAxisKey = "humidity";
    /// <summary>
    /// Passed to WeatherChartPresentationProjector.Project as the humidity smoothing factor; it
    /// affects only the drawn series, not the axis ranges, which UpdateAxes computes from the raw
    /// snapshot points.
    /// </summary>
    private const double HumiditySmoothingAlpha = 0.25;
    private readonly IWeatherChartSession _session;
    private readonly IEthernetConnectionService _ethernetConnection;
    /// <summary>
    /// Captured on the constructing thread; when it is null, event handlers run ApplySnapshot and
    /// ApplyOffsetsStatus directly on whichever thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly DateTimeAxis _timeAxis;
    private readonly LinearAxis _temperatureAxis;
    private readonly LinearAxis _humidityAxis;
    private readonly LineSeries _temperatureSeries;
    private readonly LineSeries _humiditySeries;
    private readonly LineSeries _dewPointSeries;
    /// <summary>
    /// One stabilizer per value axis; both are reset by the dew point toggle, by a detected zoom or
    /// pan, and by clearing the chart.
    /// </summary>
    private readonly ChartAxisRangeStabilizer _temperatureRange = new(8);
    private readonly ChartAxisRangeStabilizer _humidityRange = new(8);
    private bool _showDewPoint = true;
    private string _temperatureText = "—";
    private string _humidityText = "—";
    private string _dewPointText = "—";
    private string _sessionText = "Waiting for fresh weather data";
    private string _gapStatusText = string.Empty;
    private string _offsetsStatusText = "Offsets —";
    private bool _areOffsetsActive;
    /// <summary>
    /// An empty string never equals a built render key, so assigning it forces the next
    /// ApplySnapshot to rebuild the series.
    /// </summary>
    private string _lastRenderedKey = string.Empty;
    private WeatherChartSnapshot? _lastSnapshot;
    /// <summary>
    /// True while the visible time range differs from the limits UpdateAxes last requested;
    /// UpdateAxes then leaves the time axis alone and fits the value axes to the visible points
    /// only.
    /// </summary>
    private bool _timeRangeManuallyChanged;
    /// <summary>
    /// Set only for the duration of UpdateAxes so that RefreshVisibleAxisRange ignores calls made
    /// while axis limits are being written.
    /// </summary>
    private bool _updatingAxes;
    /// <summary>
    /// NaN means nothing has been handled yet; SameAxisValue treats NaN as equal to NaN, so a
    /// refresh before the axis has finite actual limits returns early.
    /// </summary>
    private double _lastHandledTimeMinimum = double.NaN;
    private double _lastHandledTimeMaximum = double.NaN;
    private bool _disposed;

    public ChartsViewModel(
        IWeatherChartSession session,
        IEthernetConnectionService ethernetConnection)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _ethernetConnection = ethernetConnection ?? throw new ArgumentNullException(nameof(ethernetConnection));
        ClearChartCommand = new AsyncCommand(ClearChartAsync);

        PlotModel = new PlotModel
        {
            PlotAreaBorderColor = OxyColors.Transparent,
            TextColor = TextColor,
            IsLegendVisible = false
        };

        _timeAxis = new DateTimeAxis
        {
            Position = AxisPosition.Bottom,
            StringFormat = "HH:mm",
            IntervalType = DateTimeIntervalType.Auto,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = GridColor,
            MinorGridlineStyle = LineStyle.None,
            AxislineColor = TextColor,
            TicklineColor = TextColor,
            TextColor = TextColor,
            Title = "Local time"
        };

        _temperatureAxis = new LinearAxis
        {
            Key = TemperatureAxisKey,
            Position = AxisPosition.Left,
            Title = "Temperature / dew point (°C)",
            TitleColor = TemperatureColor,
            TextColor = TemperatureColor,
            AxislineColor = TextColor,
            TicklineColor = TextColor,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = GridColor,
            Minimum = -10,
            Maximum = 30
        };

        _humidityAxis = new LinearAxis
        {
            Key = HumidityAxisKey,
            Position = AxisPosition.Right,
            Title = "Humidity (%)",
            TitleColor = HumidityColor,
            TextColor = HumidityColor,
            AxislineColor = TextColor,
            TicklineColor = TextColor,
            MajorGridlineStyle = LineStyle.None,
            Minimum = 0,
            Maximum = 100
        };

        PlotModel.Axes.Add(_timeAxis);
        PlotModel.Axes.Add(_temperatureAxis);
        PlotModel.Axes.Add(_humidityAxis);

        _temperatureSeries = CreateSeries(
            title: "Temperature",
            color: TemperatureColor,
            axisKey: TemperatureAxisKey,
            lineStyle: LineStyle.Solid);

        _humiditySeries = CreateSeries(
            title: "Humidity",
            color: HumidityColor,
            axisKey: HumidityAxisKey,
            lineStyle: LineStyle.Solid);

        // The dew point series shares the temperature axis key, so its values are drawn against,
        // and can widen, the left axis.
        _dewPointSeries = CreateSeries(
            title: "Dew point",
            color: DewPointColor,
            axisKey: TemperatureAxisKey,
            lineStyle: LineStyle.Dash);

        PlotModel.Series.Add(_temperatureSeries);
        PlotModel.Series.Add(_humiditySeries);
        PlotModel.Series.Add(_dewPointSeries);

        // Subscription happens before the initial apply; a snapshot arriving in between is applied
        // twice, and the render key check keeps the second pass from redrawing unchanged data.
        _session.Changed += OnSessionChanged;
        _ethernetConnection.SnapshotChanged += OnDeviceSnapshotChanged;

        ApplyOffsetsStatus(_ethernetConnection.Snapshot);
        ApplySnapshot(_session.Snapshot);
    }

    public PlotModel PlotModel { get; }

    public AsyncCommand ClearChartCommand { get; }

    public string TemperatureText
    {
        get => _temperatureText;
        private set => Set(ref _temperatureText, value);
    }

    public string HumidityText
    {
        get => _humidityText;
        private set => Set(ref _humidityText, value);
    }

    public string DewPointText
    {
        get => _dewPointText;
        private set => Set(ref _dewPointText, value);
    }

    public string SessionText
    {
        get => _sessionText;
        private set => Set(ref _sessionText, value);
    }

    public string GapStatusText
    {
        get => _gapStatusText;
        private set => Set(ref _gapStatusText, value);
    }

    public string OffsetsStatusText
    {
        get => _offsetsStatusText;
        private set => Set(ref _offsetsStatusText, value);
    }

    public bool AreOffsetsActive
    {
        get => _areOffsetsActive;
        private set => Set(ref _areOffsetsActive, value);
    }

    public bool ShowDewPoint
    {
        get => _showDewPoint;
        set
        {
            // Set returns false for an unchanged value, so setting the same flag again does not
            // reset the stabilizer or rebuild the chart.
            if (!Set(ref _showDewPoint, value))
            {
                return;
            }

            _dewPointSeries.IsVisible = value;
            // The temperature range depends on whether dew point values are included, so the
            // stabilizer restarts and the chart is rebuilt from the session's current snapshot.
            _temperatureRange.Reset();
            _lastRenderedKey = string.Empty;
            ApplySnapshot(_session.Snapshot);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing so callbacks already posted to the UI context see it and return
        // without touching the plot.
        _disposed = true;
        _session.Changed -= OnSessionChanged;
        _ethernetConnection.SnapshotChanged -= OnDeviceSnapshotChanged;
        GC.SuppressFinalize(this);
    }

    private static LineSeries CreateSeries(string title, OxyColor color, string axisKey, LineStyle lineStyle)
    {
        return new LineSeries
        {
            Title = title,
            Color = color,
            StrokeThickness = 2,
            YAxisKey = axisKey,
            LineStyle = lineStyle,
            CanTrackerInterpolatePoints = false,
            TrackerFormatString = "{0}\nTime: {2}\nValue: {4:0.0}"
        };
    }

    private void OnSessionChanged(object? sender, WeatherChartSessionChangedEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (_uiContext is null)
        {
            ApplySnapshot(args.Snapshot);
            return;
        }

        // Post is asynchronous; the snapshot captured in the closure is applied later on the UI
        // thread, in posting order.
        _uiContext.Post(_ => ApplySnapshot(args.Snapshot), null);
    }

    private void OnDeviceSnapshotChanged(object? sender, QuavaNor.DraroDex.Domain.DeviceSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        if (_uiContext is null)
        {
            ApplyOffsetsStatus(snapshot);
            return;
        }

        _uiContext.Post(_ => ApplyOffsetsStatus(snapshot), null);
    }

    private void ApplySnapshot(WeatherChartSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        _lastSnapshot = snapshot;

        var latest = snapshot.Latest;

        TemperatureText = Format(latest?.TemperatureCelsius, "°C");
        HumidityText = Format(latest?.HumidityPercent, "%");
        DewPointText = Format(latest?.DewPointCelsius, "°C");
        SessionText = BuildSessionText(snapshot);
        GapStatusText = BuildGapStatusText(snapshot);

        // Text read-outs above update on every snapshot, but the plot is rebuilt only when this
        // key changes. For example, 120 points whose last point has sequence 5031 and no gap
        // reason, with dew point shown, give "120:5031::True"; a new sample, a new trailing gap or
        // a toggle alters it.
        var renderKey = snapshot.Points.IsDefaultOrEmpty
            ? $"empty:{ShowDewPoint}"
            : $"{snapshot.Points.Length}:{snapshot.Points[^1].ObservationSequence}:{snapshot.Points[^1].GapReason}:{ShowDewPoint}";

        if (renderKey == _lastRenderedKey)
        {
            return;
        }

        _lastRenderedKey = renderKey;

        _temperatureSeries.Points.Clear();
        _humiditySeries.Points.Clear();
        _dewPointSeries.Points.Clear();
        // Annotations are cleared along with the points so gap markers are not duplicated on each
        // rebuild.
        PlotModel.Annotations.Clear();

        foreach (var point in WeatherChartPresentationProjector.Project(snapshot.Points, HumiditySmoothingAlpha))
        {
            if (point.IsGap)
            {
                // An undefined point breaks each line, so OxyPlot does not draw a segment across
                // the gap.
                _temperatureSeries.Points.Add(DataPoint.Undefined);
                _humiditySeries.Points.Add(DataPoint.Undefined);
                _dewPointSeries.Points.Add(DataPoint.Undefined);

                // Gap points are expected to carry a reason; the same reason labels the marker's
                // tooltip.
                var reason = point.GapReason!.Value;
                var label = WeatherChartGapFormatter.Describe(reason);
                PlotModel.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    X = DateTimeAxis.ToDouble(point.Timestamp.LocalDateTime),
                    Color = GapColor,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1.0,
                    Text = "gap",
                    TextColor = GapColor,
                    FontSize = 9,
                    ToolTip = $"{point.Timestamp.LocalDateTime:HH:mm:ss} · {label}",
                    Layer = AnnotationLayer.BelowSeries
                });

                continue;
            }

            var timestamp = DateTimeAxis.ToDouble(point.Timestamp.LocalDateTime);

            // Non-gap points must have temperature and humidity values; dew point may be missing,
            // and then only the dew point line is broken at that sample.
            _temperatureSeries.Points.Add(new DataPoint(timestamp, point.TemperatureCelsius!.Value));
            _humiditySeries.Points.Add(new DataPoint(timestamp, point.HumidityPercent!.Value));

            if (point.DewPointCelsius is double dewPointCelsius)
            {
                _dewPointSeries.Points.Add(new DataPoint(timestamp, dewPointCelsius));
            }
            else
            {
                _dewPointSeries.Points.Add(DataPoint.Undefined);
            }
        }

        // Axis ranges come from the raw snapshot points; InvalidatePlot(true) makes OxyPlot
        // re-read the series data.
        UpdateAxes(snapshot);
        PlotModel.InvalidatePlot(true);
    }

    private void ApplyOffsetsStatus(QuavaNor.DraroDex.Domain.DeviceSnapshot snapshot)
    {
        var status = WeatherOffsetStatusCalculator.FromSnapshot(snapshot);

        // Any status other than Inactive or Active shows the neutral dash text.
        OffsetsStatusText = status switch
        {
            WeatherOffsetStatus.Inactive => "Offsets OFF",
            WeatherOffsetStatus.Active => "Offsets ON",
            _ => "Offsets —"
        };

        AreOffsetsActive = status == WeatherOffsetStatus.Active;
    }

    private void UpdateAxes(WeatherChartSnapshot snapshot)
    {
        // When every point is a gap or there are none, the axes keep their previous limits.
        var timedPoints = snapshot.Points.Where(point => !point.IsGap).ToArray();

        if (timedPoints.Length == 0)
        {
            return;
        }

        _updatingAxes = true;

        try
        {
            // In automatic mode the window starts at the first sample and spans at least 15
            // minutes: first sample at 22:00 and latest at 22:05 give 22:00–22:15, while a latest
            // sample at 22:40 gives 22:00–22:40.
            if (!_timeRangeManuallyChanged)
            {
                var start = timedPoints[0].Timestamp.LocalDateTime;
                var latest = timedPoints[^1].Timestamp.LocalDateTime;
                var visibleEnd = start.AddMinutes(15);
                _timeAxis.Minimum = DateTimeAxis.ToDouble(start);
                _timeAxis.Maximum = DateTimeAxis.ToDouble(latest > visibleEnd ? latest : visibleEnd);
            }

            // After a manual zoom or pan only points inside the actual visible limits count; if
            // those limits are not finite yet, all timed points are used.
            var axisPoints = _timeRangeManuallyChanged &&
                             double.IsFinite(_timeAxis.ActualMinimum) &&
                             double.IsFinite(_timeAxis.ActualMaximum)
                ? timedPoints.Where(point =>
                {
                    var x = DateTimeAxis.ToDouble(point.Timestamp.LocalDateTime);
                    return x >= _timeAxis.ActualMinimum && x <= _timeAxis.ActualMaximum;
                }).ToArray()
                : timedPoints;

            // A window containing no samples leaves the value axes as they were; the finally block
            // still clears the flag.
            if (axisPoints.Length == 0)
            {
                return;
            }

            // A calculator result of null leaves that axis unchanged; otherwise the stabilizer's
            // output, not the raw range, is applied.
            if (ChartAxisRangeCalculator.Temperature(axisPoints, ShowDewPoint) is { } temperatureRange)
            {
                var displayedTemperatureRange = _temperatureRange.Update(temperatureRange);
                _temperatureAxis.Minimum = displayedTemperatureRange.Minimum;
                _temperatureAxis.Maximum = displayedTemperatureRange.Maximum;
            }

            if (ChartAxisRangeCalculator.Humidity(axisPoints) is { } humidityRange)
            {
                var displayedHumidityRange = _humidityRange.Update(humidityRange);
                _humidityAxis.Minimum = displayedHumidityRange.Minimum;
                _humidityAxis.Maximum = displayedHumidityRange.Maximum;
            }
        }
        finally
        {
            _updatingAxes = false;
        }
    }

    /// <summary>
    /// Compares the time axis's actual limits with those handled last time and with the limits
    /// UpdateAxes requested, then recomputes the value axes.
    /// </summary>
    public void RefreshVisibleAxisRange()
    {
        if (_disposed || _updatingAxes || _lastSnapshot is null)
        {
            return;
        }

        var actualMinimum = _timeAxis.ActualMinimum;
        var actualMaximum = _timeAxis.ActualMaximum;

        // Unchanged actual limits mean nothing new to handle, so repeated calls with the same view
        // do no work.
        if (SameAxisValue(actualMinimum, _lastHandledTimeMinimum) &&
            SameAxisValue(actualMaximum, _lastHandledTimeMaximum))
        {
            return;
        }

        _lastHandledTimeMinimum = actualMinimum;
        _lastHandledTimeMaximum = actualMaximum;
        // The view counts as manual whenever the shown limits differ from the requested Minimum
        // and Maximum, for instance after the user zooms or pans.
        _timeRangeManuallyChanged =
            !SameAxisValue(actualMinimum, _timeAxis.Minimum) ||
            !SameAxisValue(actualMaximum, _timeAxis.Maximum);

        // After a zoom or pan the stabilizers start afresh so the ranges follow the new visible
        // window; in automatic mode they keep stabilizing.
        if (_timeRangeManuallyChanged)
        {
            _temperatureRange.Reset();
            _humidityRange.Reset();
        }
        // Only axis limits change here, so InvalidatePlot(false) redraws without re-reading series
        // data.
        UpdateAxes(_lastSnapshot);
        PlotModel.InvalidatePlot(false);
    }

    private static bool SameAxisValue(double left, double right)
    {
        // NaN equals NaN here, while NaN against a number is unequal; on the time axis the
        // tolerance of 1e-9 days is about 86 microseconds.
        return (double.IsNaN(left) && double.IsNaN(right)) || Math.Abs(left - right) < 0.000000001;
    }

    private Task ClearChartAsync()
    {
        // Returns to automatic mode and forgets the handled limits and stabilizer history before
        // asking the session to clear; the work is synchronous, so a completed task is returned.
        _timeRangeManuallyChanged = false;
        _lastHandledTimeMinimum = double.NaN;
        _lastHandledTimeMaximum = double.NaN;
        _timeAxis.Reset();
        _temperatureRange.Reset();
        _humidityRange.Reset();
        _session.Clear();
        return Task.CompletedTask;
    }

    private static string BuildSessionText(WeatherChartSnapshot snapshot)
    {
        // Every non-gap point counts as a sample and every other point as a gap.
        var sampleCount = snapshot.Points.Count(point => !point.IsGap);
        var gapCount = snapshot.Points.Length - sampleCount;

        if (sampleCount == 0)
        {
            return "Waiting for fresh weather data";
        }

        var droppedText = snapshot.DroppedInputCount == 0
            ? string.Empty
            : $" · dropped {snapshot.DroppedInputCount}";

        // The id comes from Latest, else from the last non-gap point, else 0; a value of 0 or
        // below omits the session part.
        var sessionId = snapshot.Latest?.DeviceSessionId ?? snapshot.Points.LastOrDefault(point => !point.IsGap)?.DeviceSessionId ?? 0L;
        var sessionText = sessionId > 0 ? $" · device session {sessionId}" : string.Empty;

        // For example, session 7 with 42 samples, 2 gaps and 3 dropped inputs gives "Night session
        // · device session 7 · 42 samples · 2 gaps · dropped 3".
        return $"Night session{sessionText} · {sampleCount} samples · {gapCount} gaps{droppedText}";
    }

    private static string BuildGapStatusText(WeatherChartSnapshot snapshot)
    {
        // With no gap point, or a last gap without a reason, the status text is empty.
        var lastGap = snapshot.Points.LastOrDefault(point => point.IsGap);
        if (lastGap?.GapReason is not WeatherChartGapReason reason)
        {
            return string.Empty;
        }

        return $"Last gap {lastGap.Timestamp.LocalDateTime:HH:mm:ss} · {WeatherChartGapFormatter.Describe(reason)}";
    }

    private static string Format(double? value, string unit)
    {
        // Uses invariant culture with one decimal, so 21.46 shows as "21.5 °C" on every locale; a
        // missing value shows a dash.
        return value is null
            ? "—"
            : $"{value.Value.ToString("0.0", CultureInfo.InvariantCulture)} {unit}";
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns whether the value changed, and raises PropertyChanged only then; ShowDewPoint
        // relies on the result to skip redundant rebuilds.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
