namespace QuavaNor.DraroDex.Desktop;

/// <summary>
/// Sizes the page host inside the main window's scroller: the page fills the viewport, and a
/// scrollbar appears exactly when the page would be smaller than its minimum size in that
/// direction. A shown scrollbar takes its own width or height from the viewport, which can in turn
/// bring the other one.
/// </summary>
public static class PageViewportLayout
{
    public readonly record struct Result(double Width, double Height, bool HorizontalScroll, bool VerticalScroll);

    public static Result Calculate(
        double width,
        double height,
        double minWidth,
        double minHeight,
        double verticalScrollWidth,
        double horizontalScrollHeight)
    {
        var horizontal = false;
        var vertical = false;
        // Two passes settle the pair: the second sees the space the first pass's bars take.
        for (var pass = 0; pass < 2; pass++)
        {
            horizontal = width - (vertical ? verticalScrollWidth : 0) < minWidth;
            vertical = height - (horizontal ? horizontalScrollHeight : 0) < minHeight;
        }

        var availableWidth = width - (vertical ? verticalScrollWidth : 0);
        var availableHeight = height - (horizontal ? horizontalScrollHeight : 0);
        return new Result(
            Math.Max(minWidth, availableWidth),
            Math.Max(minHeight, availableHeight),
            horizontal,
            vertical);
    }
}
