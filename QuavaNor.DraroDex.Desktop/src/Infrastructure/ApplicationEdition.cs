using System;
using System.IO;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>
/// Separates product data by built application. The preview build is always
/// offline; explicitly marked test builds default to offline preview
/// unless live intervention is requested.
/// </summary>
public sealed record ApplicationEdition(
    bool IsMountReportTest,
    bool DefaultToLive = false)
{
    /// <summary>
    /// The product edition uses the "DraroDex" folders and is offline only when the preview flag or a
    /// preview-only build requests it.
    /// </summary>
    public static ApplicationEdition Current { get; } = new(false);

    /// <summary>Test/preview data uses a leaf outside the product data root.</summary>
    public string DataFolder =>
        IsMountReportTest ? "MountReportTest" : "DraroDex";

    /// <summary>Creates an edition-specific local application data file path.</summary>
    public string DataPath(string filename) => Path.Combine(
        System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData),
        "QuavaNor",
        DataFolder,
        filename);

    /// <summary>
    /// This resolves to a path such as &lt;temp&gt;\QuavaNor\MountReportTest\Logs for test builds,
    /// so logs stay separated by edition.
    /// </summary>
    public string FallbackLogDirectory => Path.Combine(
        Path.GetTempPath(),
        "QuavaNor",
        DataFolder,
        "Logs");

    /// <summary>
    /// Telemetry goes under Documents with its own folder names, not DataFolder, so it stays apart
    /// from local application data.
    /// </summary>
    public string TelemetryDirectory => Path.Combine(
        System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.MyDocuments),
        IsMountReportTest ? "QuavaNor DRARODEX Mount Report Test" : "QuavaNor NET");

    /// <summary>
    /// A preview-only build always declines hardware. A live-capable test build
    /// does so by default unless launched with --mount-report-live.
    /// </summary>
    public bool IsOfflinePreview(string[] args, bool previewOnlyBuild = false) =>
        previewOnlyBuild
        || args.Contains("--mount-report-preview", StringComparer.Ordinal)
        || (IsMountReportTest
            && !DefaultToLive
            && !args.Contains("--mount-report-live", StringComparer.Ordinal));
}
