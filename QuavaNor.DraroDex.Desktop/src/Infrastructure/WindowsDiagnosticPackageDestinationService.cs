/*
 * Asks the user where to save a diagnostic ZIP package, and opens Explorer with a saved package
 * selected.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using QuavaNor.DraroDex.Application;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Uses WPF's common save dialog and Windows' file-selecting Explorer command.</summary>
public sealed class WindowsDiagnosticPackageDestinationService
    : IDiagnosticPackageDestinationService
{
    public void ShowInFolder(string filePath)
    {
        // The path is made absolute and checked first, so a moved or deleted package raises
        // FileNotFoundException carrying the full path.
        var savedPath = Path.GetFullPath(filePath);
        if (!File.Exists(savedPath))
        {
            throw new FileNotFoundException(
                "The saved package is no longer available.",
                savedPath);
        }

        // The quoted path after /select keeps paths with spaces intact for Explorer.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{savedPath}\"",
            UseShellExecute = true
        });
    }

    public string? SelectDestination(string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".zip",
            Filter = "ZIP archives (*.zip)|*.zip",
            FileName = suggestedFileName,
            OverwritePrompt = true,
            Title = "Save QuavaNor diagnostic package"
        };

        // ShowDialog returns a nullable bool, and only an explicit true counts, so cancelling
        // yields null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
