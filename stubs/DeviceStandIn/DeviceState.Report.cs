// STAND-IN: the 50-field read-only mount report of the DraroDex device stand-in (the device is not
// available here; this is no part of the product). The fields fill in over ReportFillTime.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DraroDex.StandIns;

public sealed partial class DeviceState
{
    private const int ReportTotal = 50;

    // One value per report field, in the order of the mount's diagnostic catalog; null entries are
    // computed from the kept state when read.
    private static readonly string?[] ReportValues =
    [
        "3.1.2", "GM2000 HPS", "STANDIN-CTRL", "00000000000000012345", "A,G,N,H", "1",
        "+31.4", "+30.9", "0", "+25.0", "+24.6", "+27.2", "+22.1", "+23.5", "+24.0", "+12.0", "+12.5",
        "+70.0", "+70.0", "+10.0,+40.0,+60.0", "+10.0,+40.0,+60.0",
        "1", "15", "2", "20", "3.000", "0.50", "1", "0",
        "15", "10", "+05", "+90", "1", "3",
        "0", "1.00", "0.50",
        null, null, null,
        "12", "12.3456,+0.1234,0.0012,123.45,+1.2345,+0.12,-0.05,12,3.5", "100",
        "none", "0", "0,8388608,-100000,100000", "0,8388608,-100000,100000", "", "",
    ];

    private MountReport? _report;

    private sealed class MountReport(uint id, uint session, TimeSpan started)
    {
        public uint Id { get; } = id;
        public uint Session { get; } = session;
        public TimeSpan Started { get; } = started;
        public string State { get; set; } = "Running";
        public int? Frozen { get; set; }

        public int Completed(TimeSpan now, TimeSpan fill) => Frozen ??
            (fill <= TimeSpan.Zero ? ReportTotal : (int)Math.Min(ReportTotal, ReportTotal * (now - Started).TotalMilliseconds / fill.TotalMilliseconds));
    }

    private JsonObject ReportEnvelope(MountReport report)
    {
        var completed = report.Completed(Uptime, _options.ReportFillTime);
        if (report.State == "Running" && completed == ReportTotal) report.State = "Complete";
        return new JsonObject
        {
            ["schema"] = 1, ["report_id"] = report.Id, ["total"] = ReportTotal, ["completed"] = completed,
            ["state"] = report.State, ["session"] = report.Session,
        };
    }

    private MountReport Report(JsonObject p)
    {
        var id = UInt(p, "report_id");
        if (id == 0) throw new DeviceRejection("INVALID_PARAMS");
        return _report is { } report && report.Id == id ? report : throw new DeviceRejection("INVALID_PARAMS");
    }

    private JsonObject StartMountReport(JsonObject p)
    {
        var id = UInt(p, "report_id");
        if (id == 0) throw new DeviceRejection("INVALID_PARAMS");
        if (_report is { } current && current.Id == id) return ReportEnvelope(current);
        if (_report is { } running && ReportEnvelope(running)["state"]!.GetValue<string>() == "Running")
            throw new DeviceRejection("MOUNT_BUSY");
        RequireMount();
        _report = new MountReport(id, _mountSession, Uptime);
        return ReportEnvelope(_report);
    }

    private JsonObject GetMountReport(JsonObject p)
    {
        var report = Report(p);
        var envelope = ReportEnvelope(report);
        if (!p.ContainsKey("index")) return envelope;
        var index = (int)Number(p, "index", 0, ReportTotal - 1);
        var collected = index < envelope["completed"]!.GetValue<int>();
        envelope["index"] = index;
        envelope["quality"] = collected ? "Collected" : report.State == "Running" ? "NotAttempted" : "Unavailable";
        envelope["value"] = collected ? ReportValue(index) : "";
        envelope["offset_ms"] = collected ? (uint)((index + 1) * _options.ReportFillTime.TotalMilliseconds / ReportTotal) : 0;
        return envelope;
    }

    private JsonObject CancelMountReport(JsonObject p)
    {
        var report = Report(p);
        if (report.State == "Running")
        {
            report.Frozen = report.Completed(Uptime, _options.ReportFillTime);
            report.State = report.Frozen == ReportTotal ? "Complete" : "Cancelled";
        }
        return ReportEnvelope(report);
    }

    private string ReportValue(int index) => ReportValues[index] ?? index switch
    {
        38 => _refractionMode == "DISABLED" ? "0" : "1",
        39 => (Temperature >= 0 ? "+" : "-") + Math.Abs(Temperature).ToString("0.0", CultureInfo.InvariantCulture),
        _ => Pressure.ToString("0.0", CultureInfo.InvariantCulture),
    };
}
