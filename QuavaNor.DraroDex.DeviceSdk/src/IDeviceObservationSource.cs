/*
 * Contract for reading an observation pipeline snapshot and subscribing, from now or after a given
 * sequence, with an optional capacity.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.DeviceSdk;

public interface IDeviceObservationSource
{
    ObservationPipelineSnapshot GetSnapshot();
    DeviceObservationSubscription Subscribe(int? capacity = null);
    DeviceObservationSubscription SubscribeFrom(long afterSequence, int? capacity = null);
}
