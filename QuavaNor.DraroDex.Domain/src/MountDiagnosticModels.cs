/*
 * Records for a diagnostic run: single field results, progress replies that may carry one field,
 * and the finished report, whose Empty placeholder has one NotCollected field per catalog entry.
 */
using System.Collections.Immutable;
using System.Reflection;

namespace QuavaNor.DraroDex.Domain;

public sealed record MountDiagnosticField(int Index, string Quality, string Raw, uint OffsetMs);

public sealed record MountDiagnosticReply(uint Id, uint Session, string State, int Completed, MountDiagnosticField? Field);

public sealed record MountDiagnosticReport(
    uint Id, string Device, DateTimeOffset Started, DateTimeOffset? Finished, double DurationSeconds,
    string State, string Message, ImmutableArray<MountDiagnosticField> Fields)
{
    /// <summary>
    /// Builds a new instance on every read. Index follows catalog position, giving 49 fields
    /// numbered 0 to 48.
    /// </summary>
    public static MountDiagnosticReport Empty
        => new(0, "—", default, null, 0, "Empty", "Report has not been generated",
            MountDiagnosticCatalog.Fields.Select((_, i) => new MountDiagnosticField(i, "NotCollected", "", 0)).ToImmutableArray());

    /// <summary>
    /// Falls back to unknown when there is no entry assembly or no informational version attribute.
    /// </summary>
    public string ApplicationVersion { get; init; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
}
