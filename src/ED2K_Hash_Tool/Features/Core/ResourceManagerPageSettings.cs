using System.Collections.Generic;

namespace ED2K_Hash_Tool.Features.Core;

public sealed class ResourceManagerPageSettings
{
    public bool FavoritesOnly { get; set; }

    public string Keyword { get; set; } = string.Empty;

    public string SelectedFileType { get; set; } = string.Empty;

    public string SelectedNodeType { get; set; } = string.Empty;

    public long? SelectedBoardId { get; set; }

    public long? SelectedSubsetId { get; set; }

    public List<string> RootNodeOrderKeys { get; set; } = new();

    /// <summary>
    /// Each entry holds the subset order under one parent node; an empty ParentNodeKey matches no
    /// named parent.
    /// </summary>
    public List<ResourceManagerSubsetOrderSettings> SubsetOrderGroups { get; set; } = new();
}

public sealed class ResourceManagerSubsetOrderSettings
{
    public string ParentNodeKey { get; set; } = string.Empty;

    public List<string> OrderedSubsetKeys { get; set; } = new();
}
