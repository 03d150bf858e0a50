/*
 * Two exception types that mark a firmware update as not ready; each only passes its message to
 * InvalidOperationException.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

public sealed class FirmwareUpdateSnapshotNotReadyException : InvalidOperationException
{
    public FirmwareUpdateSnapshotNotReadyException(string message) : base(message)
    {
    }
}

public sealed class FirmwareUpdateIdentityNotReadyException : InvalidOperationException
{
    public FirmwareUpdateIdentityNotReadyException(string message) : base(message)
    {
    }
}
