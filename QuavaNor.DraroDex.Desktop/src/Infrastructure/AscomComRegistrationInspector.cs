/*
 * Decides whether a registered ASCOM COM ProgID can serve a native 64-bit client. Registry
 * metadata and file presence come through injected delegates, so both checks can be replaced.
 * Inspect returns the verdict together with a one-line diagnostic string.
 */
using System;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Classifies registered ASCOM COM support for native 64-bit host clients.</summary>
public sealed class AscomComRegistrationInspector
{
    private readonly Func<string, AscomComMetadata> readMetadata;
    private readonly Func<string, bool> fileExists;

    public AscomComRegistrationInspector(
        Func<string, AscomComMetadata> readMetadata,
        Func<string, bool> fileExists)
    {
        this.readMetadata = readMetadata;
        this.fileExists = fileExists;
    }

    public AscomComInspection Inspect(string progId)
    {
        var metadata = readMetadata(progId);
        var inProcess = metadata.ComType == AscomComServerKind.InProcess;
        // The file check runs only for in-process servers with a non-blank DLL path. An
        // out-of-process server leaves dllPresent false, yet it still counts as present because it
        // needs no DLL.
        var dllPresent = inProcess
            && !string.IsNullOrWhiteSpace(metadata.DllPath)
            && fileExists(metadata.DllPath!);
        var serverPresent = metadata.ComType == AscomComServerKind.OutOfProcess
            || (inProcess && dllPresent);
        // The ProgId in the metadata must match the requested one, ignoring case. The 32-bit flag
        // has no effect on the verdict.
        var usable = string.Equals(metadata.ProgId, progId, StringComparison.OrdinalIgnoreCase)
            && metadata.IsRegistered
            && metadata.Is64BitCompatible
            && serverPresent;

        return new AscomComInspection(
            usable,
            $"Registered={metadata.IsRegistered}; Type={metadata.ComType}; " +
            $"X86={metadata.Is32BitCompatible}; X64={metadata.Is64BitCompatible}; " +
            $"DllArchitecture={metadata.DllArchitecture}; DllPresent={dllPresent}; " +
            $"DllPath={metadata.DllPath}");
    }
}
