// Stand-in for the ASCOM.Common types that WindowsAscomPlatformGateway uses (the ASCOM packages are not
// served here).
namespace ASCOM.Common;

/// <summary>The ASCOM device types; the gateway uses ObservingConditions.</summary>
public enum DeviceTypes
{
    ObservingConditions
}
