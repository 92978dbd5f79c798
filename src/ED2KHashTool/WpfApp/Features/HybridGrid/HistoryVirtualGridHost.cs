/*
 * Shows history rows owned by a HistoryPageViewModel in a WinForms virtual-mode DataGridView
 * hosted in WPF, pulling each cell's text on demand instead of holding row objects. Bind
 * subscribes to three view-model events, and each one leads to resetting the row count,
 * repainting, or copying the view model's selected indexes into the grid. Selection flows both
 * ways: user selections go to the view model as sorted row indexes, and _syncingSelection stops
 * the grid from echoing the view model's own selection back. A context menu runs view-model
 * actions on the selection and enables its items again each time it opens.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ED2KHashTool.WpfApp.Services;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Features.HybridGrid;

/// <summary>
/// WPF element whose Child is a panel holding the grid; ActivateHost puts that panel and grid back
/// if either was replaced or removed.
/// </summary>
public sealed class HistoryVirtualGridHost : WindowsFormsHost
{
    /// <summary>
    /// Opened through ShellLaunchService by the last context menu item, which stays enabled even
    /// without a selection.
    /// </summary>
    private const string AuthorHomepageUrl = "https://author.example";

    private readonly Panel _rootPanel;
    private readonly BufferedVirtualDataGridView _grid;
    private readonly ContextMenuStrip _contextMenu;
    private readonly ToolStripMenuItem _copySelectedMenuItem;
    private readonly ToolStripMenuItem _copyPathMenuItem;
    private readonly ToolStripMenuItem _openFolderMenuItem;
    private readonly ToolStripMenuItem _exportSelectedMenuItem;
    private readonly ToolStripMenuItem _addToResourceLibraryMenuItem;
    private readonly ToolStripMenuItem _removeSelectedMenuItem;
    private readonly ToolStripMenuItem _clearAllMenuItem;
    private readonly ToolStripMenuItem _authorHomepageMenuItem;
    private readonly ShellLaunchService _shellLaunchService = new();
    /// <summary>
    /// Null until the first Bind, and every handler checks it, so an unbound grid shows empty cells
    /// and no menu.
    /// </summary>
    private HistoryPageViewModel? _viewModel;
    /// <summary>
    /// True only while SyncSelectionFromViewModel writes the selection, so Grid_SelectionChanged
    /// ignores the events those writes raise.
    /// </summary>
    private bool _syncingSelection;

    public HistoryVirtualGridHost()
    {
        _rootPanel = new Panel
        {
            Dock = DockStyle.Fill
        };

        // In virtual mode the cells store no values: RowCount alone sets how many rows exist, and
        // CellValueNeeded is raised for each cell the grid paints.
        _grid = new BufferedVirtualDataGridView
        {
            VirtualMode = true,
            Dock = DockStyle.Fill
        };

        // Column order matters: Grid_CellValueNeeded maps indexes 0 to 3 to link, completion time,
        // size and result, so adding or reordering columns here must be mirrored there.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Ed2k",
            HeaderText = "ED2K",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 100
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "CompletedAt",
            HeaderText = "完成时间",
            Width = 160,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Size",
            HeaderText = "大小",
            Width = 120,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Result",
            HeaderText = "结果",
            Width = 120,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            }
        });

        _grid.CellValueNeeded += Grid_CellValueNeeded;
        _grid.SelectionChanged += Grid_SelectionChanged;
        _grid.CellMouseDown += Grid_CellMouseDown;
        _rootPanel.Controls.Add(_grid);
        // The panel takes the grid's background so any area the grid does not cover matches it;
        // the theme handler repeats this.
        _rootPanel.BackColor = _grid.BackgroundColor;
        Child = _rootPanel;

        _contextMenu = new ContextMenuStrip();
        // Each handler reads _viewModel when clicked, not when built, so it follows later Bind
        // calls and does nothing while unbound.
        _copySelectedMenuItem = AddMenuItem("复制选中", () => _viewModel?.CopySelectedHistoryLinks());
        _copyPathMenuItem = AddMenuItem("复制文件路径", () => _viewModel?.CopySelectedHistoryPaths());
        _openFolderMenuItem = AddMenuItem("打开原文件所在文件夹", () => _viewModel?.OpenSelectedHistoryFolders());
        _exportSelectedMenuItem = AddMenuItem("导出选中记录", () => _viewModel?.ExportSelectedHistory());
        // The async lambda becomes an Action, so the click returns at the first await and the add
        // finishes afterwards.
        _addToResourceLibraryMenuItem = AddMenuItem("添加到资源库", async () => await AddSelectedToResourceLibraryAsync());
        // Commands go through ExecuteCommand so CanExecute is checked again at click time.
        _removeSelectedMenuItem = AddMenuItem("移除选中", () => ExecuteCommand(_viewModel?.DeleteSelectedCommand));
        _clearAllMenuItem = AddMenuItem("清空全部", () => ExecuteCommand(_viewModel?.ClearAllCommand));
        _contextMenu.Items.Add(new ToolStripSeparator());
        _authorHomepageMenuItem = AddMenuItem("作者主页", OpenAuthorHomepage);
        _contextMenu.Opening += ContextMenu_Opening;
        _grid.ContextMenuStrip = _contextMenu;

        // The shared theme service holds this host only while it is loaded, so the grid of a
        // discarded page can be collected. A theme changed meanwhile is applied on load.
        Loaded += (_, _) =>
        {
            ThemePaletteService.Instance.ThemeChanged += ThemePaletteService_ThemeChanged;
            ThemePaletteService_ThemeChanged();
        };
        Unloaded += (_, _) => ThemePaletteService.Instance.ThemeChanged -= ThemePaletteService_ThemeChanged;
    }

    /// <summary>
    /// Binding the same instance again only refreshes, so the handlers are never attached twice.
    /// When switching, the old view model is unsubscribed first so it no longer drives this grid.
    /// </summary>
    public void Bind(HistoryPageViewModel viewModel)
    {
        if (ReferenceEquals(_viewModel, viewModel))
        {
            RefreshFromViewModel();
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModel.HistoryGridInvalidated -= ViewModel_HistoryGridInvalidated;
            _viewModel.HistorySelectionInvalidated -= ViewModel_HistorySelectionInvalidated;
        }

        _viewModel = viewModel;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        _viewModel.HistoryGridInvalidated += ViewModel_HistoryGridInvalidated;
        _viewModel.HistorySelectionInvalidated += ViewModel_HistorySelectionInvalidated;
        RefreshFromViewModel();
    }

    /// <summary>
    /// After restoring the panel and grid, it refreshes from the view model, then repaints right
    /// away with Refresh instead of waiting for a queued paint.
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
        // Only RecordCount is handled, and only by resetting the row count; this host ignores
        // other property changes.
        if (string.Equals(e.PropertyName, nameof(HistoryPageViewModel.RecordCount), StringComparison.Ordinal))
        {
            RefreshRowCount();
        }
    }

    private void ViewModel_HistoryGridInvalidated()
    {
        RefreshFromViewModel();
    }

    private void ViewModel_HistorySelectionInvalidated()
    {
        SyncSelectionFromViewModel();
    }

    /// <summary>
    /// Row count comes first so the selection indexes are checked against the new count; Invalidate
    /// makes the grid request fresh text through CellValueNeeded.
    /// </summary>
    private void RefreshFromViewModel()
    {
        RefreshRowCount();
        _grid.Invalidate();
        SyncSelectionFromViewModel();
    }

    private void RefreshRowCount()
    {
        var rowCount = _viewModel?.HistoryRowCount ?? 0;
        // The assignment is skipped when the count is unchanged, e.g. 50 rows before and after.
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

        // try/finally clears the flag even if the view model throws, otherwise user selections
        // would stop reaching it.
        _syncingSelection = true;
        try
        {
            _grid.ClearSelection();
            var selectedIndexes = _viewModel.GetSelectedHistoryRowIndexes();
            foreach (var index in selectedIndexes)
            {
                // Out-of-range indexes are skipped: with 10 rows, -1 and 10 are ignored instead of
                // throwing.
                if (index < 0 || index >= _grid.RowCount)
                {
                    continue;
                }

                _grid.Rows[index].Selected = true;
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

        // Rows are sorted ascending, e.g. selecting rows 7, 2 and 5 sends [2, 5, 7]; with nothing
        // selected an empty array is sent.
        var rowIndexes = _grid.SelectedRows
            .Cast<DataGridViewRow>()
            .Select(row => row.Index)
            .Where(index => index >= 0)
            .OrderBy(index => index)
            .ToArray();

        _viewModel.SetSelectedHistoryRows(rowIndexes);
    }

    private void Grid_CellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Only right-clicks on data rows act; header clicks report RowIndex -1.
        if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= _grid.RowCount)
        {
            return;
        }

        var row = _grid.Rows[e.RowIndex];
        // A right-click inside an existing selection keeps it so the menu acts on all those rows.
        // Otherwise the selection becomes that row alone, and the SelectionChanged it raises
        // updates the view model before the menu's Opening check.
        if (!row.Selected)
        {
            _grid.ClearSelection();
            row.Selected = true;
        }

        if (e.ColumnIndex >= 0 && e.ColumnIndex < row.Cells.Count)
        {
            // The clicked cell becomes current so the focus indicator follows the right-click.
            _grid.CurrentCell = row.Cells[e.ColumnIndex];
        }
    }

    private void ContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        var viewModel = _viewModel;
        if (viewModel is null)
        {
            // Cancelling keeps the menu from appearing at all when nothing is bound.
            e.Cancel = true;
            return;
        }

        _copySelectedMenuItem.Enabled = viewModel.CanCopySelectedHistoryLinks;
        _copyPathMenuItem.Enabled = viewModel.CanCopySelectedHistoryPaths;
        _openFolderMenuItem.Enabled = viewModel.CanOpenSelectedHistoryFolders;
        _exportSelectedMenuItem.Enabled = viewModel.CanExportSelectedHistory;
        _addToResourceLibraryMenuItem.Enabled = viewModel.CanAddSelectedHistoryToResourceLibrary;
        _removeSelectedMenuItem.Enabled = viewModel.CanDeleteSelected;
        _clearAllMenuItem.Enabled = viewModel.CanClearAll;
        // The homepage item does not depend on the view model or the selection.
        _authorHomepageMenuItem.Enabled = true;
    }

    private void Grid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (_viewModel is null || !_viewModel.TryGetHistoryItemByRowIndex(e.RowIndex, out var item))
        {
            // Unbound, or an index the view model cannot resolve, shows empty text instead of
            // throwing.
            e.Value = string.Empty;
            return;
        }

        e.Value = e.ColumnIndex switch
        {
            0 => item.Ed2kLink,
            1 => item.CompletedAtText,
            2 => item.FileSizeText,
            3 => item.Result,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Theme resources are applied again, the panel background is copied from the grid, and the
    /// grid repaints immediately so the new colours show.
    /// </summary>
    private void ThemePaletteService_ThemeChanged()
    {
        _grid.ApplyThemeResources();
        _rootPanel.BackColor = _grid.BackgroundColor;
        _grid.Refresh();
    }

    private ToolStripMenuItem AddMenuItem(string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        // Wrapping the Action lets every item share the same click plumbing and hands back the
        // item for later enabling.
        item.Click += (_, _) => onClick();
        _contextMenu.Items.Add(item);
        return item;
    }

    private void OpenAuthorHomepage()
    {
        _shellLaunchService.TryOpenUrl(AuthorHomepageUrl);
    }

    private async Task AddSelectedToResourceLibraryAsync()
    {
        if (_viewModel is null)
        {
            return;
        }

        await _viewModel.AddSelectedHistoryToResourceLibraryAsync();
    }

    /// <summary>
    /// A null command, or one whose CanExecute returns false, does nothing; null is passed as the
    /// parameter to both calls.
    /// </summary>
    private static void ExecuteCommand(System.Windows.Input.ICommand? command)
    {
        if (command is not null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
