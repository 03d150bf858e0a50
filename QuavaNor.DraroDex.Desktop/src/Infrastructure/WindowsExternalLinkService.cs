using System;
using System.Diagnostics;
using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Opens an application-owned HTTP destination with the user's default browser.</summary>
public sealed class WindowsExternalLinkService : IExternalLinkService
{
    public void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // Shell execution hands the absolute URI to the default handler instead of treating it as
        // an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
    }
}
