/*
 * Builds the About dialog's record from the assembly's version attributes and the current
 * process's runtime, operating system and architecture descriptions.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Release and runtime facts presented by the in-product About dialog.</summary>
public sealed record AboutApplicationInformation(
    string ApplicationVersion,
    string Runtime,
    string OperatingSystem,
    string Architecture,
    string ProductWebsite,
    string SupportEmail)
{
    /// <summary>Creates About information from the application assembly and current process.</summary>
    public static AboutApplicationInformation Create(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Only the text before the first '+' is kept, so "1.4.0+abc123" becomes "1.4.0". The
        // assembly version is used only when the informational attribute is absent, and "unknown"
        // only when that is missing too.
        var version = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            .Split('+', 2)[0]
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";

        return new(
            version,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.OSDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            "https://product.example",
            "support@product.example");
    }
}
