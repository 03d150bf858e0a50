namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>Colour family of a mini dashboard tile.</summary>
public enum MiniStatusTone
{
    Neutral,
    Success,
    Pending,
    Warning
}
