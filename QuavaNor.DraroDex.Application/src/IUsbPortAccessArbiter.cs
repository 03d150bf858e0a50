/*
 * TryAcquire either grants a disposable lease on a named port to one of two owners or reports the
 * owner already holding it.
 */
namespace QuavaNor.DraroDex.Application;

public enum UsbPortAccessOwner
{
    Service,
    FirmwareUpdater,
}

public interface IUsbPortAccessArbiter
{
    bool TryAcquire(
        string portName,
        UsbPortAccessOwner owner,
        out IUsbPortAccessLease? lease,
        out UsbPortAccessOwner? conflictingOwner);
}

public interface IUsbPortAccessLease : IDisposable
{
    string PortName { get; }

    UsbPortAccessOwner Owner { get; }
}
