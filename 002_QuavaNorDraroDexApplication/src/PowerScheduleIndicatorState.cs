using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.DeviceSdk.Protocol;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Zero, the default value, is Unavailable.
/// </summary>
public enum PowerScheduleIndicatorState
{
    Unavailable,
    Off,
    Waiting,
    On,
    Fault
}
