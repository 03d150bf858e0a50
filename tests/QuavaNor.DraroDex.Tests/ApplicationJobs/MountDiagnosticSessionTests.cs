/*
 * Checks that a mount diagnostic session pages a report from the device through
 * IMountDiagnosticGateway and exports it as JSON and text. A scripted gateway answers each command
 * and optional page index from a switch and records every request, so the tests can assert the
 * exact order the session sends. The second test shows that a reply from another session stops
 * paging. The fields collected so far are kept as a partial report, and a cancel is sent to the
 * device.
 */
using System.Text.Json;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using static QuavaNor.DraroDex.Tests.ApplicationJobs.TelemetryFixtures;

namespace QuavaNor.DraroDex.Tests.ApplicationJobs;

public sealed class MountDiagnosticSessionTests
{
    [Fact]
    public async Task Report_is_paged_from_the_device_and_exported_as_json_and_text()
    {
        // Trace: START reports one completed field, so the session fetches index 0. A plain GET
        // then reports two, so the session fetches index 1, which arrives with state Complete and
        // ends paging.
        var gateway = new ReportGateway((command, index) => (command, index) switch
        {
            ("START_MOUNT_REPORT", null) => Reply("Running", 1, null),
            ("GET_MOUNT_REPORT", 0) => Reply("Running", 1, new MountDiagnosticField(0, "Collected", "V2.1", 12)),
            ("GET_MOUNT_REPORT", null) => Reply("Running", 2, null),
            ("GET_MOUNT_REPORT", 1) => Reply("Complete", 2, new MountDiagnosticField(1, "Collected", "GM2000", 30)),
            _ => throw new InvalidOperationException($"unexpected {command} {index}"),
        });

        var report = await new MountDiagnosticSession(gateway, TimeProvider.System).GenerateAsync(null, CancellationToken.None);

        Assert.Equal("Complete", report.State);
        Assert.Equal(["START_MOUNT_REPORT", "GET_MOUNT_REPORT 0", "GET_MOUNT_REPORT", "GET_MOUNT_REPORT 1"], gateway.Requests);
        // The device line is built from the fixture's device info: product id, serial number and
        // firmware version.
        Assert.Equal("QUAVANOR_DRARODEX / AB123456 / firmware 2.1.0", report.Device);
        using var json = JsonDocument.Parse(MountDiagnosticExport.Json(report));
        Assert.Equal("V2.1", json.RootElement.GetProperty("report").GetProperty("Fields")[0].GetProperty("Raw").GetString());
        var text = MountDiagnosticExport.Text(report);
        Assert.Contains("Result: Complete", text);
        Assert.Contains("[Identification]", text);
        // Field 1 is printed under the label Mount model with its raw value, its status and its
        // time shown as +30 ms.
        Assert.Contains("Mount model\tGM2000 \tCollected\t+30 ms", text);
    }

    [Fact]
    public async Task A_session_change_keeps_collected_fields_as_a_partial_report_and_cancels_on_the_device()
    {
        var gateway = new ReportGateway((command, index) => (command, index) switch
        {
            ("START_MOUNT_REPORT", null) => Reply("Running", 2, null),
            ("GET_MOUNT_REPORT", 0) => Reply("Running", 2, new MountDiagnosticField(0, "Collected", "V2.1", 12)),
            ("GET_MOUNT_REPORT", 1) => Reply("Running", 2, new MountDiagnosticField(1, "Collected", "x", 1)) with { Session = 8 },
            _ => Reply("Cancelled", 2, null),
        });

        var report = await new MountDiagnosticSession(gateway, TimeProvider.System).GenerateAsync(null, CancellationToken.None);

        Assert.Equal("Partial", report.State);
        Assert.Equal("Report page changed session.", report.Message);
        Assert.Equal("CANCEL_MOUNT_REPORT", gateway.Requests[^1]);
    }

    /// <summary>
    /// Builds a reply whose remaining values are the same every time; progress-only replies pass a
    /// null field.
    /// </summary>
    private static MountDiagnosticReply Reply(string state, int completed, MountDiagnosticField? field) =>
        new(0, 7, state, completed, field!);

    private sealed class ReportGateway(Func<string, int?, MountDiagnosticReply> answer) : IMountDiagnosticGateway
    {
        private static readonly DeviceSessionKey Key = new(1, 1);

        public List<string> Requests { get; } = [];

        public DiagnosticConnection CaptureReport() => new(Key, "Ready", Observation(Weather()).Snapshot);

        public Task<MountDiagnosticReply> RequestReportAsync(DeviceSessionKey key, string command, uint id, int? index = null,
            CancellationToken token = default)
        {
            // Every request must carry the key handed out by CaptureReport.
            Assert.Equal(Key, key);
            Requests.Add(index is null ? command : $"{command} {index}");
            return Task.FromResult(answer(command, index));
        }
    }
}
