using QuavaNor.DraroDex.Desktop;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

public sealed class PageViewportLayoutTests
{
    /// <summary>
    /// A scrollbar appears exactly when the page is under its minimum in that direction, counting
    /// the room the other scrollbar takes (page minimum 760 × 520, bars 17 wide).
    /// </summary>
    [Theory]
    [InlineData(1000, 800, 1000, 800, false, false)]
    [InlineData(760, 520, 760, 520, false, false)]
    [InlineData(700, 800, 760, 783, true, false)]
    [InlineData(1000, 500, 983, 520, false, true)]
    [InlineData(770, 510, 760, 520, true, true)]
    public void ScrollbarsAppearOnlyBelowTheMinimumSize(
        double width, double height, double pageWidth, double pageHeight, bool horizontal, bool vertical)
    {
        var result = PageViewportLayout.Calculate(width, height, 760, 520, 17, 17);

        Assert.Equal(new PageViewportLayout.Result(pageWidth, pageHeight, horizontal, vertical), result);
    }
}
