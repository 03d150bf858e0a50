/*
 * Links the app to the ASCOM Platform on Windows. It reports whether Platform 7 or later is
 * installed and lists the dynamic Alpaca ObservingConditions drivers from the ASCOM profile, along
 * with their endpoint values and whether their COM registration works for 64-bit clients. It
 * creates new dynamic drivers and rewrites an existing driver's endpoint. A named mutex keeps
 * setup running in one window at a time. The endpoint update first checks that the profile still
 * matches the caller's earlier reading. If a write fails, it undoes the values it changed.
 */
using ASCOM.Com;
using ASCOM.Common;
using QuavaNor.DraroDex.Application;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.RegularExpressions;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

public sealed class WindowsAscomPlatformGateway : IAscomPlatformGateway
{
    private ILogger<WindowsAscomPlatformGateway> _logger;

    /// <summary>
    /// Built with ReadComMetadata and File.Exists as its delegates, so its COM lookups go through
    /// the ASCOM library here.
    /// </summary>
    private readonly AscomComRegistrationInspector _comInspector;
    private const DeviceTypes WeatherType = DeviceTypes.ObservingConditions;
    /// <summary>
    /// Profile value names shared by the reads in GetWeatherRegistrations and the writes in
    /// UpdateWeatherEndpoint.
    /// </summary>
    private const string UniqueId = "UniqueID";
    private const string Host = "IP Address";
    private const string Port = "Port Number";
    private const string DeviceNumber = "Remote Device Number";

    public WindowsAscomPlatformGateway(ILogger<WindowsAscomPlatformGateway> logger)
    {
        _logger = logger;
        _comInspector = new AscomComRegistrationInspector(
            ReadComMetadata,
            File.Exists);
    }

    public AscomPlatformStatus GetStatus()
    {
        if (!PlatformUtilities.IsPlatformInstalled())
        {
            return new AscomPlatformStatus(
                false,
                "Install ASCOM Platform 7 or later, then restart QuavaNor.");
        }

        // Formats the installed version as major.minor.servicepack.build for both status messages.
        string version =
            $"{PlatformUtilities.MajorVersion}." +
            $"{PlatformUtilities.MinorVersion}." +
            $"{PlatformUtilities.ServicePack}." +
            $"{PlatformUtilities.BuildNumber}";
        if (!PlatformUtilities.IsMinimumRequiredVersion(7, 0, 0, 0))
        {
            return new AscomPlatformStatus(
                false,
                "ASCOM Platform " + version +
                " is installed. Upgrade to Platform 7 or later and restart QuavaNor.");
        }

        return new AscomPlatformStatus(true, "ASCOM Platform " + version);
    }

    public IDisposable AcquireSetupLock()
    {
        // The Local\ prefix scopes the mutex name to the current Windows session.
        var mutex = new Mutex(false, "Local\\QuavaNor.DraroDex.AscomWeatherSetup");
        bool acquired;
        try
        {
            // A zero timeout makes this a non-blocking try: it returns false at once if another
            // holder owns the mutex.
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner ended without releasing it. The wait
            // still grants ownership, so setup proceeds.
            acquired = true;
        }
        catch
        {
            mutex.Dispose();
            throw;
        }

        if (!acquired)
        {
            mutex.Dispose();
            throw new InvalidOperationException(
                "ASCOM setup is already running in another QuavaNor window.");
        }

        // The mutex is owned by the calling thread, and ReleaseMutex throws from any other thread,
        // so the lease must be disposed on the thread that acquired it.
        return new MutexLease(mutex);
    }

    /// <summary>
    /// The regex keeps only ProgIDs of the form
    /// ASCOM.AlpacaDynamic&lt;digits&gt;.ObservingConditions, matched case-insensitively against
    /// the whole string.
    /// </summary>
    public IReadOnlyList<AscomWeatherRegistration> GetWeatherRegistrations()
        => [.. Profile.GetDrivers(WeatherType)
            .Where(driver => Regex.IsMatch(
                driver.ProgID,
                @"\AASCOM\.AlpacaDynamic[0-9]+\.ObservingConditions\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .Select(driver =>
            {
                var values = Profile.GetValues(WeatherType, driver.ProgID);
                var inspection = _comInspector.Inspect(driver.ProgID);
                _logger.LogInformation(
                    "ASCOM COM inspection. ProgID={ProgID} UsableFor64BitClients={Usable} Details={Details}",
                    driver.ProgID,
                    inspection.UsableFor64BitClients,
                    inspection.Details);
                return new AscomWeatherRegistration(
                    driver.ProgID,
                    driver.Name,
                    Read(values, UniqueId),
                    Read(values, Host),
                    Number(values, Port),
                    Number(values, DeviceNumber),
                    inspection.UsableFor64BitClients);
            })];

    public string CreateWeatherRegistration(AlpacaWeatherDevice device)
        => PlatformUtilities.CreateDynamicDriver(
            WeatherType,
            device.DeviceNumber,
            device.DisplayName,
            device.Host,
            device.Port,
            device.UniqueId);

    public void UpdateWeatherEndpoint(
        AscomWeatherRegistration previous,
        AlpacaWeatherDevice device)
    {
        var previousValues = Profile.GetValues(WeatherType, previous.ProgId);
        // Optimistic check: the stored UniqueID must match the device, ignoring case, and host,
        // port and device number must still equal the values in previous. Any drift aborts before
        // writing.
        if (!string.Equals(Read(previousValues, UniqueId), device.UniqueId, StringComparison.OrdinalIgnoreCase) ||
            Read(previousValues, Host) != previous.Host ||
            Number(previousValues, Port) != previous.Port ||
            Number(previousValues, DeviceNumber) != previous.DeviceNumber)
        {
            throw new InvalidOperationException(
                "The ASCOM profile changed during setup. Check it before retrying.");
        }

        var desired = new Dictionary<string, string>(3)
        {
            [Host] = device.Host,
            [Port] = device.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [DeviceNumber] = device.DeviceNumber.ToString(
                System.Globalization.CultureInfo.InvariantCulture)
        };
        var modifiedNames = new List<string>();
        try
        {
            foreach (var (name, value) in desired)
            {
                // Values that are already correct are skipped and left off modifiedNames, so a
                // rollback never touches them.
                if (previousValues.TryGetValue(name, out string? existing) &&
                    existing == value)
                {
                    continue;
                }

                Profile.SetValue(WeatherType, previous.ProgId, name, value);
                modifiedNames.Add(name);
            }
        }
        catch (Exception ex)
        {
            var failures = new List<Exception>(1) { ex };
            // Undoes writes newest first. Each name is restored only if the UniqueID is unchanged
            // and the value is still the one written here.
            foreach (string name in ((IEnumerable<string>)modifiedNames).Reverse())
            {
                try
                {
                    var current = Profile.GetValues(WeatherType, previous.ProgId);
                    if (Read(current, UniqueId) != Read(previousValues, UniqueId) ||
                        Read(current, name) != desired[name])
                    {
                        throw new InvalidOperationException(
                            "ASCOM profile changed while restoring its endpoint.");
                    }

                    if (previousValues.TryGetValue(name, out string? original))
                    {
                        Profile.SetValue(
                            WeatherType,
                            previous.ProgId,
                            name,
                            original);
                    }
                    else
                    {
                        // A name that was absent before the update is deleted rather than set, so
                        // the profile returns to its earlier shape.
                        Profile.DeleteValue(WeatherType, previous.ProgId, name);
                    }
                }
                catch (Exception rollback)
                {
                    failures.Add(rollback);
                }
            }

            // The original failure comes first in the list, followed by one entry per rollback
            // step that failed.
            throw new AggregateException(
                "ASCOM endpoint update failed. Check the existing entry in ASCOM Diagnostics.",
                failures);
        }
    }

    private static string Read(IReadOnlyDictionary<string, string> values, string name)
        => values.TryGetValue(name, out string? value) ? value : "";

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so "11111" parses but " 80",
    /// "-1" and "" all give -1.
    /// </summary>
    private static int Number(IReadOnlyDictionary<string, string> values, string name)
        => int.TryParse(
            Read(values, name),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out int parsed)
            ? parsed
            : -1;

    private static AscomComMetadata ReadComMetadata(string progId)
    {
        var metadata = PlatformUtilities.GetComMetadata(progId, null);
        // COM types other than InDll and OutOfProcess map to Unknown.
        var serverKind = metadata.ComType switch
        {
            ComType.InDll => AscomComServerKind.InProcess,
            ComType.OutOfProcess => AscomComServerKind.OutOfProcess,
            _ => AscomComServerKind.Unknown
        };
        return new AscomComMetadata(
            metadata.ProgId,
            metadata.IsRegistered,
            serverKind,
            metadata.DllPath ?? "",
            metadata.DllArchitecture.ToString(),
            metadata.Is32BitCompatible,
            metadata.Is64BitCompatible);
    }

    private sealed class MutexLease : IDisposable
    {
        private Mutex _mutex;
        public MutexLease(Mutex mutex)
        {
            _mutex = mutex;
        }

        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
