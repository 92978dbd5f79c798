using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ED2KHashTool.WpfApp.Features.UI;

/// <summary>
/// Starts a window drag on a left mouse press, unless the press originates from a
/// ButtonBase, so that buttons keep receiving their own clicks.
/// </summary>
internal static partial class WindowDragMoveHelper
{
    public static void TryBeginDrag(Wpf.Ui.Controls.FluentWindow window, MouseButtonEventArgs e)
    {
        // Only a fresh left press starts a drag, and presses inside any button ancestor are left
        // for the button.
        if (e.ChangedButton != MouseButton.Left ||
            e.ButtonState != MouseButtonState.Pressed ||
            FindVisualParent<ButtonBase>(e.OriginalSource as System.Windows.DependencyObject) != null)
        {
            return;
        }

        try
        {
            window.DragMove();
            // Marked handled only after a drag ran, so ignored presses still reach other handlers.
            e.Handled = true;
        }
        catch
        {
            // Can throw under unusual input/focus states; non-fatal, window stays put.
        }
    }
}
