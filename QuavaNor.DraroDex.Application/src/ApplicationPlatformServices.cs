namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Connection settings are loaded and saved as one whole object.
/// </summary>
public interface IApplicationSettingsStore
{
    Task<ApplicationConnectionSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(ApplicationConnectionSettings settings, CancellationToken cancellationToken = default);
}

public interface IClipboardService
{
    void SetText(string value);
}

public interface IExternalLinkService
{
    void Open(Uri uri);
}

public interface IDiagnosticPackageDestinationService
{
    /// <summary>Returns null when the user cancels.</summary>
    string? SelectDestination(string suggestedFileName);

    void ShowInFolder(string filePath);
}

public interface ILogFolderService
{
    string Path { get; }

    void Open();
}

/// <summary>
/// Finds the device's Alpaca ObservingConditions endpoint on the given host.
/// </summary>
public interface IAlpacaWeatherProbe
{
    Task<AlpacaWeatherDevice> DiscoverAsync(string host, CancellationToken cancellationToken = default);
}

public interface IPowerToggleDialogService
{
    bool ConfirmNewOperation(bool desiredOn);

    bool ConfirmRetry(uint operationId);
}
