namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>The registration and PE architecture facts needed for native x64 ASCOM use.</summary>
public sealed record AscomComMetadata(
    string ProgId,
    bool IsRegistered,
    AscomComServerKind ComType,
    string? DllPath,
    string DllArchitecture,
    bool Is32BitCompatible,
    bool Is64BitCompatible);

/// <summary>The COM launch/server model registered under the ASCOM ProgID.</summary>
public enum AscomComServerKind
{
    /// <summary>
    /// Unknown comes first so that a default value never passes Inspect's server check.
    /// </summary>
    Unknown,
    InProcess,
    OutOfProcess
}

/// <summary>
/// Details always lists the raw facts, even when the result is unusable.
/// </summary>
public sealed record AscomComInspection(
    bool UsableFor64BitClients,
    string Details);
