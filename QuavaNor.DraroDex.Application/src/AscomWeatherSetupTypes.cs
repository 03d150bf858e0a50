namespace QuavaNor.DraroDex.Application;

public interface IAscomWeatherSetup
{
    AscomPlatformStatus GetPlatformStatus();

    Task<AscomWeatherInspection> InspectAsync(AlpacaWeatherDevice device, CancellationToken cancellationToken);

    Task<AscomSetupResult> PrepareAsync(AlpacaWeatherDevice device, CancellationToken cancellationToken);
}

/// <summary>
/// The platform side of ASCOM weather setup: its profile of ObservingConditions drivers.
/// </summary>
public interface IAscomPlatformGateway
{
    AscomPlatformStatus GetStatus();

    /// <summary>Throws when another setup holds the lock.</summary>
    IDisposable AcquireSetupLock();

    IReadOnlyList<AscomWeatherRegistration> GetWeatherRegistrations();

    /// <summary>Returns the new driver's ProgId; blank when the registration was not completed.</summary>
    string CreateWeatherRegistration(AlpacaWeatherDevice device);

    void UpdateWeatherEndpoint(AscomWeatherRegistration previous, AlpacaWeatherDevice device);
}

public sealed record AscomPlatformStatus(bool Supported, string Description);

/// <summary>
/// One ASCOM dynamic ObservingConditions driver; a missing number reads -1.
/// </summary>
public sealed record AscomWeatherRegistration(
    string ProgId,
    string Name,
    string UniqueId,
    string Host,
    int Port,
    int DeviceNumber,
    bool ComRegistered);

public sealed record AscomWeatherInspection(
    AscomPlatformStatus Platform,
    IReadOnlyList<AscomWeatherRegistration> Registrations);

public enum AscomSetupChange
{
    Created,
    Updated,
    AlreadyConfigured,
}

public sealed record AscomSetupResult(AscomWeatherRegistration Registration, AscomSetupChange Change);

/// <summary>
/// The device's Alpaca ObservingConditions endpoint as its management API reports it.
/// </summary>
public sealed record AlpacaWeatherDevice(
    string Host,
    int Port,
    int DeviceNumber,
    string UniqueId,
    string DisplayName)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host)) throw new ArgumentException("The Alpaca host is required.");
        if (Port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(Port), "The Alpaca port must be between 1 and 65535.");
        if (DeviceNumber < 0) throw new ArgumentOutOfRangeException(nameof(DeviceNumber), "The Alpaca device number cannot be negative.");
        if (string.IsNullOrWhiteSpace(UniqueId)) throw new ArgumentException("The Alpaca unique id is required.");
        if (string.IsNullOrWhiteSpace(DisplayName)) throw new ArgumentException("The Alpaca device name is required.");
    }
}
