/*
 * Decides once for each device serial whether to prompt for network setup.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public sealed class NetworkSetupPromptPolicy
{
    private readonly HashSet<string> _seenDevices = new(StringComparer.Ordinal);

    public bool TryPromptForDevice(DeviceInfo device, ConfigurationState configuration)
    {
        if (!configuration.RequiresNetworkSetup
            || device.ProductId != "QUAVANOR_DRARODEX"
            || string.IsNullOrWhiteSpace(device.SerialNumber))
            return false;

        // Add returns false for a serial already seen, so each device prompts at most once per
        // policy instance.
        return _seenDevices.Add(device.SerialNumber);
    }
}
