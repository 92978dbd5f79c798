/*
 * Edits the board, subset, tags and note of one existing resource. The constructor fills the
 * inputs from the resource and loads the board choices, then the subset choices for the stored
 * board. After that, any board edit or selection reloads the subset list. Save trims the inputs
 * and compares them ordinally with the stored values. If nothing changed, the window just closes.
 * Otherwise it awaits `UpdateResourceDetailsAsync` and closes with a true result, or shows the
 * error and stays open. `_isSaving` blocks a second save while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using ED2KHashTool.WpfApp.Features.UI;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using ED2KHashTool.WpfApp.Services;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Views.Windows;

public partial class ResourceDetailsDialog : FluentWindow
{
    private readonly ResourceManagerService _resourceManagerService = new();
    private readonly AppDialogService _dialogService = AppDialogService.Instance;
    private readonly Ed2kResourceItem _resource;
    private readonly IReadOnlyList<Ed2kBoardItem> _boards;
    private readonly IReadOnlyList<Ed2kSubsetItem> _subsets;
    /// <summary>
    /// Set only while the update call is awaited, so repeated clicks cannot start overlapping
    /// saves.
    /// </summary>
    private bool _isSaving;

    public ResourceDetailsDialog(
        Ed2kResourceItem resource,
        IReadOnlyList<Ed2kBoardItem> boards,
        IReadOnlyList<Ed2kSubsetItem> subsets)
    {
        _resource = resource;
        _boards = boards;
        _subsets = subsets;

        InitializeComponent();
        DataContext = resource;
        // Board items are loaded before the board text is set, and the stored subset name is
        // passed in so it is kept if that board still offers it.
        InitializeBoardOptions();
        SetComboBoxText(BoardComboBox, resource.BoardName);
        RefreshSubsetOptions(resource.BoardName, resource.SubsetName);
        TagsTextBox.Text = resource.Tags;
        NoteTextBox.Text = resource.Note;
        // Handlers are attached only after the initial values are placed, so those assignments do
        // not trigger extra subset refreshes.
        BoardComboBox.SelectionChanged += BoardComboBox_OnSelectionChanged;
        // An editable ComboBox has no TextChanged event of its own; the routed event bubbling from
        // its inner text box catches typed board names.
        BoardComboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(BoardComboBox_OnTextChanged));

        Loaded += (_, _) => TagsTextBox.Focus();
    }

    private void CopyLinkButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_resource.Ed2kLink))
        {
            Clipboard.SetText(_resource.Ed2kLink);
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void DragRegion_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        WindowDragMoveHelper.TryBeginDrag(this, e);
    }

    private async void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isSaving)
        {
            return;
        }

        // Board and subset come from the typed combo text, not the selected item, so names that
        // are not in the lists can be saved too.
        var boardName = NormalizeComboBoxText(BoardComboBox);
        var subsetName = NormalizeComboBoxText(SubsetComboBox);
        var tags = TagsTextBox.Text?.Trim() ?? string.Empty;
        var note = NoteTextBox.Text?.Trim() ?? string.Empty;

        // The comparison is case-sensitive, so changing only the letter case of a board or tag
        // still counts as an edit and is saved.
        if (string.Equals(boardName, _resource.BoardName, StringComparison.Ordinal)
            && string.Equals(subsetName, _resource.SubsetName, StringComparison.Ordinal)
            && string.Equals(tags, _resource.Tags, StringComparison.Ordinal)
            && string.Equals(note, _resource.Note, StringComparison.Ordinal))
        {
            // `DialogResult` is left unset here, so the caller does not get true when nothing was
            // saved.
            Close();
            return;
        }

        _isSaving = true;
        try
        {
            await _resourceManagerService.UpdateResourceDetailsAsync(
                _resource.Id,
                boardName,
                subsetName,
                tags,
                note);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The window stays open with the inputs intact, so the user can correct them and save
            // again.
            await _dialogService.ShowErrorAsync("资源详细信息", ex.Message);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private void InitializeBoardOptions()
    {
        // Boards whose names differ only in case appear once; the first spelling wins.
        BoardComboBox.ItemsSource = _boards
            .Select(board => board.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// With a known board (matched case-insensitively), only that board's subsets are listed. With
    /// blank board text, only subsets whose `BoardId` is null are listed. An unknown typed board
    /// gives an empty list.
    /// </summary>
    private void RefreshSubsetOptions(string boardName, string subsetName = "")
    {
        var normalizedBoardName = boardName.Trim();
        var matchedBoard = _boards.FirstOrDefault(board => string.Equals(board.Name, normalizedBoardName, StringComparison.OrdinalIgnoreCase));
        var subsetOptions = _subsets
            .Where(subset => matchedBoard is null
                ? string.IsNullOrWhiteSpace(normalizedBoardName) && subset.BoardId is null
                : subset.BoardId == matchedBoard.Id)
            .Select(subset => subset.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        SubsetComboBox.ItemsSource = subsetOptions;

        var normalizedSubsetName = subsetName.Trim();
        // A requested subset is kept only if the options contain it. For example, "hd" with
        // options ["HD","SD"] keeps "hd" as typed.
        if (!string.IsNullOrWhiteSpace(normalizedSubsetName) && subsetOptions.Contains(normalizedSubsetName, StringComparer.OrdinalIgnoreCase))
        {
            SetComboBoxText(SubsetComboBox, normalizedSubsetName);
            return;
        }

        // Without a usable requested subset, the current text survives only if it is still an
        // option. Otherwise it becomes the first option, or empty when there are none.
        if (!subsetOptions.Contains(NormalizeComboBoxText(SubsetComboBox), StringComparer.OrdinalIgnoreCase))
        {
            SetComboBoxText(SubsetComboBox, subsetOptions.FirstOrDefault() ?? string.Empty);
        }
    }

    private void BoardComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshSubsetOptions(NormalizeComboBoxText(BoardComboBox));
    }

    private void BoardComboBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshSubsetOptions(NormalizeComboBoxText(BoardComboBox));
    }

    private static string NormalizeComboBoxText(ComboBox comboBox)
    {
        return comboBox.Text?.Trim() ?? string.Empty;
    }

    private static void SetComboBoxText(ComboBox comboBox, string value)
    {
        comboBox.Text = value?.Trim() ?? string.Empty;
    }
}
