/*
 * Runs one read-only mount report at a time against the device gateway. It starts the report,
 * polls the device, and fetches each completed entry by index. It then turns the device state, a
 * cancellation or a failure into a final state and message. If the device did not finish, it tries
 * to cancel the report on the same connection. The export class renders a finished report as JSON
 * or text using the field catalog.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public sealed class MountDiagnosticSession(IMountDiagnosticGateway gateway, TimeProvider clock)
{
    /// <summary>
    /// This is 0 when idle and 1 while GenerateAsync holds the session. It is changed only through
    /// Interlocked and read through Volatile.
    /// </summary>
    private int _running;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>
    /// Each read captures a fresh report from the gateway.
    /// </summary>
    public string Availability => gateway.CaptureReport().Status;

    public async Task<MountDiagnosticReport> GenerateAsync(
        Action<MountDiagnosticReport>? progress, CancellationToken token)
    {
        // Exchange returns the previous value, so a second concurrent call throws here. It throws
        // before the try block, so its finally block never clears the flag that the first call
        // still owns.
        if (Interlocked.Exchange(ref _running, 1) != 0) throw new InvalidOperationException("A report is already running.");

        var report = MountDiagnosticReport.Empty;
        DeviceSessionKey? session = null;
        uint? reportId = null;
        var deviceFinished = false;
        var startedAt = clock.GetTimestamp();

        // The linked token trips on either the caller's token or the four-minute deadline. The
        // cancellation handler checks the caller's token to tell the two apart.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(4), clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, deadline.Token);

        try
        {
            var connection = gateway.CaptureReport();
            session = connection.Key ?? throw new InvalidOperationException(connection.Status);

            // Fast pacing requires fresh device info that lists the capability. Anything
            // else falls back to one-second pacing.
            var fast = connection.Device.DeviceInfo is { Quality: DataQuality.Fresh, Value.Capabilities: { IsDefaultOrEmpty: false } capabilities }
                && capabilities.Contains(DeviceClient.MountReportFastCapability);
            var requestInterval = fast ? TimeSpan.FromMilliseconds(150) : TimeSpan.FromSeconds(1);
            var nextPoll = fast ? TimeSpan.FromMilliseconds(250) : TimeSpan.FromSeconds(1);
            // This is a random positive id from 1 to int.MaxValue - 1, so it is never zero.
            reportId = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);

            report = report with
            {
                Id = reportId.Value,
                Device = $"{connection.Device.DeviceInfo?.Value?.ProductId ?? "QuavaNor"} / {connection.Device.DeviceInfo?.Value?.SerialNumber ?? "unknown serial"} / firmware {connection.Device.DeviceInfo?.Value?.FirmwareVersion ?? "unknown"}",
                Started = clock.GetLocalNow(),
                State = "Running",
                Message = "Starting read-only report"
            };
            progress?.Invoke(report);

            var reply = await gateway.RequestReportAsync(
                session.Value, "START_MOUNT_REPORT", reportId.Value, token: linked.Token)
                .ConfigureAwait(false);
            // Every later reply must carry the session seen in the START reply. Any other session
            // aborts the report as failed or partial.
            var snapshotId = reply.Session;

            // Index counts the pages fetched so far. While the device reports more completed
            // entries than that, the loop fetches the next page. Otherwise it finishes once the
            // state leaves "Running", or waits and polls status again.
            for (var index = 0; ;)
            {
                if (reply.Session != snapshotId) throw new InvalidOperationException("Mount connection changed during report.");

                // If a reply reports Completed = 3 at index 0, pages 0, 1 and 2 are fetched in
                // turn, each after requestInterval. The next check then uses the Completed value
                // from the last page reply.
                if (index < reply.Completed)
                {
                    await Task.Delay(requestInterval, clock, linked.Token).ConfigureAwait(false);
                    reply = await gateway.RequestReportAsync(
                        session.Value, "GET_MOUNT_REPORT", reportId.Value, index, linked.Token)
                        .ConfigureAwait(false);
                    if (reply.Session != snapshotId || reply.Field is not { } page)
                        throw new InvalidOperationException("Report page changed session.");

                    report = report with
                    {
                        Fields = report.Fields.SetItem(index, page),
                        Message = $"Collected {++index} of 50 report entries"
                    };
                    progress?.Invoke(report);
                    continue;
                }

                // A "Complete" report with any ProtocolError or Timeout field is downgraded to
                // "Partial". Other non-running states are copied as reported.
                if (reply.State != "Running")
                {
                    deviceFinished = true;
                    report = report with
                    {
                        State = reply.State == "Complete"
                            && report.Fields.Any(f => f.Quality is "ProtocolError" or "Timeout")
                            ? "Partial"
                            : reply.State,
                        Message = "Read-only snapshot; values were collected during the stated interval."
                    };
                    break;
                }

                await Task.Delay(nextPoll, clock, linked.Token).ConfigureAwait(false);
                reply = await gateway.RequestReportAsync(
                    session.Value, "GET_MOUNT_REPORT", reportId.Value, token: linked.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation from the caller gives "Cancelled". A trip of the deadline alone gives
            // "Partial".
            report = report with
            {
                State = token.IsCancellationRequested ? "Cancelled" : "Partial",
                Message = token.IsCancellationRequested ? "Cancelled by user" : "Report deadline exceeded"
            };
        }
        catch (Exception e)
        {
            // This covers a missing key, a session change or a gateway error. The result stays
            // "Partial" if any field was collected.
            report = report with
            {
                State = report.Fields.Any(f => f.Quality == "Collected") ? "Partial" : "Failed",
                Message = e.Message
            };
        }
        finally
        {
            // Cancel is attempted even when START itself failed, because the id is set before it
            // is sent. It is sent only if the connection key is unchanged, so a different
            // connection never receives it.
            if (!deviceFinished && session is not null && reportId is not null)
            {
                var currentSession = gateway.CaptureReport().Key;
                if (currentSession == session)
                {
                    // This uses its own three-second timeout, because the linked token may already
                    // be cancelled.
                    using var cancellationDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    try
                    {
                        await gateway.RequestReportAsync(
                            session.Value,
                            "CANCEL_MOUNT_REPORT",
                            reportId.Value,
                            token: cancellationDeadline.Token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Cancellation is advisory.
                    }
                }
            }

            // The flag is cleared last, so a new report cannot start until the cancel attempt has
            // ended.
            Interlocked.Exchange(ref _running, 0);
        }

        // Every path that reaches here is stamped with its finish time and elapsed duration.
        return report with
        {
            Finished = clock.GetLocalNow(),
            DurationSeconds = clock.GetElapsedTime(startedAt).TotalSeconds
        };
    }
}

public static class MountDiagnosticExport
{
    /// <summary>
    /// The catalog definitions are embedded next to the report, so the JSON can be read without the
    /// application.
    /// </summary>
    public static string Json(MountDiagnosticReport report) => JsonSerializer.Serialize(
        new { schema = 1, report, definitions = MountDiagnosticCatalog.Fields },
        new JsonSerializerOptions { WriteIndented = true });

    public static string Text(MountDiagnosticReport report)
    {
        var builder = new System.Text.StringBuilder();
        builder
            .AppendLine("QuavaNor DRARODEX — Mount technical report (read only)")
            .AppendLine($"Started: {report.Started:O}\nCompleted: {report.Finished:O}\nResult: {report.State}\nApplication: {report.ApplicationVersion}\n{report.Message}\nDevice: {report.Device}");
        // A section header is written whenever the section changes from the previous field. Fields
        // of the same section that are not adjacent therefore repeat their header.
        var section = "";
        foreach (var field in report.Fields)
        {
            var definition = MountDiagnosticCatalog.Fields[field.Index];
            if (section != definition.Section)
            {
                section = definition.Section;
                builder.AppendLine($"\n[{section}]");
            }

            // Only "Collected" fields show their raw value. Every other quality prints a dash
            // before the unit.
            builder.AppendLine($"{definition.Label}\t{(field.Quality == "Collected" ? field.Raw : "—")} {definition.Unit}\t{field.Quality}\t+{field.OffsetMs} ms");
        }

        return builder.ToString();
    }
}
