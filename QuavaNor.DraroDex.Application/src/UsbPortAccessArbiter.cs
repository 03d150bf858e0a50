/*
 * Grants at most one lease per port name and reports who holds a port when a second request is
 * refused. Disposing a lease hands the port back through Release, which takes the same lock as
 * TryAcquire.
 */
namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Serializes USB port ownership without exposing COM/serial types to
/// Application consumers.
/// </summary>
public sealed class UsbPortAccessArbiter : IUsbPortAccessArbiter
{
    private readonly object _gate = new();
    /// <summary>
    /// Port names are compared ordinally, ignoring case, so "com3" and "COM3" contend for the same
    /// lease.
    /// </summary>
    private readonly Dictionary<string, Lease> _leases = new(StringComparer.OrdinalIgnoreCase);

    public bool TryAcquire(
        string portName,
        UsbPortAccessOwner owner,
        out IUsbPortAccessLease? lease,
        out UsbPortAccessOwner? conflictingOwner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);

        lock (_gate)
        {
            if (_leases.TryGetValue(portName, out var existing))
            {
                lease = null;
                conflictingOwner = existing.Owner;
                return false;
            }

            var created = new Lease(this, portName, owner);
            _leases.Add(portName, created);
            lease = created;
            conflictingOwner = null;
            return true;
        }
    }

    private void Release(Lease lease)
    {
        lock (_gate)
        {
            // Removes the entry only when it is this exact lease object, so a different lease
            // stored under the same name stays in place.
            if (_leases.TryGetValue(lease.PortName, out var existing) &&
                ReferenceEquals(existing, lease))
            {
                _leases.Remove(lease.PortName);
            }
        }
    }

    private sealed class Lease(
        UsbPortAccessArbiter owner,
        string portName,
        UsbPortAccessOwner accessOwner) : IUsbPortAccessLease
    {
        private int _disposed;

        public string PortName { get; } = portName;

        public UsbPortAccessOwner Owner { get; } = accessOwner;

        public void Dispose()
        {
            // The exchange lets only the first Dispose call release the port, even if several
            // threads call it at once. Later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Release(this);
            }
        }
    }
}
