/*
 * Checks and sets up ASCOM weather registrations for an Alpaca weather device through a platform
 * gateway. Both public operations call device.Validate on the caller's thread before queuing any
 * work on the thread pool. InspectAsync reports the platform status and the entries whose UniqueId
 * matches the device, ignoring case, and reports no entries when the platform is unsupported.
 * PrepareAsync holds the gateway's setup lock while it checks for unsafe states, then creates or
 * updates the single matching entry. It then reads the registrations again and succeeds only if
 * the result checks out.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public sealed class AscomWeatherSetup : IAscomWeatherSetup
{
    private readonly IAscomPlatformGateway _platform;

    public AscomWeatherSetup(IAscomPlatformGateway platform)
    {
        _platform = platform;
    }

    public AscomPlatformStatus GetPlatformStatus() => _platform.GetStatus();

    public Task<AscomWeatherInspection> InspectAsync(AlpacaWeatherDevice device, CancellationToken cancellationToken)
    {
        device.Validate();
        // The token is passed to Task.Run, so an already-cancelled token cancels the task before
        // the lambda runs; the checks inside stop work between gateway calls.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var platform = _platform.GetStatus();
            if (!platform.Supported)
                return new AscomWeatherInspection(platform, []);
            var entries = _platform.GetWeatherRegistrations()
                .Where(r => string.Equals(r.UniqueId, device.UniqueId, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            cancellationToken.ThrowIfCancellationRequested();
            return new AscomWeatherInspection(platform, entries);
        }, cancellationToken);
    }

    public Task<AscomSetupResult> PrepareAsync(AlpacaWeatherDevice device, CancellationToken cancellationToken)
    {
        device.Validate();
        return Task.Run(() => Prepare(device, cancellationToken), cancellationToken);
    }

    private AscomSetupResult Prepare(AlpacaWeatherDevice device, CancellationToken cancellationToken)
    {
        // The lock stays held until Prepare returns, so the checks, the write and the final
        // verification happen under one lock.
        using var exclusive = _platform.AcquireSetupLock();
        cancellationToken.ThrowIfCancellationRequested();
        var platform = _platform.GetStatus();
        if (!platform.Supported)
            throw new InvalidOperationException(platform.Description);
        var currentEntries = _platform.GetWeatherRegistrations();
        var matches = currentEntries
            .Where(r => string.Equals(r.UniqueId, device.UniqueId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // With two or more entries matching the UniqueId, there is no single entry to update, so
        // the method stops instead of picking one.
        if (matches.Length > 1)
            throw new InvalidOperationException("Multiple ASCOM entries identify this QuavaNor. Review them in ASCOM Diagnostics before preparing it again.");
        var existing = matches.SingleOrDefault();
        // A match that is not COM-registered is refused rather than replaced, so no second entry
        // is created beside it.
        if (existing is not null && !existing.ComRegistered)
            throw new InvalidOperationException(
                "The existing ASCOM entry could not be verified for 64-bit weather clients. " +
                "Export QuavaNor diagnostics before changing its ASCOM configuration; no duplicate was created.");
        // The name test uses ordinal, case-sensitive ==. An entry that has the device's name but
        // no matching UniqueId blocks creation.
        if (existing is null && currentEntries.Any(r => r.Name == device.DisplayName))
            throw new InvalidOperationException(
                "An incomplete ASCOM entry with this device name already exists. Review it in ASCOM Diagnostics before retrying.");
        cancellationToken.ThrowIfCancellationRequested();

        AscomSetupChange change;
        string progId;
        if (existing is null)
        {
            progId = _platform.CreateWeatherRegistration(device);
            // A blank ProgId is treated as a declined or unfinished registration and raised as
            // cancellation, not as a failure.
            if (string.IsNullOrWhiteSpace(progId))
                throw new OperationCanceledException("ASCOM registration was not approved or did not complete.");
            change = AscomSetupChange.Created;
        }
        else
        {
            progId = existing.ProgId;
            // Example: the entry has host "SCOPE", port 80 and device 0, and the device has
            // "scope", 80 and 0, so the result is AlreadyConfigured and nothing is written. If the
            // device has port 81 instead, the result is Updated.
            change = MatchesEndpoint(existing, device) ? AscomSetupChange.AlreadyConfigured : AscomSetupChange.Updated;
            if (change == AscomSetupChange.Updated)
                _platform.UpdateWeatherEndpoint(existing, device);
        }
        // The method re-reads the registrations rather than trusting the write. It needs exactly
        // one match with the same ProgId, COM registration and the device's endpoint.
        var finalMatches = _platform.GetWeatherRegistrations()
            .Where(r => string.Equals(r.UniqueId, device.UniqueId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (finalMatches.Length != 1 || finalMatches[0].ProgId != progId ||
            !finalMatches[0].ComRegistered || !MatchesEndpoint(finalMatches[0], device))
        {
            throw new InvalidOperationException("ASCOM configuration could not be verified. Review the entry in ASCOM Diagnostics before retrying.");
        }
        return new AscomSetupResult(finalMatches[0], change);
    }

    /// <summary>
    /// Only the host is compared without regard to case; the port and device number must be equal.
    /// </summary>
    private static bool MatchesEndpoint(AscomWeatherRegistration entry, AlpacaWeatherDevice device) =>
        string.Equals(entry.Host, device.Host, StringComparison.OrdinalIgnoreCase)
        && entry.Port == device.Port
        && entry.DeviceNumber == device.DeviceNumber;
}
