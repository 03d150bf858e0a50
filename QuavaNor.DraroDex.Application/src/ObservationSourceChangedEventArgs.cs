using QuavaNor.DraroDex.DeviceSdk;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Raised by <see cref="IEthernetConnectionService" /> when its
/// active <see cref="IDeviceObservationSource" /> changes.
/// </summary>
public sealed class ObservationSourceChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both values are stored unchecked; Source may be null, as the service's ObservationSource may
    /// be.
    /// </summary>
    public ObservationSourceChangedEventArgs(long generation, IDeviceObservationSource? source)
    {
        Generation = generation;
        Source = source;
    }

    public long Generation { get; }

    public IDeviceObservationSource? Source { get; }
}
