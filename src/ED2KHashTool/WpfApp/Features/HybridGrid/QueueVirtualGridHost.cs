/*
 * Shows the hash queue of a HashCalculatorPageViewModel in a Windows Forms virtual-mode grid
 * hosted inside WPF. The grid keeps no row data of its own. It asks for each cell through
 * CellValueNeeded, and the host answers from the view model by row index, so only RowCount,
 * repaints and selection need to be kept in step. Bind subscribes to the view model's property,
 * grid, rows and selection events, and Unloaded drops them along with the theme subscription.
 * Selection flows both ways, and _syncingSelection stops a push from the view model being echoed
 * back. Context menu items forward to view-model methods or commands and are enabled from its Can
 * flags each time the menu opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ED2KHashTool.WpfApp.Features.Queueing;
using ED2KHashTool.WpfApp.Services;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Features.HybridGrid;

public sealed class QueueVirtualGridHost : WindowsFormsHost
{
    private readonly Panel _rootPanel;
    /// <summary>
    /// In virtual mode this grid stores no values; its row count is driven from QueueRowCount and
    /// each repaint pulls cell text again.
    /// </summary>
    private readonly BufferedVirtualDataGridView _grid;
    private readonly ContextMenuStrip _contextMenu;
    private readonly ToolStripMenuItem _openFileMenuItem;
    private readonly ToolStripMenuItem _openFolderMenuItem;
    private readonly ToolStripMenuItem _copyPathMenuItem;
    private readonly ToolStripMenuItem _removeSelectedMenuItem;
    private readonly ToolStripMenuItem _clearListMenuItem;
    private readonly ToolStripMenuItem _addFileMenuItem;
    private readonly ToolStripMenuItem _copySelectedResultMenuItem;
    private readonly ToolStripMenuItem _addToResourceLibraryMenuItem;
    private readonly ToolStripMenuItem _recalculateSelectedMenuItem;
    private readonly ToolStripMenuItem _modifyHashMenuItem;
    private readonly ToolStripMenuItem _restoreHashMenuItem;
    private readonly ToolStripMenuItem _authorHomepageMenuItem;
    private readonly ShellLaunchService _shellLaunchService = new();
    /// <summary>
    /// Null before Bind and after Unloaded, so every handler checks it, and the context menu is
    /// cancelled while it is null.
    /// </summary>
    private HashCalculatorPageViewModel? _viewModel;
    /// <summary>
    /// True only while SyncSelectionFromViewModel is writing selection into the grid.
    /// </summary>
    private bool _syncingSelection;

    public QueueVirtualGridHost()
    {
        _rootPanel = new Panel
        {
            Dock = DockStyle.Fill
        };
        _grid = new BufferedVirtualDataGridView
        {
            VirtualMode = true,
            Dock = DockStyle.Fill
        };

        // Column positions 0, 1 and 2 are what Grid_CellValueNeeded switches on, so adding or
        // reordering columns means changing that switch too; this column fills whatever width the
        // fixed 120 and 160 pixel columns leave.
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        {
            Name = "FileName",
            HeaderText = "文件",
            AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 62F
        });
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        {
            Name = "FileSize",
            HeaderText = "大小",
            Width = 120,
            SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
            {
                Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight
            }
        });
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        {
            Name = "Progress",
            HeaderText = "进度",
            Width = 160,
            SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
            {
                Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight
            }
        });
        _grid.CellValueNeeded += Grid_CellValueNeeded;
        _grid.SelectionChanged += Grid_SelectionChanged;
        _grid.CellMouseDown += Grid_CellMouseDown;
        _rootPanel.Controls.Add(_grid);
        // The panel shows through around the grid, so it takes the grid's background;
        // ThemePaletteService_ThemeChanged copies it again after a theme change.
        _rootPanel.BackColor = _grid.BackgroundColor;
        Child = _rootPanel;

        _contextMenu = new ContextMenuStrip();
        // Items appear in the order these calls run, so the separator lands just above the last
        // item.
        _openFileMenuItem = AddMenuItem("打开文件", () => _viewModel?.OpenSelectedQueueFiles());
        _openFolderMenuItem = AddMenuItem("打开所在文件夹", () => _viewModel?.OpenSelectedQueueFolders());
        _copyPathMenuItem = AddMenuItem("复制文件路径", () => _viewModel?.CopySelectedQueuePaths());
        _removeSelectedMenuItem = AddMenuItem("移除选中", () => _viewModel?.RemoveSelectedQueueItems());
        // Commands go through ExecuteCommand so that CanExecute is checked again at click time.
        _clearListMenuItem = AddMenuItem("清空列表", () => ExecuteCommand(_viewModel?.ClearFilesCommand));
        _addFileMenuItem = AddMenuItem("添加文件", () => ExecuteCommand(_viewModel?.AddFilesCommand));
        _copySelectedResultMenuItem = AddMenuItem("复制选中结果", () => _viewModel?.CopySelectedQueueResults());
        _addToResourceLibraryMenuItem = AddMenuItem("添加到资源库", async () => await AddSelectedToResourceLibraryAsync());
        _recalculateSelectedMenuItem = AddMenuItem("仅重新计算选中", async () => await RecalculateSelectedAsync());
        _modifyHashMenuItem = AddMenuItem("对选中项修改 HASH", () => ExecuteCommand(_viewModel?.ModifyHashCommand));
        _restoreHashMenuItem = AddMenuItem("对选中项还原 HASH", () => ExecuteCommand(_viewModel?.RestoreHashCommand));
        _contextMenu.Items.Add(new ToolStripSeparator());
        _authorHomepageMenuItem = AddMenuItem("作者主页", OpenAuthorHomepage);
        _contextMenu.Opening += ContextMenu_Opening;
        _grid.ContextMenuStrip = _contextMenu;

        // The shared theme service and view model hold this host only while it is loaded, so the
        // grid of a discarded page can be collected. A theme changed meanwhile is applied on load,
        // and the page's Loaded binds the view model again.
        Loaded += (_, _) =>
        {
            ThemePaletteService.Instance.ThemeChanged += ThemePaletteService_ThemeChanged;
            ThemePaletteService_ThemeChanged();
        };
        Unloaded += QueueVirtualGridHost_Unloaded;
    }

    private void QueueVirtualGridHost_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ThemePaletteService.Instance.ThemeChanged -= ThemePaletteService_ThemeChanged;
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.QueueGridInvalidated -= ViewModel_QueueGridInvalidated;
        _viewModel.QueueRowsInvalidated -= ViewModel_QueueRowsInvalidated;
        _viewModel.QueueSelectionInvalidated -= ViewModel_QueueSelectionInvalidated;
        _viewModel = null;
    }

    /// <summary>
    /// Binding the same instance again only refreshes. Binding a different one first detaches the
    /// old view model, so it stops driving this grid and no handler is attached twice.
    /// </summary>
    public void Bind(HashCalculatorPageViewModel viewModel)
    {
        if (ReferenceEquals(_viewModel, viewModel))
        {
            RefreshFromViewModel();
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModel.QueueGridInvalidated -= ViewModel_QueueGridInvalidated;
            _viewModel.QueueRowsInvalidated -= ViewModel_QueueRowsInvalidated;
            _viewModel.QueueSelectionInvalidated -= ViewModel_QueueSelectionInvalidated;
        }

        _viewModel = viewModel;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        _viewModel.QueueGridInvalidated += ViewModel_QueueGridInvalidated;
        _viewModel.QueueRowsInvalidated += ViewModel_QueueRowsInvalidated;
        _viewModel.QueueSelectionInvalidated += ViewModel_QueueSelectionInvalidated;
        RefreshFromViewModel();
    }

    /// <summary>
    /// Restores Child and the grid inside the panel if either was detached, makes both visible,
    /// reloads row count and selection, and repaints at once with Refresh rather than waiting for a
    /// queued invalidate.
    /// </summary>
    public void ActivateHost()
    {
        if (!ReferenceEquals(Child, _rootPanel))
        {
            Child = _rootPanel;
        }

        if (!_rootPanel.Controls.Contains(_grid))
        {
            _rootPanel.Controls.Add(_grid);
        }

        _rootPanel.Visible = true;
        _grid.Visible = true;
        RefreshFromViewModel();
        _grid.Refresh();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only FileCount changes the row count; other property changes need nothing here because
        // cell text is fetched on demand.
        if (string.Equals(e.PropertyName, nameof(HashCalculatorPageViewModel.FileCount), StringComparison.Ordinal))
        {
            RefreshRowCount();
        }
    }

    private void ViewModel_QueueGridInvalidated()
    {
        RefreshFromViewModel();
    }

    private void ViewModel_QueueRowsInvalidated(IReadOnlyList<int> rowIndexes)
    {
        if (rowIndexes.Count == 0)
        {
            return;
        }

        // At 64 or more indexes the whole grid is invalidated once instead of row by row.
        if (rowIndexes.Count >= 64)
        {
            _grid.Invalidate();
            return;
        }

        // Works out the visible window. For example, first row 10 with 12 rows shown including a
        // partial one gives last row 21, so row 15 is repainted while rows 5 and 30 are skipped.
        // With no displayed row (index -1), every in-range index is invalidated.
        var firstDisplayedRowIndex = _grid.FirstDisplayedScrollingRowIndex;
        var displayedRowCount = firstDisplayedRowIndex >= 0 ? _grid.DisplayedRowCount(includePartialRow: true) : 0;
        var lastDisplayedRowIndex = displayedRowCount > 0 ? firstDisplayedRowIndex + displayedRowCount - 1 : -1;

        // Distinct invalidates a repeated index once, and indexes outside the current RowCount are
        // skipped.
        foreach (var rowIndex in rowIndexes.Distinct())
        {
            if (rowIndex < 0 || rowIndex >= _grid.RowCount)
            {
                continue;
            }

            if (firstDisplayedRowIndex < 0 || (rowIndex >= firstDisplayedRowIndex && rowIndex <= lastDisplayedRowIndex))
            {
                _grid.InvalidateRow(rowIndex);
            }
        }
    }

    private void ViewModel_QueueSelectionInvalidated()
    {
        SyncSelectionFromViewModel();
    }

    private void RefreshFromViewModel()
    {
        // Row count is set before selection so the selected indexes are checked against the new
        // count.
        RefreshRowCount();
        _grid.Invalidate();
        SyncSelectionFromViewModel();
    }

    private void RefreshRowCount()
    {
        // With no view model the grid shrinks to zero rows; the count is only assigned when it
        // differs.
        var rowCount = _viewModel?.QueueRowCount ?? 0;
        if (_grid.RowCount != rowCount)
        {
            _grid.RowCount = rowCount;
        }
    }

    private void SyncSelectionFromViewModel()
    {
        if (_viewModel is null)
        {
            return;
        }

        // ClearSelection and setting Selected both raise SelectionChanged; the flag makes
        // Grid_SelectionChanged ignore them, and finally clears it even if a step throws.
        _syncingSelection = true;
        try
        {
            _grid.ClearSelection();
            foreach (var rowIndex in _viewModel.GetSelectedQueueRowIndexes())
            {
                // Selected indexes the grid does not have yet are dropped rather than throwing.
                if (rowIndex < 0 || rowIndex >= _grid.RowCount)
                {
                    continue;
                }

                _grid.Rows[rowIndex].Selected = true;
            }
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    private void Grid_SelectionChanged(object? sender, EventArgs e)
    {
        if (_syncingSelection || _viewModel is null)
        {
            return;
        }

        // SelectedRows comes in no set order, so indexes are sorted ascending and negatives
        // removed before being handed to the view model.
        var selectedRows = _grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>()
            .Select(row => row.Index)
            .Where(index => index >= 0)
            .OrderBy(index => index)
            .ToArray();
        _viewModel.SetSelectedQueueRows(selectedRows);
    }

    private void Grid_CellMouseDown(object? sender, System.Windows.Forms.DataGridViewCellMouseEventArgs e)
    {
        // Only a right click on a data row is handled; header cells report a row index of -1.
        if (e.Button != System.Windows.Forms.MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= _grid.RowCount)
        {
            return;
        }

        var row = _grid.Rows[e.RowIndex];
        // Right-clicking an unselected row replaces the selection with that row, so the menu acts
        // on it. Right-clicking inside an existing multi-selection keeps it, and the change
        // reaches the view model through Grid_SelectionChanged.
        if (!row.Selected)
        {
            _grid.ClearSelection();
            row.Selected = true;
        }

        if (e.ColumnIndex >= 0 && e.ColumnIndex < row.Cells.Count)
        {
            _grid.CurrentCell = row.Cells[e.ColumnIndex];
        }
    }

    private void ContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        // Enabled states are read fresh on every opening, so they match the selection and queue
        // state at that moment.
        var viewModel = _viewModel;
        if (viewModel is null)
        {
            e.Cancel = true;
            return;
        }

        _openFileMenuItem.Enabled = viewModel.CanOpenSelectedQueueFiles;
        _openFolderMenuItem.Enabled = viewModel.CanOpenSelectedQueueFolders;
        _copyPathMenuItem.Enabled = viewModel.CanOpenSelectedQueueFolders;
        _removeSelectedMenuItem.Enabled = viewModel.CanRemoveSelectedQueueItems;
        _clearListMenuItem.Enabled = viewModel.CanClearFiles;
        _addFileMenuItem.Enabled = viewModel.CanAddFiles;
        _copySelectedResultMenuItem.Enabled = viewModel.CanCopySelectedQueueResults;
        _addToResourceLibraryMenuItem.Enabled = viewModel.CanAddSelectedQueueResultsToResourceLibrary;
        _recalculateSelectedMenuItem.Enabled = viewModel.CanRecalculateSelectedQueueItems;
        _modifyHashMenuItem.Enabled = viewModel.CanModifyHash;
        _restoreHashMenuItem.Enabled = viewModel.CanRestoreHash;
        _authorHomepageMenuItem.Enabled = true;
    }

    private void Grid_CellValueNeeded(object? sender, System.Windows.Forms.DataGridViewCellValueEventArgs e)
    {
        // With no view model, or a row index the view model does not resolve, the cell shows an
        // empty string.
        if (_viewModel is null || !_viewModel.TryGetQueueItemByRowIndex(e.RowIndex, out HashQueueCoreItem item))
        {
            e.Value = string.Empty;
            return;
        }

        e.Value = e.ColumnIndex switch
        {
            0 => item.FileName,
            1 => item.FileSizeText,
            2 => item.ProgressText,
            _ => string.Empty
        };
    }

    private void ThemePaletteService_ThemeChanged()
    {
        // Theme resources are applied before the panel copies the grid's background, then Refresh
        // repaints straight away.
        _grid.ApplyThemeResources();
        _rootPanel.BackColor = _grid.BackgroundColor;
        _grid.Refresh();
    }

    /// <summary>
    /// Wraps the action in a Click handler and appends the item to _contextMenu, returning it so
    /// its Enabled state can be set when the menu opens.
    /// </summary>
    private ToolStripMenuItem AddMenuItem(string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => onClick();
        _contextMenu.Items.Add(item);
        return item;
    }

    private async System.Threading.Tasks.Task RecalculateSelectedAsync()
    {
        // A no-op when nothing is bound; otherwise it awaits the view model's recalculation of the
        // selected items.
        if (_viewModel is null)
        {
            return;
        }

        await _viewModel.RecalculateSelectedQueueItemsAsync();
    }

    private async System.Threading.Tasks.Task AddSelectedToResourceLibraryAsync()
    {
        if (_viewModel is null)
        {
            return;
        }

        await _viewModel.AddSelectedQueueResultsToResourceLibraryAsync();
    }

    private void OpenAuthorHomepage()
    {
        // Opens a fixed address through ShellLaunchService; the result of TryOpenUrl is not used.
        _shellLaunchService.TryOpenUrl("https://author-home.example");
    }

    private static void ExecuteCommand(System.Windows.Input.ICommand? command)
    {
        // A null command, or one whose CanExecute is false, does nothing; both calls pass null as
        // the parameter.
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }
}
