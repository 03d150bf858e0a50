using System.Windows;
using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Places application-owned text on the Windows clipboard.</summary>
public sealed class WindowsClipboardService : IClipboardService
{
    /// <summary>
    /// This must run on an STA thread such as the WPF UI thread.
    /// </summary>
    public void SetText(string value) => Clipboard.SetText(value);
}
