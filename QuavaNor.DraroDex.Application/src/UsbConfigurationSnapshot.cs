/*
 * Positional record holding a device's info together with its configuration state.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public sealed record UsbConfigurationSnapshot(DeviceInfo Device, ConfigurationState Configuration);
