/*
 * Dialog that asks for a single name. The caller passes the title, the prompt and the starting
 * text, then reads EnteredName after the dialog closes. DialogResult tells a confirm from a
 * cancel.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using ED2KHashTool.WpfApp.Features.UI;

namespace ED2KHashTool.WpfApp.Views.Windows;

/// <summary>资源库录入公共备注名的轻量弹窗。</summary>
public partial class ResourceNameDialog : FluentWindow
{
    /// <summary>初始化弹窗语义与输入值。</summary>
    public ResourceNameDialog(string title, string prompt, string initialValue = "")
    {
        InitializeComponent();
        Title = title;
        PromptTextBlock.Text = prompt;
        NameTextBox.Text = initialValue;
        // Focus and select-all wait for Loaded, so the first keystroke replaces the initial value.
        Loaded += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
    }

    /// <summary>返回用户输入的公共备注名。</summary>
    public string EnteredName => NameTextBox.Text?.Trim() ?? string.Empty;

    /// <summary>
    /// Confirm and cancel differ only in the DialogResult they set before closing the window.
    /// </summary>
    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void DragRegion_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        WindowDragMoveHelper.TryBeginDrag(this, e);
    }
}
