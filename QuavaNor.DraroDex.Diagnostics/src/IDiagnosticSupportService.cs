/*
 * Contract for reading the latest significant logged error, and for previewing and then creating a
 * diagnostic support package from that preview.
 */
namespace QuavaNor.DraroDex.Diagnostics;

public interface IDiagnosticSupportService
{
    Task<string?> ReadLastSignificantErrorAsync(CancellationToken cancellationToken = default);
    Task<DiagnosticPackagePreview> PreviewPackageAsync(string systemInformation, CancellationToken cancellationToken = default, DiagnosticLogPeriod? period = null);
    Task CreatePackageAsync(DiagnosticPackagePreview preview, string destinationPath, CancellationToken cancellationToken = default);
}
