/*
 * Event data for device sessions: one type pairs a DeviceSnapshot with the session generation it
 * belongs to, and the other reports a generation number along with whether the session is
 * connected.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed class DeviceSnapshotSessionEventArgs : EventArgs
{
    public DeviceSnapshotSessionEventArgs(DeviceSnapshot snapshot, long sessionGeneration)
    {
        Snapshot = snapshot;
        SessionGeneration = sessionGeneration;
    }

    public DeviceSnapshot Snapshot { get; }

    public long SessionGeneration { get; }
}

public sealed class DeviceSessionGenerationChangedEventArgs : EventArgs
{
    public DeviceSessionGenerationChangedEventArgs(long sessionGeneration, bool connected)
    {
        SessionGeneration = sessionGeneration;
        Connected = connected;
    }

    public long SessionGeneration { get; }

    public bool Connected { get; }
}
