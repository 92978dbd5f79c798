/*
 * Dialog that collects a subset name and the board it belongs to. The caller supplies the board
 * list and shows the dialog. When DialogResult is true, the caller reads SelectedBoardId and
 * EnteredSubsetName.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using ED2KHashTool.WpfApp.Features.UI;
using ED2KHashTool.WpfApp.Models.ResourceManager;

namespace ED2KHashTool.WpfApp.Views.Windows;

/// <summary>录入资源子集名称与所属板块的轻量弹窗。</summary>
public partial class ResourceSubsetDialog : FluentWindow
{
    /// <summary>初始化弹窗。</summary>
    public ResourceSubsetDialog(IReadOnlyList<Ed2kBoardItem> boards)
    {
        InitializeComponent();
        BoardComboBox.ItemsSource = boards;
        // The first board is preselected. An empty list leaves nothing selected, and in that case
        // SelectedBoardId reads 0, as it does whenever SelectedValue is not a long.
        BoardComboBox.SelectedIndex = boards.Count > 0 ? 0 : -1;
        Loaded += (_, _) => SubsetNameTextBox.Focus();
    }

    /// <summary>获取用户选择的板块标识。</summary>
    public long SelectedBoardId => BoardComboBox.SelectedValue is long value ? value : 0;

    /// <summary>获取用户输入的子集名称。</summary>
    public string EnteredSubsetName => SubsetNameTextBox.Text?.Trim() ?? string.Empty;

    /// <summary>
    /// Confirm does not check the name or the board, so callers must handle an empty name and a
    /// board id of 0.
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
