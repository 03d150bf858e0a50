using System.Text.Json;

namespace QuavaNor.DraroDex.Domain;

/// <summary>
/// Immutable aggregate of the on-device power schedule: configuration, write/clock/runtime, and
/// lifecycle.
/// </summary>
public sealed record PowerScheduleState(
    DomainEnum State,
    uint? Revision,
    PowerScheduleConfiguration Configuration,
    PowerScheduleWriteState LastWrite,
    PowerScheduleClockState Clock,
    PowerScheduleRuntimeState Runtime,
    PowerScheduleHistoryState LastEvent,
    JsonElement Diagnostics);
