/*
 * Chooses a target board and subset for moving a number of selected resources. The window is its
 * own `DataContext`, so the XAML binds to the summary, board options and subset options declared
 * here. Board options start with a fixed Id 0 entry followed by the real boards sorted by name.
 * Each board change reloads the subset options for that Id while keeping the subset text already
 * typed. After a true result, the caller reads `SelectedBoardId`, `SelectedBoardName` and
 * `SubsetName`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ED2KHashTool.WpfApp.Features.UI;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Views.Windows;

public partial class ResourceMoveDialog : FluentWindow
{
    private readonly IReadOnlyList<Ed2kSubsetItem> _allSubsets;

    public ResourceMoveDialog(
        IReadOnlyList<Ed2kBoardItem> boards,
        IReadOnlyList<Ed2kSubsetItem> subsets,
        int selectedCount)
    {
        InitializeComponent();

        DataContext = this;
        _allSubsets = subsets;
        SelectionSummary = $"准备移动 {selectedCount} 条资源到指定板块或子集。";

        // Id 0 stands for no board; `ReloadSubsetOptions` maps subsets with a null `BoardId` to it
        // through `GetValueOrDefault`.
        BoardOptions.Add(new ResourceMoveBoardOption { Id = 0, Name = "未分类" });
        foreach (var board in boards.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            BoardOptions.Add(new ResourceMoveBoardOption { Id = board.Id, Name = board.Name });
        }

        // Starts on the Id 0 entry because it is always added first.
        SelectedBoardId = BoardOptions.FirstOrDefault()?.Id ?? 0;
        ReloadSubsetOptions(SelectedBoardId);

        Loaded += (_, _) => BoardComboBox.Focus();
    }

    public string SelectionSummary { get; }

    public long SelectedBoardId { get; set; }

    /// <summary>
    /// Looks up the selected Id's name. The Id 0 entry's label yields empty, so callers get an
    /// empty board name for the no-board choice.
    /// </summary>
    public string SelectedBoardName => BoardOptions.FirstOrDefault(item => item.Id == SelectedBoardId)?.Name == "未分类"
        ? string.Empty
        : BoardOptions.FirstOrDefault(item => item.Id == SelectedBoardId)?.Name ?? string.Empty;

    public ObservableCollection<ResourceMoveBoardOption> BoardOptions { get; } = [];

    public ObservableCollection<string> SubsetOptions { get; } = [];

    public string SubsetName { get; set; } = string.Empty;

    private void BoardComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A `SelectedValue` that is not a long, such as null, is treated as the Id 0 entry.
        SelectedBoardId = BoardComboBox.SelectedValue is long boardId ? boardId : 0;
        ReloadSubsetOptions(SelectedBoardId);
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        // `SubsetName` is taken from the typed text at confirm time, so a name not in the list is
        // passed on as typed.
        SubsetName = SubsetComboBox.Text?.Trim() ?? string.Empty;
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

    private void ReloadSubsetOptions(long boardId)
    {
        // The typed text is saved before the options are cleared and restored afterwards, so
        // switching boards keeps what the user entered.
        var typedSubsetName = SubsetComboBox?.Text?.Trim() ?? SubsetName.Trim();
        SubsetOptions.Clear();
        // Names that differ only in case appear once, sorted case-insensitively.
        foreach (var subsetName in _allSubsets
                     .Where(item => item.BoardId.GetValueOrDefault() == boardId)
                     .Select(item => item.Name)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            SubsetOptions.Add(subsetName);
        }

        if (SubsetComboBox is not null)
        {
            SubsetComboBox.Text = typedSubsetName;
        }

        SubsetName = typedSubsetName;
    }
}

/// <summary>
/// One board choice in the move dialog; Id 0 is used for the no-board entry.
/// </summary>
public sealed class ResourceMoveBoardOption
{
    public long Id { get; init; }

    public string Name { get; init; } = string.Empty;
}
