// Stand-in for the ASCOM.Com platform members that WindowsAscomPlatformGateway calls (the ASCOM platform
// is Windows COM and its packages are not served here). The Profile lives in memory for the process;
// dynamic drivers created here count as registered 64-bit local servers.
using ASCOM.Common;

namespace ASCOM.Com;

/// <summary>How a COM class is served.</summary>
public enum ComType
{
    Unknown,
    InDll,
    OutOfProcess
}

/// <summary>One registered driver: its ProgID and display name.</summary>
public sealed record AscomRegistration(string ProgID, string Name);

/// <summary>The COM registration facts of a ProgID.</summary>
public sealed record ComMetadata(
    string ProgId,
    bool IsRegistered,
    ComType ComType,
    string? DllPath,
    string DllArchitecture,
    bool Is32BitCompatible,
    bool Is64BitCompatible);

public static class PlatformUtilities
{
    public static int MajorVersion => 7;
    public static int MinorVersion => 0;
    public static int ServicePack => 1;
    public static int BuildNumber => 4438;

    public static bool IsPlatformInstalled() => true;

    public static bool IsMinimumRequiredVersion(int major, int minor, int servicePack, int build)
        => new Version(MajorVersion, MinorVersion, ServicePack, BuildNumber)
            >= new Version(major, minor, servicePack, build);

    /// <summary>
    /// Registers the next free ASCOM.AlpacaDynamicN ProgID for the device type and stores the Alpaca
    /// endpoint in its Profile values. Returns the new ProgID.
    /// </summary>
    public static string CreateDynamicDriver(
        DeviceTypes deviceType,
        int deviceNumber,
        string description,
        string ipAddress,
        int port,
        string uniqueId)
    {
        lock (Profile.Gate)
        {
            var number = 1;
            while (Profile.Exists(deviceType, $"ASCOM.AlpacaDynamic{number}.{deviceType}"))
            {
                number++;
            }

            var progId = $"ASCOM.AlpacaDynamic{number}.{deviceType}";
            Profile.Register(deviceType, progId, description);
            Profile.SetValue(deviceType, progId, "IP Address", ipAddress);
            Profile.SetValue(deviceType, progId, "Port Number", port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Profile.SetValue(deviceType, progId, "Remote Device Number", deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Profile.SetValue(deviceType, progId, "UniqueID", uniqueId);
            return progId;
        }
    }

    /// <summary>A ProgID known to the Profile is a registered 64-bit local server.</summary>
    public static ComMetadata GetComMetadata(string progId, string? clsid)
    {
        var registered = Profile.IsKnown(progId);
        return new ComMetadata(
            progId,
            registered,
            registered ? ComType.OutOfProcess : ComType.Unknown,
            null,
            "None",
            registered,
            registered);
    }
}

public static class Profile
{
    internal static readonly object Gate = new();
    private static readonly Dictionary<(DeviceTypes, string), (string Name, Dictionary<string, string> Values)> Drivers = [];

    public static List<AscomRegistration> GetDrivers(DeviceTypes deviceType)
    {
        lock (Gate)
        {
            return [.. Drivers
                .Where(entry => entry.Key.Item1 == deviceType)
                .Select(entry => new AscomRegistration(entry.Key.Item2, entry.Value.Name))];
        }
    }

    public static Dictionary<string, string> GetValues(DeviceTypes deviceType, string progId)
    {
        lock (Gate)
        {
            return new Dictionary<string, string>(Driver(deviceType, progId).Values);
        }
    }

    public static void SetValue(DeviceTypes deviceType, string progId, string name, string value)
    {
        lock (Gate)
        {
            Driver(deviceType, progId).Values[name] = value;
        }
    }

    public static void DeleteValue(DeviceTypes deviceType, string progId, string name)
    {
        lock (Gate)
        {
            Driver(deviceType, progId).Values.Remove(name);
        }
    }

    internal static bool Exists(DeviceTypes deviceType, string progId) => Drivers.ContainsKey((deviceType, progId));

    internal static bool IsKnown(string progId)
    {
        lock (Gate)
        {
            return Drivers.Keys.Any(key => string.Equals(key.Item2, progId, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static void Register(DeviceTypes deviceType, string progId, string name)
        => Drivers[(deviceType, progId)] = (name, new Dictionary<string, string>());

    private static (string Name, Dictionary<string, string> Values) Driver(DeviceTypes deviceType, string progId)
        => Drivers.TryGetValue((deviceType, progId), out var driver)
            ? driver
            : throw new InvalidOperationException($"{progId} is not registered for {deviceType}.");
}
