/*
 * Holds an immutable snapshot of mount status. Positional values come from the constructor, with
 * Configured and PulseOperationId nullable and Diagnostics kept as a raw JSON element. Nine detail
 * sub-states are settable only through init accessors, so they can be given in an object
 * initializer or a with-expression.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.Domain;

public sealed record MountState(
	bool? Configured,
	DomainEnum Variant,
	DomainEnum PowerState,
	DomainEnum PowerStateSource,
	DomainEnum Status,
	uint? PulseOperationId,
	DomainEnum PulseResult,
	JsonElement Diagnostics)
{
	/// <summary>
	/// A sub-state not set in an initializer keeps its default: Unknown, or Idle for Test,
	/// JulianDateMeasurement and WeatherDelivery.
	/// </summary>
	public MountPulseState Pulse { get; init; } = MountPulseState.Unknown;
	public MountTransportState Transport { get; init; } = MountTransportState.Unknown;
	public MountStatusState StatusDetail { get; init; } = MountStatusState.Unknown;
	public MountProbeState Probe { get; init; } = MountProbeState.Unknown;
	public MountTestState Test { get; init; } = MountTestState.Idle;
	public MountJulianDateMeasurementState JulianDateMeasurement { get; init; } = MountJulianDateMeasurementState.Idle;
	public WeatherDeliveryState WeatherDelivery { get; init; } = WeatherDeliveryState.Idle;
	public RefractionState Refraction { get; init; } = RefractionState.Unknown;
	public LocationSynchronizationState LocationSynchronization { get; init; } = LocationSynchronizationState.Unknown;
}
