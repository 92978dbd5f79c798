/*
 * Dialog for editing the tags of one or more resources. It uses itself as data context so the XAML
 * can show SelectionSummary and edit TagsText. The caller reads TagsText once DialogResult is
 * true.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using ED2KHashTool.WpfApp.Features.UI;

namespace ED2KHashTool.WpfApp.Views.Windows;

/// <summary>统一编辑资源库标签的轻量弹窗。</summary>
public partial class ResourceTagsDialog : FluentWindow
{
    /// <summary>初始化弹窗标签编辑语义。</summary>
    public ResourceTagsDialog(int selectedCount, string initialTags)
    {
        InitializeComponent();
        // A count of 1 picks the single-resource prompt that asks for comma-separated tags. Any
        // other count, 0 included, uses the bulk message with that number.
        SelectionSummary = selectedCount == 1
            ? "编辑当前资源的标签,多个标签用半角逗号隔开"
            : $"准备统一更新 {selectedCount} 条资源的标签";
        TagsText = initialTags;
        // Both properties are set before DataContext because they raise no change notification, so
        // bindings only see their values when the context is set.
        DataContext = this;
        Loaded += (_, _) =>
        {
            TagsTextBox.Focus();
            TagsTextBox.SelectAll();
        };
    }

    /// <summary>统一标签文本。</summary>
    public string TagsText { get; set; } = string.Empty;

    /// <summary>当前选中范围说明。</summary>
    public string SelectionSummary { get; }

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
