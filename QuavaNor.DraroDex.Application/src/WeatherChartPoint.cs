namespace QuavaNor.DraroDex.Application;

public sealed partial record WeatherChartPoint
{
    /// <summary>A point with a gap reason marks a break in the series and carries no values.</summary>
    public bool IsGap => GapReason is not null;
}
