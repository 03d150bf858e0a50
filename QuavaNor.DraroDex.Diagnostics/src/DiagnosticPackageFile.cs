namespace QuavaNor.DraroDex.Diagnostics;

/// <summary>Describes one log file selected for diagnostic submission.</summary>
/// <param name="Name">The entry name.</param>
/// <param name="SourcePath">The local source path.</param>
/// <param name="Length">The file length in bytes.</param>
/// <param name="LastWriteTimeUtc">The file's last write time, expressed as UTC.</param>
public sealed record DiagnosticPackageFile(
    string Name,
    string SourcePath,
    long Length,
    DateTimeOffset LastWriteTimeUtc);
