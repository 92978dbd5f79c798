using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ED2KHashTool.WpfApp.Features.UI;

internal static partial class WindowDragMoveHelper
{
    /// <summary>
    /// 从给定元素（含其自身）向上查找第一个 T 类型的祖先；找不到时返回 null。
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child)
        where T : DependencyObject
    {
        // Content elements such as Run are not visuals, so they are climbed through their logical
        // parent instead.
        for (var current = child;
             current is not null;
             current = current is Visual or Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }
}
