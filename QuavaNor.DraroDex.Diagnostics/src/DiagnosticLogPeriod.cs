namespace QuavaNor.DraroDex.Diagnostics;

/// <summary>Defines the date range whose diagnostic logs are submitted.</summary>
/// <param name="From">The first date to include.</param>
/// <param name="Through">The final date to include.</param>
public sealed record DiagnosticLogPeriod(
    DateOnly From,
    DateOnly Through);
