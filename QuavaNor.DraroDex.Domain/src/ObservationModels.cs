/*
 * Defines combinable bit flags for the parts of an observation, plus an enum of the sources an
 * observation can come from.
 */
using System;

namespace QuavaNor.DraroDex.Domain;

[Flags]
public enum ObservationComponents
{
    None = 0,
    DeviceInfo = 1 << 0,
    Network = 1 << 1,
    Configuration = 1 << 2,
    Mount = 1 << 3,
    Weather = 1 << 4,
    Gps = 1 << 5,
    Events = 1 << 6,
    PowerSchedule = 1 << 7,
    /// <summary>
    /// All ORs the eight single bits together, giving 255, so any new component must be added here
    /// too.
    /// </summary>
    All = DeviceInfo | Network | Configuration | Mount | Weather | Gps | Events | PowerSchedule
}

public enum ObservationSource
{
    SessionEstablished,
    SessionLost,
    SnapshotReadback,
    DeviceInfoReadback,
    NetworkReadback,
    ConfigurationReadback,
    MountReadback,
    WeatherReadback,
    GpsReadback,
    EventsReadback,
    PowerScheduleReadback,
    Telemetry,
    Event
}
