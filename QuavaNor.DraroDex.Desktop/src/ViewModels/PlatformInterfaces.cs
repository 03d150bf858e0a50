using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>Posts work to the UI thread without waiting for it.</summary>
public interface IUiDispatcher
{
    void Post(Action action);
}

/// <summary>Saves a finished mount report where the operator chooses.</summary>
public interface IMountReportSaveService
{
    Task SaveAsync(MountDiagnosticReport report);
}

/// <summary>The dialogs and shell actions the data export page needs.</summary>
public interface IDataExportPlatformService
{
    void CopyText(string value);
    string? SelectOutputFile(string currentPath, string extension, string filter, string title);
    string? SelectOutputDirectory(string currentPath, string title);
    void OpenDirectory(string directory);
    void ShowError(string message, Exception exception);
}
