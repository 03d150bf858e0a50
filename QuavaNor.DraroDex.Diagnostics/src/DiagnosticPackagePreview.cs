namespace QuavaNor.DraroDex.Diagnostics;

/// <summary>Describes the contents of a diagnostic package.</summary>
/// <param name="LogFiles">Each selected log file.</param>
/// <param name="SystemInformation">The system information section.</param>
/// <param name="TotalBytes">The total size in bytes.</param>
public sealed record DiagnosticPackagePreview(
    IReadOnlyList<DiagnosticPackageFile> LogFiles,
    string SystemInformation,
    long TotalBytes)
{
    /// <summary>
    /// Adds one entry for the system information section, so 3 log files give 4 entries.
    /// </summary>
    public int EntryCount => LogFiles.Count + 1;
}
