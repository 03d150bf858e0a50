/*
 * Puts clipboard copying, save-file and folder pickers, opening a folder in the shell and error
 * message boxes behind IDataExportPlatformService.
 */
using Microsoft.Win32;
using QuavaNor.DraroDex.Desktop.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Keeps Windows dialogs and shell actions out of export view models.</summary>
public sealed class WindowsDataExportPlatformService : IDataExportPlatformService
{
    public void CopyText(string value) => Clipboard.SetText(value);

    public string? SelectOutputFile(
        string currentPath,
        string extension,
        string filter,
        string title)
    {
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = extension,
            Filter = filter,
            FileName = Path.GetFileName(currentPath),
            InitialDirectory = Path.GetDirectoryName(currentPath),
            OverwritePrompt = false,
            Title = title
        };
        // ShowDialog returns a nullable bool, so both false and null count as cancel and give
        // null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SelectOutputDirectory(string currentPath, string title)
    {
        var dialog = new OpenFolderDialog
        {
            DefaultDirectory = currentPath,
            InitialDirectory = currentPath,
            Multiselect = false,
            Title = title
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public void OpenDirectory(string directory)
    {
        // Creates the folder first, so the shell opens it even if nothing has been exported yet.
        // The call does nothing if the folder already exists.
        Directory.CreateDirectory(directory);
        // UseShellExecute lets the shell open the directory path in its default handler. The
        // returned process is not kept.
        _ = Process.Start(new ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });
    }

    public void ShowError(string message, Exception exception)
        => MessageBox.Show(
            message + "\n\n" + exception.Message,
            "QuavaNor DRARODEX",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
}
