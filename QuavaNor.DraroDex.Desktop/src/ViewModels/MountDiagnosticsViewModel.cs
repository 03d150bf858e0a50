using System.ComponentModel;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

public sealed record MountReportTableRow(string Parameter, string Value, string Readout, bool IsGroup = false);

public sealed class MountDiagnosticsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly MountDiagnosticSession _session;
    private readonly IUiDispatcher _dispatcher;
    private readonly IMountReportSaveService _save;
    private CancellationTokenSource? _cancel;
    private int _generation;
    public IReadOnlyList<MountReportTableRow> Rows => BuildRows(Report);
    public string Summary => StatusLabel(Report);
    public string StatusDetail => DetailText(Report);

    internal static string StatusLabel(MountDiagnosticReport report) => report.State switch
    {
        "Empty" => "No report yet",
        "Running" => "Generating report…",
        "Complete" => "Report ready",
        "Partial" => "Partial report",
        "Failed" => "Report failed",
        "Cancelled" => "Report cancelled",
        _ => "Report unavailable"
    };

    internal static string DetailText(MountDiagnosticReport report)
    {
        var state = report.State;
        if (state is "Empty" or "Complete")
        {
            return string.Empty;
        }

        // The default snapshot message is suppressed so the state-specific explanation below is
        // shown instead.
        if (!string.IsNullOrWhiteSpace(report.Message) &&
            report.Message != "Read-only snapshot; values were collected during the stated interval.")
        {
            return report.Message;
        }

        return state switch
        {
            "Partial" => "Some entries could not be collected. See Readout for details.",
            "Failed" => "The report could not be generated.",
            "Cancelled" => "Collected entries have been retained.",
            _ => string.Empty
        };
    }
    public string Timestamp => Report.Finished is { } ended
        ? $"Collected: {ended:yyyy-MM-dd HH:mm:ss zzz} · Duration: {Report.DurationSeconds:F1} s · Computer clock"
        : Report.State == "Running"
            ? $"Started: {Report.Started:yyyy-MM-dd HH:mm:ss zzz}"
            : "Collected: —";
    public string MountIdentity => "Mount: " + Value("model") + " · Firmware: " + Value("firmware") + " · Hardware ID: " + Value("hardware_id");
    private string Value(string id) { var index = Array.FindIndex(MountDiagnosticCatalog.Fields.ToArray(), d => d.Id == id); return index < 0 || Report.Fields[index].Quality != "Collected" ? "—" : Report.Fields[index].Raw; }
    public AsyncCommand GenerateCommand { get; }
    public AsyncCommand CancelCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public MountDiagnosticReport Report { get; private set; } = MountDiagnosticReport.Empty;
    public string ActionStatus { get; private set; } = "Generate a single read-only snapshot. No automatic refresh.";

    public MountDiagnosticsViewModel(MountDiagnosticSession session, IUiDispatcher dispatcher, IMountReportSaveService save)
    {
        _session = session;
        _dispatcher = dispatcher;
        _save = save;
        // Generate is enabled only while no run is active. Cancel is enabled only while one is.
        GenerateCommand = new(Generate, () => _cancel is null);
        CancelCommand = new(() => { _cancel?.Cancel(); return Task.CompletedTask; }, () => _cancel is not null);
        // Saving needs a finished report with a nonzero Id and no run in progress.
        SaveCommand = new(Save, () => _cancel is null && Report.Id != 0 && Report.Finished is not null);
    }

    private async Task Generate()
    {
        // Each run takes a new generation number. Progress callbacks are posted to the UI
        // dispatcher and only applied while that number is still current and a token source
        // exists, so late posts from an earlier or finished run are dropped.
        var generation = ++_generation; _cancel = new(); Changed();
        try
        {
            // The awaited result replaces the last progress snapshot, so the final report always
            // wins over any queued partial one.
            Report = await _session.GenerateAsync(r => _dispatcher.Post(() => { if (generation == _generation && _cancel is not null) { Report = r; Changed(); } }), _cancel.Token);
        }
        finally { _generation++; _cancel.Dispose(); _cancel = null; Changed(); }
    }
    /// <summary>
    /// Save failures are reported in ActionStatus instead of propagating out of the command.
    /// </summary>
    private async Task Save() { try { await _save.SaveAsync(Report); ActionStatus = "Export dialog closed."; } catch (Exception error) { ActionStatus = "Could not save report: " + error.Message; } Changed(); }
    /// <summary>
    /// A null property name tells WPF bindings that every property changed. Rows, Summary and
    /// Timestamp are recomputed from Report on each read.
    /// </summary>
    private void Changed() { PropertyChanged?.Invoke(this, new(null)); GenerateCommand.RaiseCanExecuteChanged(); CancelCommand.RaiseCanExecuteChanged(); SaveCommand.RaiseCanExecuteChanged(); }
    /// <summary>
    /// Advancing the generation makes any progress already posted to the dispatcher a no-op after
    /// disposal.
    /// </summary>
    public void Dispose() { _generation++; _cancel?.Cancel(); }
    public event PropertyChangedEventHandler? PropertyChanged;

    public static IReadOnlyList<MountReportTableRow> BuildRows(MountDiagnosticReport report)
    {
        var rows = new List<MountReportTableRow>();
        var section = "";
        // A group header row is emitted whenever the section changes, so fields must arrive
        // grouped by section or a header repeats.
        foreach (var field in report.Fields)
        {
            var def = MountDiagnosticCatalog.Fields[field.Index];
            if (section != def.Section)
            {
                section = def.Section;
                rows.Add(new MountReportTableRow(section, "", "", true));
            }

            if (def.Id == "alignment" && field.Quality == "Collected")
            {
                var values = field.Raw.Split(',');
                var names = new[] { "Polar axis azimuth (model)", "Polar axis altitude (model)", "Polar alignment error", "Polar axis position angle", "Orthogonality error", "Azimuth adjustment knob", "Altitude adjustment knob", "Model terms", "Model RMS" };
                var units = new[] { "°", "°", "°", "°", "°", "turns", "turns", "", "arcsec" };
                // Only an exact 9-value reply is expanded. Any other count falls through to the
                // generic row showing the raw text. "E" marks a term the mount did not calculate.
                if (values.Length == 9)
                {
                    for (var index = 0; index < 9; index++)
                    {
                        rows.Add(new MountReportTableRow(names[index], values[index] == "E" ? "—" : values[index] + " " + units[index], values[index] == "E" ? "Not calculated by mount" : "Collected"));
                    }
                    continue;
                }
            }

            if (def.Id == "construction" && field.Quality == "Collected")
            {
                var construction = field.Raw.Split(',');
                // Each code is compared to one letter, and any other letter maps to the
                // alternative. For example, "A" in the first position shows as "Altazimuth".
                if (construction.Length == 4)
                {
                    rows.Add(new MountReportTableRow("Geometry", construction[0] == "E" ? "Equatorial" : "Altazimuth", "Collected"));
                    rows.Add(new MountReportTableRow("Construction", construction[1] == "G" ? "German" : "Fork", "Collected"));
                    rows.Add(new MountReportTableRow("Configured hemisphere", construction[2] == "N" ? "North" : "South", "Collected"));
                    rows.Add(new MountReportTableRow("Homing sensors", construction[3] == "H" ? "Present" : "Absent", "Collected"));
                    continue;
                }
            }

            var value = field.Quality == "Collected" ? field.Raw : "—";
            if (field.Quality == "Collected" && def.Format is "bool" or "bool_hash")
            {
                value = field.Raw == "1" ? "Enabled" : "Disabled";
            }

            if (field.Quality == "Collected")
            {
                // This runs after the bool mapping and overrides it for these ids. The `when`
                // guard applies to both dds ids.
                value = def.Id switch
                {
                    "low_temperature" => field.Raw == "1" ? "Detected" : "Not detected",
                    "approach_mode" => field.Raw == "1" ? "Custom" : "Standard",
                    "auto_on" => field.Raw == "N" ? "Not configurable" : field.Raw == "1" ? "Enabled" : "Disabled",
                    "meridian_side" => field.Raw switch { "1" => "Both sides", "2" => "West objects only", "3" => "East objects only", _ => field.Raw },
                    "dds_active" or "dds_unack" when field.Raw.Length == 0 => "None",
                    "dds_configuration" when field.Raw.Length == 0 => "No configuration loaded",
                    _ => value
                };
            }

            // The unit is appended after mapping, so mapped text also gets it when the definition
            // has a unit.
            if (field.Quality == "Collected" && def.Unit.Length > 0)
            {
                value += " " + def.Unit;
            }

            var quality = field.Quality switch { "NotApplicableHardware" => "Not applicable to identified model", "UnsupportedFirmware" => "Requires supported mount firmware", "Unavailable" => "Readout unavailable", "NotCollected" => "Not collected", "NotAttempted" => "Not attempted", _ => field.Quality };
            rows.Add(new MountReportTableRow(def.Label, value, quality));
        }
        return rows;
    }
}
