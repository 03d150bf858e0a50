/*
 * IOException for a USB service port that cannot be used, keeping the cause as InnerException.
 */
namespace QuavaNor.DraroDex.Application;

public sealed class UsbServicePortUnavailableException : IOException
{
    public UsbServicePortUnavailableException(string portName, Exception inner)
        : base($"USB SERVICE port {portName} is temporarily unavailable.", inner)
    {
    }
}
