using System.Windows;
using System.Windows.Input;
using ED2KHashTool.WpfApp.Features.UI;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Views.Windows;

public partial class AppDialogWindow : FluentWindow
{
    public AppDialogWindow(
        string title,
        string message,
        string primaryButtonText,
        string closeButtonText,
        Window owner)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        TitleTextBlock.Text = title;
        MessageTextBlock.Text = message;
        PrimaryActionButton.Content = primaryButtonText;
        // A blank close text hides that button, leaving a single-action dialog.
        if (string.IsNullOrWhiteSpace(closeButtonText))
        {
            CloseActionButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            CloseActionButton.Content = closeButtonText;
        }
    }

    /// <summary>
    /// Stays None unless the primary button is pressed, including when the window is closed by
    /// other means.
    /// </summary>
    public ContentDialogResult Result { get; private set; } = ContentDialogResult.None;

    private void PrimaryActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        Result = ContentDialogResult.Primary;
        DialogResult = true;
        Close();
    }

    private void CloseActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        Result = ContentDialogResult.None;
        DialogResult = false;
        Close();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Result = ContentDialogResult.None;
        DialogResult = false;
        Close();
    }

    private void DragRegion_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The title strip is transparent rather than null so it is hit-tested and the whole strip
        // can be dragged.
        WindowDragMoveHelper.TryBeginDrag(this, e);
    }
}
