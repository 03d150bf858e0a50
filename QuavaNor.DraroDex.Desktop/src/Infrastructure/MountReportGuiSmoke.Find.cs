using System.Windows;
using System.Windows.Media;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal static partial class MountReportGuiSmoke
{
    /// <summary>
    /// The first element of type T in the visual tree below root, depth first, or null.
    /// </summary>
    private static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) return match;
            if (Find<T>(child) is { } nested) return nested;
        }

        return null;
    }
}
