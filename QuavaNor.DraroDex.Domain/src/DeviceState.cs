/*
 * Immutable records describe device data: pages of sequenced events, a snapshot split into eight
 * optional sections, and the status of a command. MarkDisconnected uses a record `with` copy, so
 * callers get a new snapshot whose present sections are tagged stale, while the original stays
 * unchanged.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace QuavaNor.DraroDex.Domain;

public sealed record DeviceEvent(uint Sequence, ulong? UptimeMs, DomainEnum Code, JsonElement Data);

public sealed record EventPage(uint AfterSequence, uint OldestSequence, uint LatestSequence, bool HistoryTruncated, bool HasMore, ImmutableArray<DeviceEvent> Events, JsonElement Diagnostics);

public sealed record DeviceSnapshot(
    SnapshotValue<DeviceInfo>? DeviceInfo = null,
    SnapshotValue<NetworkState>? Network = null,
    SnapshotValue<ConfigurationState>? Configuration = null,
    SnapshotValue<MountState>? Mount = null,
    SnapshotValue<WeatherState>? Weather = null,
    SnapshotValue<GpsState>? Gps = null,
    SnapshotValue<EventPage>? Events = null,
    SnapshotValue<PowerScheduleState>? PowerSchedule = null
)
{
    /// <summary>
    /// Every section is null here, so MarkDisconnected on this instance yields an equal snapshot,
    /// still all null.
    /// </summary>
    public static DeviceSnapshot Empty { get; } = new();

    /// <summary>
    /// A section is only retagged if it was present, so the snapshot never gains data it did not
    /// have.
    /// </summary>
    public DeviceSnapshot MarkDisconnected() =>
        this with
        {
            DeviceInfo = Stale(DeviceInfo),
            Network = Stale(Network),
            Configuration = Stale(Configuration),
            Mount = Stale(Mount),
            Weather = Stale(Weather),
            Gps = Stale(Gps),
            Events = Stale(Events),
            PowerSchedule = Stale(PowerSchedule),
        };

    /// <summary>
    /// The null-conditional call returns null for an absent section instead of creating one, so
    /// WithQuality runs only on present values.
    /// </summary>
    private static SnapshotValue<T>? Stale<T>(SnapshotValue<T>? value) =>
        value?.WithQuality(DataQuality.Stale);
}

public sealed record OperationStatus(
    string Command,
    OperationState State,
    uint? OperationId,
    string? RawResult = null,
    string? Detail = null
);
