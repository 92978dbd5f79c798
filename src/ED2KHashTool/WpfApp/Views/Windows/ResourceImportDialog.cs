/*
 * Collects the settings and sources for a bulk import: target board and subset, tags, note, a
 * favorite flag, text files picked from disk, and pasted text. The constructor seeds the inputs
 * from the caller's defaults. It replaces an unknown board with the first known one and loads that
 * board's subsets before the change handlers are attached. After the dialog returns true, the
 * caller reads the trimmed `Entered*` values and `ImportSources`. `ImportSources` is rebuilt on
 * each read from the picked files plus the paste box. Unlike the details dialog, every subset
 * refresh here resets the subset text to the requested name or the first option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using ED2KHashTool.WpfApp.Features.UI;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using ED2KHashTool.WpfApp.Services;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Views.Windows;

public partial class ResourceImportDialog : FluentWindow
{
    private readonly IReadOnlyList<Ed2kBoardItem> _boards;
    private readonly IReadOnlyList<Ed2kSubsetItem> _subsets;
    /// <summary>
    /// Holds the contents read from the last file pick only; each new pick replaces it.
    /// </summary>
    private readonly List<Ed2kImportSource> _fileSources = [];

    public ResourceImportDialog(
        string boardName,
        string subsetName,
        string tags,
        string note,
        bool markAsFavorite,
        IReadOnlyList<Ed2kBoardItem> boards,
        IReadOnlyList<Ed2kSubsetItem> subsets,
        string initialContent = "")
    {
        InitializeComponent();

        _boards = boards;
        _subsets = subsets;

        TagsTextBox.Text = tags;
        NoteTextBox.Text = note;
        ImportContentTextBox.Text = string.IsNullOrWhiteSpace(initialContent) ? string.Empty : initialContent.Trim();
        MarkFavoriteCheckBox.IsChecked = markAsFavorite;
        InitializeBoardOptions();

        // For example, "movies" with a board named "Movies" becomes "Movies". An unmatched name
        // falls back to the first board.
        var effectiveBoardName = ResolveInitialBoardName(boardName);
        SetComboBoxText(BoardComboBox, effectiveBoardName);
        // The caller's subset name is passed only here; later refreshes pass none and so reset the
        // subset to the first option.
        RefreshSubsetOptions(effectiveBoardName, subsetName);
        BoardComboBox.SelectionChanged += BoardComboBox_OnSelectionChanged;
        BoardComboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(BoardComboBox_OnTextChanged));

        Loaded += (_, _) => ImportContentTextBox.Focus();
    }

    /// <summary>
    /// These values are computed from the controls on every read and are trimmed, with null text
    /// read as empty.
    /// </summary>
    public string EnteredBoardName => NormalizeComboBoxText(BoardComboBox);

    public string EnteredSubsetName => NormalizeComboBoxText(SubsetComboBox);

    public string EnteredTags => TagsTextBox.Text?.Trim() ?? string.Empty;

    public string EnteredNote => NoteTextBox.Text?.Trim() ?? string.Empty;

    /// <summary>
    /// An unchecked or indeterminate (null) check box both count as false.
    /// </summary>
    public bool MarkAsFavorite => MarkFavoriteCheckBox.IsChecked == true;

    public IReadOnlyList<Ed2kImportSource> ImportSources
    {
        get
        {
            // A new list is built on each read, so callers cannot alter the stored file sources
            // through it.
            var sources = new List<Ed2kImportSource>(_fileSources);
            var pastedContent = ImportContentTextBox.Text?.Trim() ?? string.Empty;
            // Pasted text is added after the file sources, and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(pastedContent))
            {
                sources.Add(new Ed2kImportSource
                {
                    SourceName = "粘贴内容",
                    Content = pastedContent
                });
            }

            return sources;
        }
    }

    private void PickFilesButton_OnClick(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
            Multiselect = true
        };

        // Cancelling the picker keeps the previous selection and summary unchanged.
        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        _fileSources.Clear();
        // Counts files that could not be read so the summary can report them.
        var unreadableCount = 0;
        foreach (var fileName in openFileDialog.FileNames)
        {
            try
            {
                // `SourceName` drops folder and extension, so same-named files from different
                // folders get the same `SourceName`.
                _fileSources.Add(new Ed2kImportSource
                {
                    SourceName = Path.GetFileNameWithoutExtension(fileName),
                    Content = File.ReadAllText(fileName)
                });
            }
            catch
            {
                // A file that cannot be read is left out, and the summary says how many were.
                unreadableCount++;
            }
        }

        // For example, three chosen files with one unreadable give a count of 2 plus a note of 1
        // unreadable. If all fail, the no-files text is shown with the failure count.
        FileSummaryTextBlock.Text = (_fileSources.Count == 0
            ? "尚未选择文件"
            : $"已选择 {_fileSources.Count} 个文本文件")
            + (unreadableCount > 0 ? $"，{unreadableCount} 个文件无法读取" : string.Empty);
    }

    /// <summary>
    /// Nothing is checked here; `ImportSources` may be empty when the caller reads it.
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

    private void InitializeBoardOptions()
    {
        BoardComboBox.ItemsSource = _boards
            .Select(board => board.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private void RefreshSubsetOptions(string boardName, string subsetName = "")
    {
        var normalizedBoardName = boardName.Trim();
        var matchedBoard = _boards.FirstOrDefault(board => string.Equals(board.Name, normalizedBoardName, StringComparison.OrdinalIgnoreCase));
        // With a matched board, only its subsets are listed. With blank board text, only subsets
        // with a null `BoardId` are listed. An unknown typed board gives no options.
        var subsetOptions = _subsets
            .Where(subset => matchedBoard is null
                ? string.IsNullOrWhiteSpace(normalizedBoardName) && subset.BoardId is null
                : subset.BoardId == matchedBoard.Id)
            .Select(subset => subset.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        SubsetComboBox.ItemsSource = subsetOptions;

        // The subset text is always overwritten, so a typed subset is lost whenever the board text
        // changes.
        SetComboBoxText(SubsetComboBox, ResolveInitialSubsetName(subsetOptions, subsetName));
    }

    private void BoardComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshSubsetOptions(EnteredBoardName);
    }

    private void BoardComboBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshSubsetOptions(EnteredBoardName);
    }

    /// <summary>
    /// Matches case-insensitively and returns the board's own spelling. A blank or unknown name
    /// falls back to the first board, or to empty when there are no boards.
    /// </summary>
    private string ResolveInitialBoardName(string boardName)
    {
        var normalizedBoardName = boardName.Trim();
        if (!string.IsNullOrWhiteSpace(normalizedBoardName))
        {
            var matchedBoardName = _boards
                .Select(board => board.Name)
                .FirstOrDefault(name => string.Equals(name, normalizedBoardName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(matchedBoardName))
            {
                return matchedBoardName;
            }
        }

        return _boards.FirstOrDefault()?.Name ?? string.Empty;
    }

    /// <summary>
    /// Returns the option's own casing when the requested name matches case-insensitively.
    /// Otherwise it returns the first option, or empty for an empty list.
    /// </summary>
    private static string ResolveInitialSubsetName(IEnumerable<string> subsets, string subsetName)
    {
        var subsetList = subsets.ToArray();
        var normalizedSubsetName = subsetName.Trim();
        if (!string.IsNullOrWhiteSpace(normalizedSubsetName))
        {
            var matchedSubsetName = subsetList.FirstOrDefault(name => string.Equals(name, normalizedSubsetName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(matchedSubsetName))
            {
                return matchedSubsetName;
            }
        }
        return subsetList.FirstOrDefault() ?? string.Empty;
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
