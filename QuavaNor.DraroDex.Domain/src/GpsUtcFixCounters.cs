using System;
using System.Globalization;

namespace QuavaNor.DraroDex.Domain;

/// <summary>Latest dated GPS component and its bounded freshness state.</summary>
/// <remarks>
/// Constraints: Date/Time are parsed Zulu components, not a computed timestamp.
/// </remarks>
public sealed record GpsUtcState(DomainEnum Cache, string? Source, ulong? AgeMs, string? Date, string? Time, string? SampleUtc, string? ReceiverDataStatus, bool? ReceiverDataValid)
{
	/// <summary>
	/// Since IsTelemetrySnapshot is false and ReceiverDataValid is null, this instance can still
	/// estimate from a valid timing snapshot.
	/// </summary>
	public static GpsUtcState Unknown { get; } = new GpsUtcState(DomainEnum.Parse(null, "NO_SAMPLE", "PARSED"), null, null, null, null, null, null, null);

	/// <summary>
	/// Defaults to false. When set, EstimateAtSnapshot ignores the timing snapshot and receiver
	/// Date/Time and uses only SampleUtc.
	/// </summary>
	public bool IsTelemetrySnapshot { get; init; }

	/// <summary>Estimate the UTC time at the snapshot.</summary>
	/// <remarks>
	/// Telemetry snapshots use only a valid SampleUtc plus AgeMs; otherwise a valid timing snapshot
	/// is preferred, then valid receiver Date/Time plus AgeMs. Returns null when none applies.
	/// </remarks>
	public DateTimeOffset? EstimateAtSnapshot(GpsTimingState timing) =>
		IsTelemetrySnapshot
			? ReceiverDataValid == true && TryParseUtc(SampleUtc, out DateTimeOffset sample)
				? AddAge(sample)
				: null
			: timing.SnapshotUtcValid == true && TryParseUtc(timing.SnapshotUtc, out DateTimeOffset estimate)
				? estimate
				: ReceiverDataValid == true && Date is not null && Time is not null && TryParseUtc(Date + "T" + Time, out DateTimeOffset receiver)
					? AddAge(receiver)
					: null;

	/// <summary>Add the captured age to a timestamp.</summary>
	/// <remarks>
	/// Returns null when no age is present or the result is out of range.
	/// </remarks>
	private DateTimeOffset? AddAge(DateTimeOffset timestamp)
	{
		if (AgeMs is not ulong age) return null;
		// A missing age yields no estimate rather than the unaged timestamp, so a parsed time is
		// never reported without its age applied.
		try { return timestamp.AddMilliseconds(age); }
		catch (ArgumentOutOfRangeException) { return null; }
	}

	/// <summary>Parse the culture-invariant UTC component used by GPS output models.</summary>
	/// <remarks>
	/// Values without an offset are taken as UTC; results are adjusted to UTC.
	/// </remarks>
	private static bool TryParseUtc(string? value, out DateTimeOffset timestamp) =>
		DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out timestamp);
}

/// <summary>Satellite-fix quality with independent observation ages.</summary>
public sealed record GpsFixState(int? GgaQuality, int? FixType, int? SatellitesUsed, int? SatellitesInView, double? Hdop, double? Pdop, double? Vdop, ulong? GgaAgeMs, ulong? GsaAgeMs, ulong? GsvAgeMs)
{
	public static GpsFixState Unknown { get; } = new GpsFixState(null, null, null, null, null, null, null, null, null, null);
}

/// <summary>GPS port counters; all values are nullable.</summary>
public sealed record GpsCounters(ulong? ReceivedBytes, ulong? ValidSentences, ulong? MalformedSentences, ulong? ChecksumFailures, ulong? DomainParseFailures, ulong? GsvSequenceFailures)
{
	/// <summary>
	/// Counters are null rather than zero here, so "not reported" stays distinct from a real count
	/// of zero.
	/// </summary>
	public static GpsCounters Empty { get; } = new GpsCounters(null, null, null, null, null, null);
}
