/*
 * Runs a resource library page. It reads boards, subsets and resources from the resource manager
 * service, builds a board/subset picker and a list of file extensions, and filters the resources
 * in memory by picked node, favourites, extension and keyword. The constructor restores the
 * filters from settings but reads no library data, so nothing is listed until ReloadAsync runs.
 * Each filter change is written back to settings, and _isRestoring suspends that write-back and
 * the refiltering during restore and reload. Every command that changes data goes through
 * RunChangeAsync, which logs the outcome and then calls ReloadAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using ED2KHashTool.WpfApp.Services;
using ED2KHashTool.WpfApp.Views.Windows;

namespace ED2KHashTool.WpfApp.ViewModels.Pages;

/// <summary>
/// 资源管理页：按板块/子集、关键字、收藏与文件类型筛选资源库，并打开各资源弹窗。
/// 筛选条件在页面打开时从设置恢复，变化时写回设置。
/// </summary>
public sealed partial class ResourceManagerPageViewModel : ObservableObject
{
    /// <summary>
    /// These strings are saved to settings as the picked node type and matched again on reload, so
    /// changing one makes saved choices fall back to 全部. ResourceManagerNodeItem.IsSubset repeats
    /// the Subset literal.
    /// </summary>
    private const string AllNodeType = "All";
    private const string BoardNodeType = "Board";
    private const string SubsetNodeType = "Subset";
    private const string UnclassifiedNodeType = "Unclassified";
    private const string DialogTitle = "资源管理";

    private readonly ResourceManagerService _resourceManagerService = new();
    private readonly ResourceImportWorkflowService _resourceImportWorkflowService = new();
    private readonly SettingsService _settingsService = new();
    private readonly AppDialogService _dialogService = AppDialogService.Instance;
    private readonly ApplicationLogService _logService = ApplicationLogService.Instance;
    /// <summary>
    /// This is the whole unfiltered library from the last successful reload; ApplyFilter rebuilds
    /// Resources from it.
    /// </summary>
    private IReadOnlyList<Ed2kResourceItem> _allResources = [];
    private IReadOnlyList<Ed2kBoardItem> _boards = [];
    private IReadOnlyList<Ed2kSubsetItem> _subsets = [];
    /// <summary>
    /// These fields hold the picked node, kept apart from SelectedNode so it survives the picker
    /// being rebuilt. An empty or unknown type matches every resource in MatchesNode, and it
    /// matches no item on reload, which then picks 全部.
    /// </summary>
    private string _nodeType = string.Empty;
    private long? _nodeBoardId;
    private long? _nodeSubsetId;
    /// <summary>
    /// While this is true, filter property changes neither refilter nor save; it is set around the
    /// constructor's restore and around the rebuild in ReloadAsync.
    /// </summary>
    private bool _isRestoring;

    [ObservableProperty]
    private string _keyword = string.Empty;

    [ObservableProperty]
    private bool _favoritesOnly;

    [ObservableProperty]
    private string _selectedFileType = string.Empty;

    [ObservableProperty]
    private ResourceManagerNodeItem? _selectedNode;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// The filters are restored here with saving suppressed; the picked node is matched once the
    /// boards and subsets are loaded.
    /// </summary>
    public ResourceManagerPageViewModel()
    {
        // Without the guard, each of the three assignments would refilter an empty list and save
        // an intermediate state. For example, setting Keyword first would save FavoritesOnly with
        // its default before the stored value is applied.
        var settings = _settingsService.Load().ResourceManagerPage;
        _isRestoring = true;
        Keyword = settings.Keyword ?? string.Empty;
        FavoritesOnly = settings.FavoritesOnly;
        SelectedFileType = settings.SelectedFileType ?? string.Empty;
        _isRestoring = false;
        // The node fields are plain fields with no change handler, so they can be set after the
        // guard is lifted; they are matched to a picker item only in ReloadAsync.
        _nodeType = settings.SelectedNodeType ?? string.Empty;
        _nodeBoardId = settings.SelectedBoardId;
        _nodeSubsetId = settings.SelectedSubsetId;
    }

    public ObservableCollection<ResourceManagerNodeItem> Nodes { get; } = [];

    public ObservableCollection<Ed2kResourceItem> Resources { get; } = [];

    public ObservableCollection<string> FileTypeOptions { get; } = [];

    /// <summary>
    /// This is a plain list filled by UpdateSelection. It raises no change notifications, so the
    /// commands that depend on it are notified there.
    /// </summary>
    public List<Ed2kResourceItem> SelectedResources { get; } = [];

    /// <summary>
    /// This is the CanExecute of the move, tags and note commands.
    /// </summary>
    public bool HasSelection => SelectedResources.Count > 0;

    /// <summary>
    /// This is the CanExecute of the details command, which reads only the first selected resource.
    /// </summary>
    public bool HasSingleSelection => SelectedResources.Count == 1;

    /// <summary>
    /// Each filter property goes through OnFilterChanged, so an edit refilters and saves unless a
    /// restore or reload is in progress.
    /// </summary>
    partial void OnKeywordChanged(string value) => OnFilterChanged();

    partial void OnFavoritesOnlyChanged(bool value) => OnFilterChanged();

    partial void OnSelectedFileTypeChanged(string value) => OnFilterChanged();

    /// <summary>
    /// The list box pushes null while the nodes are rebuilt; that is ignored so the picked node
    /// survives a reload.
    /// </summary>
    partial void OnSelectedNodeChanged(ResourceManagerNodeItem? value)
    {
        if (value is null)
        {
            return;
        }

        // The node is copied into the fields before filtering, so MatchesNode and SaveFilters use
        // the new choice.
        _nodeType = value.NodeType;
        _nodeBoardId = value.BoardId;
        _nodeSubsetId = value.SubsetId;
        OnFilterChanged();
    }

    /// <summary>
    /// The whole selection is replaced rather than merged; passing an empty sequence clears it and
    /// disables the four commands.
    /// </summary>
    public void UpdateSelection(IEnumerable<Ed2kResourceItem> selectedResources)
    {
        SelectedResources.Clear();
        SelectedResources.AddRange(selectedResources);
        ShowDetailsCommand.NotifyCanExecuteChanged();
        MoveResourcesCommand.NotifyCanExecuteChanged();
        EditTagsCommand.NotifyCanExecuteChanged();
        EditNoteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reads the library again, rebuilds the picker and the file types, and re-applies the
    /// filters. The picked node falls back to 全部 when it no longer exists.
    /// </summary>
    public async Task ReloadAsync()
    {
        try
        {
            // The three reads run one after another. If any of them throws, the picker, the file
            // types and the list are not rebuilt.
            _boards = await _resourceManagerService.ListBoardsAsync();
            _subsets = await _resourceManagerService.ListSubsetsAsync();
            _allResources = await _resourceManagerService.ListResourcesAsync();
        }
        catch (Exception ex)
        {
            _logService.Append("错误", $"资源管理: 读取资源库失败: {ex}");
            await _dialogService.ShowErrorAsync(DialogTitle, ex.Message);
            return;
        }

        _isRestoring = true;
        try
        {
            // These values are captured before the rebuild, so selection changes raised while
            // Nodes and FileTypeOptions change cannot alter which node is matched or which file
            // type is put back.
            var nodeType = _nodeType;
            var nodeBoardId = _nodeBoardId;
            var nodeSubsetId = _nodeSubsetId;
            var fileType = SelectedFileType;
            // Rebuilding Nodes removes the item the list box had selected; the null it may push
            // back is ignored by OnSelectedNodeChanged.
            RebuildNodes();
            FileTypeOptions.Clear();
            // GetFileType lower-cases each extension, and the results are de-duplicated and
            // sorted; files with no extension add nothing. Example: a.MKV, b.mkv and c give the
            // single option mkv.
            foreach (var option in _allResources
                         .Select(resource => GetFileType(resource.FileName))
                         .Where(option => option.Length > 0)
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(option => option, StringComparer.OrdinalIgnoreCase))
            {
                FileTypeOptions.Add(option);
            }

            // Clearing the options may blank the editable box's text, so the filter is put back.
            SelectedFileType = fileType;
            // The match uses the node type and both ids. Nodes[0] is the 全部 item that RebuildNodes
            // adds first, so the fallback always exists. This assignment updates the node fields
            // through OnSelectedNodeChanged, but the guard stops the save, so a fallback to 全部
            // reaches settings only with the next filter change.
            SelectedNode = Nodes.FirstOrDefault(node => node.NodeType == nodeType
                                                        && node.BoardId == nodeBoardId
                                                        && node.SubsetId == nodeSubsetId)
                           ?? Nodes[0];
        }
        finally
        {
            _isRestoring = false;
        }

        // Filtering runs once here after the guard is lifted, instead of once for each property
        // set during the rebuild.
        ApplyFilter();
    }

    [RelayCommand]
    private async Task ImportResourcesAsync()
    {
        // The import dialog is prefilled with the picked board and subset names; 全部 and 未分类 leave
        // both names empty.
        var (boardName, subsetName) = GetPickedPlacement();
        var dialog = new ResourceImportDialog(boardName, subsetName, string.Empty, string.Empty, false, _boards, _subsets)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var sources = dialog.ImportSources;
        if (sources.Count == 0)
        {
            await _dialogService.ShowInfoAsync("资源库", "请先输入 ED2K 链接或选择文本文件。");
            return;
        }

        await RunChangeAsync("导入资源", () => _resourceImportWorkflowService.ImportDialogSourcesAsync(dialog, sources));
    }

    /// <summary>
    /// The details dialog saves by itself; the list is reloaded only when it reports a save.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSingleSelection))]
    private async Task ShowDetailsAsync()
    {
        // HasSingleSelection gates this command, so index 0 is the only selected resource.
        var resource = SelectedResources[0];
        var dialog = new ResourceDetailsDialog(resource, _boards, _subsets)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _logService.Append("成功", $"资源管理: 已更新资源详细信息: {resource.FileName}");
        await ReloadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MoveResourcesAsync()
    {
        var ids = GetSelectedIds();
        // The ids are captured before the dialog opens and used after it closes; the dialog
        // receives only their count.
        var dialog = new ResourceMoveDialog(_boards, _subsets, ids.Count)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RunChangeAsync("移动资源", async () =>
        {
            await _resourceManagerService.MoveResourcesAsync(ids, dialog.SelectedBoardName, dialog.SubsetName);
            // Example: board A with subset S gives "A / S". A blank board name gives "未分类", and
            // with subset S it gives "未分类 / S".
            var target = string.IsNullOrWhiteSpace(dialog.SelectedBoardName) ? "未分类" : dialog.SelectedBoardName;
            if (!string.IsNullOrWhiteSpace(dialog.SubsetName))
            {
                target += $" / {dialog.SubsetName}";
            }

            return $"已移动 {ids.Count} 条资源到 {target}";
        });
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditTagsAsync()
    {
        var ids = GetSelectedIds();
        // With one resource selected, its current tags prefill the dialog. With several, the box
        // starts empty, and the entered text is applied to all of them.
        var dialog = new ResourceTagsDialog(ids.Count, ids.Count == 1 ? SelectedResources[0].Tags : string.Empty)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RunChangeAsync("设置标签", async () =>
        {
            await _resourceManagerService.SetTagsAsync(ids, dialog.TagsText);
            return $"已更新 {ids.Count} 条资源的标签";
        });
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditNoteAsync()
    {
        var ids = GetSelectedIds();
        // The note follows the same prefill rule as tags: the single selected resource's note,
        // otherwise empty.
        var dialog = new ResourceNameDialog(
            "设置备注",
            $"为选中的 {ids.Count} 条资源设置公共备注名",
            ids.Count == 1 ? SelectedResources[0].Note : string.Empty)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RunChangeAsync("设置备注", async () =>
        {
            await _resourceManagerService.SetNoteAsync(ids, dialog.EnteredName);
            return $"已更新 {ids.Count} 条资源的备注";
        });
    }

    [RelayCommand]
    private async Task AddSubsetAsync()
    {
        var dialog = new ResourceSubsetDialog(_boards)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A blank name is rejected after the dialog closes, so nothing is written.
        var subsetName = dialog.EnteredSubsetName;
        if (string.IsNullOrWhiteSpace(subsetName))
        {
            await _dialogService.ShowInfoAsync(DialogTitle, "请输入子集名称。");
            return;
        }

        // Board id 0 means no board was chosen (there are none), so the subset goes under 未分类.
        long? boardId = dialog.SelectedBoardId == 0 ? null : dialog.SelectedBoardId;
        await RunChangeAsync("添加子集", async () =>
        {
            await _resourceManagerService.AddSubsetAsync(boardId, subsetName);
            return $"已添加子集 {subsetName}";
        });
    }

    /// <summary>
    /// Runs one change, logs what it did or why it failed, and reloads the list either way.
    /// </summary>
    private async Task RunChangeAsync(string actionName, Func<Task<string>> change)
    {
        // The text returned by the change becomes the success log entry. A failure logs the full
        // exception but shows only its message in the dialog.
        try
        {
            var message = await change();
            _logService.Append("成功", $"资源管理: {message}");
        }
        catch (Exception ex)
        {
            _logService.Append("错误", $"资源管理: {actionName}失败: {ex}");
            await _dialogService.ShowErrorAsync(DialogTitle, ex.Message);
        }

        // The reload runs after both success and failure, so the page shows the library as stored.
        await ReloadAsync();
    }

    /// <summary>
    /// A filter change refilters first and then saves; during a restore or reload both steps are
    /// skipped.
    /// </summary>
    private void OnFilterChanged()
    {
        if (_isRestoring)
        {
            return;
        }

        ApplyFilter();
        SaveFilters();
    }

    private void ApplyFilter()
    {
        // Both inputs are trimmed and the file type loses its leading dots, so " .MKV " matches
        // extension mkv; an empty keyword or type turns that test off. The keyword is searched
        // case-insensitively in the name, link, tags and note, and a resource passes if any one of
        // them contains it.
        var keyword = Keyword.Trim();
        var fileType = SelectedFileType.Trim().TrimStart('.');
        Resources.Clear();
        foreach (var resource in _allResources)
        {
            if (MatchesNode(resource)
                && (!FavoritesOnly || resource.IsFavorite)
                && (fileType.Length == 0 || string.Equals(GetFileType(resource.FileName), fileType, StringComparison.OrdinalIgnoreCase))
                && (keyword.Length == 0
                    || resource.FileName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || resource.Ed2kLink.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || resource.Tags.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || resource.Note.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            {
                Resources.Add(resource);
            }
        }

        StatusText = $"共 {_allResources.Count} 条资源，当前显示 {Resources.Count} 条";
    }

    private bool MatchesNode(Ed2kResourceItem resource)
    {
        // Board matches by board id and Subset by subset id alone. Unclassified takes every
        // resource without a board, including resources in boardless subsets. All and any unknown
        // or empty type let everything through.
        return _nodeType switch
        {
            BoardNodeType => resource.BoardId == _nodeBoardId,
            SubsetNodeType => resource.SubsetId == _nodeSubsetId,
            UnclassifiedNodeType => resource.BoardId is null,
            _ => true
        };
    }

    /// <summary>
    /// Settings are read fresh and only this page's filters are replaced, so other pages' settings
    /// are kept. The node order lists are left as they are.
    /// </summary>
    private void SaveFilters()
    {
        try
        {
            var settings = _settingsService.Load();
            var pageSettings = settings.ResourceManagerPage;
            pageSettings.Keyword = Keyword;
            pageSettings.FavoritesOnly = FavoritesOnly;
            // The file type is stored trimmed, while the keyword is stored exactly as typed.
            pageSettings.SelectedFileType = SelectedFileType.Trim();
            pageSettings.SelectedNodeType = _nodeType;
            pageSettings.SelectedBoardId = _nodeBoardId;
            pageSettings.SelectedSubsetId = _nodeSubsetId;
            _settingsService.Save(settings);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, and the filter has already been applied to the list.
            _logService.Append("错误", $"资源管理: 保存筛选条件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 全部 first, then each board with its subsets, then 未分类 with the subsets that have no
    /// board.
    /// </summary>
    private void RebuildNodes()
    {
        // Clearing comes first because this runs on every reload; the 全部 item added next is the
        // index-0 fallback that ReloadAsync relies on.
        Nodes.Clear();
        Nodes.Add(new ResourceManagerNodeItem { NodeType = AllNodeType, Name = "全部" });
        foreach (var board in _boards)
        {
            Nodes.Add(new ResourceManagerNodeItem { NodeType = BoardNodeType, BoardId = board.Id, Name = board.Name });
            AddSubsetNodes(board.Id);
        }

        Nodes.Add(new ResourceManagerNodeItem { NodeType = UnclassifiedNodeType, Name = "未分类" });
        AddSubsetNodes(null);
    }

    private void AddSubsetNodes(long? boardId)
    {
        // Example: for board 3 only subsets whose BoardId is 3 are listed, and with null only
        // subsets without a board. A subset whose board id matches no loaded board appears under
        // neither.
        foreach (var subset in _subsets.Where(subset => subset.BoardId == boardId))
        {
            Nodes.Add(new ResourceManagerNodeItem
            {
                NodeType = SubsetNodeType,
                BoardId = boardId,
                SubsetId = subset.Id,
                Name = subset.Name
            });
        }
    }

    private (string BoardName, string SubsetName) GetPickedPlacement()
    {
        // The board name is looked up for every node type but used only for Board and Subset; an
        // id that matches nothing gives empty names.
        var boardName = _boards.FirstOrDefault(board => board.Id == _nodeBoardId)?.Name ?? string.Empty;
        return _nodeType switch
        {
            BoardNodeType => (boardName, string.Empty),
            SubsetNodeType => (boardName, _subsets.FirstOrDefault(subset => subset.Id == _nodeSubsetId)?.Name ?? string.Empty),
            _ => (string.Empty, string.Empty)
        };
    }

    private List<long> GetSelectedIds()
    {
        return SelectedResources.Select(resource => resource.Id).ToList();
    }

    /// <summary>
    /// Example: "Movie.MKV" gives "mkv". A name without an extension gives an empty string, which
    /// ReloadAsync never offers as an option.
    /// </summary>
    private static string GetFileType(string fileName)
    {
        return Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
    }
}

/// <summary>资源管理页板块/子集选择列表中的一项。</summary>
public sealed class ResourceManagerNodeItem
{
    /// <summary>
    /// This holds one of the node type strings defined on the page view model.
    /// </summary>
    public string NodeType { get; init; } = string.Empty;

    public long? BoardId { get; init; }

    public long? SubsetId { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// This compares against the same literal as SubsetNodeType in the page view model, so the two
    /// must stay equal.
    /// </summary>
    public bool IsSubset => NodeType == "Subset";
}
