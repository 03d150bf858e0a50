/*
 * Contract for requesting a mount diagnostic report by command, ID and optional index, with
 * cancellation.
 */
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public interface IMountDiagnosticClient
{
    Task<MountDiagnosticReply> MountReportAsync(string command, uint id, int? index, CancellationToken token);
}
