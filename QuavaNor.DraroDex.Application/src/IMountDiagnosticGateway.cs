/*
 * Pairs a synchronous capture returning a DiagnosticConnection with an asynchronous report request
 * keyed by session, command, id and optional index.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IMountDiagnosticGateway
{
    DiagnosticConnection CaptureReport();

    Task<MountDiagnosticReply> RequestReportAsync(
        DeviceSessionKey key,
        string command,
        uint id,
        int? index = null,
        CancellationToken token = default);
}
