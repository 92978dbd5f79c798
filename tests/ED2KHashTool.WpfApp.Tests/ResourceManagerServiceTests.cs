/*
 * Checks the resource manager service's ED2K import and its editing calls against a fresh SQLite
 * file. The import counts imported, duplicate and invalid entries, and it creates or reuses a
 * board and subset by name. Later calls update details, move resources, set tags and notes, and
 * add subsets. Each test starts from a single import and reads the state back through the List
 * methods. The rows come back in the same order on each call, which is why later tests address
 * resources by index.
 */
using ED2KHashTool.WpfApp.Models.ResourceManager;
using ED2KHashTool.WpfApp.Services;
using Microsoft.Data.Sqlite;

namespace ED2KHashTool.WpfApp.Tests;

/// <summary>
/// The service keeps its database at Data/resources.db under the test's folder, so every test
/// starts and ends without that file.
/// </summary>
[Collection("Data folder")]
public sealed class ResourceManagerServiceTests : IDisposable
{
    /// <summary>
    /// Both hashes are 32 upper-case hex digits, the length of the hash field in an ED2K link.
    /// </summary>
    private const string HashA = "0123456789ABCDEF0123456789ABCDEF";
    private const string HashB = "FEDCBA9876543210FEDCBA9876543210";
    private static readonly string DatabasePath = Path.Combine(AppContext.BaseDirectory, "Data", "resources.db");

    private readonly ResourceManagerService _service;

    /// <summary>
    /// The file is deleted before the service is built, so no earlier test's rows are visible.
    /// </summary>
    public ResourceManagerServiceTests()
    {
        DeleteDatabase();
        _service = new ResourceManagerService();
    }

    public void Dispose() => DeleteDatabase();

    [Fact]
    public async Task Import_CountsImportedDuplicateAndInvalid_AndCreatesBoardAndSubset()
    {
        // Link 3 repeats link 1 with a lower-case hash; link 4 has link 1's hash but another size;
        // link 5 has parts after the hash.
        var withParts = $"ed2k://|file|c.bin|300|{HashB}|h=ABCDEFGHIJKLMNOPQRSTUVWXYZ234567|p={HashA}:{HashB}|/";
        // Links are found anywhere in a line, and the first line holds two of them. Lines are
        // split on both \n and \r\n. The whitespace-only line counts for nothing, and "not a link"
        // is the one invalid entry.
        var text = $"{Link("a.mkv", 100, HashA)} {Link("b.mp4", 200, HashB)}\n"
                   + $"{Link("a copy.mkv", 100, HashA.ToLowerInvariant())}\r\n"
                   + "not a link\n"
                   + "   \n"
                   + Link("a.mkv", 101, HashA) + "\n"
                   + withParts;

        // Trace: a.mkv, b.mp4, a.mkv at size 101 and c.bin are imported. "a copy.mkv" is a
        // duplicate because its hash differs from a.mkv only in letter case and the file name is
        // not compared.
        var result = await ImportAsync(text, "Movies", "2024");

        Assert.Equal((4, 1, 1), (result.ImportedCount, result.DuplicateCount, result.InvalidCount));
        // The link with extra fields after the hash is stored exactly as written, and its size 300
        // is read from the size field.
        Assert.Contains(await _service.ListResourcesAsync(), resource => resource.Ed2kLink == withParts && resource.FileSizeBytes == 300);
        var board = Assert.Single(await _service.ListBoardsAsync());
        Assert.Equal("Movies", board.Name);
        var subset = Assert.Single(await _service.ListSubsetsAsync());
        Assert.Equal(("2024", board.Id), (subset.Name, subset.BoardId));
        // Every imported resource gets the import's board, subset and source name.
        Assert.All(await _service.ListResourcesAsync(), resource => Assert.Equal(("Movies", "2024", "粘贴内容"), (resource.BoardName, resource.SubsetName, resource.SourceName)));

        // "movies" matches the existing "Movies" board regardless of case, so no second board is
        // made. The link is already stored, so it counts only as a duplicate.
        var again = await ImportAsync(Link("b.mp4", 200, HashB), "movies", "2024");

        Assert.Equal((0, 1, 0), (again.ImportedCount, again.DuplicateCount, again.InvalidCount));
        Assert.Single(await _service.ListBoardsAsync());
    }

    [Fact]
    public async Task UpdateResourceDetails_FindsBoardIgnoringCaseAndCreatesSubset()
    {
        await ImportAsync(Link("a.mkv", 100, HashA), "Movies", string.Empty);
        var id = (await _service.ListResourcesAsync())[0].Id;

        // "MOVIES" resolves to the existing board, while "New" does not exist yet and is created
        // as a subset.
        await _service.UpdateResourceDetailsAsync(id, "MOVIES", "New", "tag1,tag2", "note");

        var resource = Assert.Single(await _service.ListResourcesAsync());
        Assert.Equal(("Movies", "New", "tag1,tag2", "note"), (resource.BoardName, resource.SubsetName, resource.Tags, resource.Note));
        Assert.Single(await _service.ListBoardsAsync());
    }

    [Fact]
    public async Task MoveResources_MovesOnlyTheGivenResources()
    {
        await ImportAsync($"{Link("a.mkv", 100, HashA)}\n{Link("b.mp4", 200, HashB)}", "Movies", "2024");
        var resources = await _service.ListResourcesAsync();

        await _service.MoveResourcesAsync([resources[0].Id], "Series", "S1");
        // Empty board and subset names detach the resource: the IDs become null and the board name
        // reads as empty.
        await _service.MoveResourcesAsync([resources[1].Id], string.Empty, string.Empty);

        var moved = await _service.ListResourcesAsync();
        Assert.Equal(("Series", "S1"), (moved[0].BoardName, moved[0].SubsetName));
        Assert.Equal((null, string.Empty, null), (moved[1].BoardId, moved[1].BoardName, moved[1].SubsetId));
    }

    [Fact]
    public async Task SetTagsAndNote_ChangeOnlyTheGivenResources()
    {
        await ImportAsync($"{Link("a.mkv", 100, HashA)}\n{Link("b.mp4", 200, HashB)}", string.Empty, string.Empty);
        var resources = await _service.ListResourcesAsync();

        // The tag text is trimmed, so " hd " is stored as "hd". The second resource keeps empty
        // tags.
        await _service.SetTagsAsync([resources[0].Id], " hd ");
        await _service.SetNoteAsync([resources[0].Id, resources[1].Id], "shared");

        var updated = await _service.ListResourcesAsync();
        Assert.Equal(("hd", string.Empty), (updated[0].Tags, updated[1].Tags));
        Assert.All(updated, resource => Assert.Equal("shared", resource.Note));
    }

    [Fact]
    public async Task AddSubset_AddsOncePerBoardIgnoringCase()
    {
        await ImportAsync(Link("a.mkv", 100, HashA), "Movies", string.Empty);
        var boardId = (await _service.ListBoardsAsync())[0].Id;

        // The second call differs only in case, so it adds nothing.
        await _service.AddSubsetAsync(boardId, "Classics");
        await _service.AddSubsetAsync(boardId, "classics");
        // Subsets without a board form their own scope, so "Classics" is added again there and
        // "CLASSICS" is not. That leaves 2 subsets in all.
        await _service.AddSubsetAsync(null, "Classics");
        await _service.AddSubsetAsync(null, "CLASSICS");

        var subsets = await _service.ListSubsetsAsync();
        Assert.Equal(2, subsets.Count);
        Assert.Contains(subsets, subset => subset.BoardId == boardId);
        Assert.Contains(subsets, subset => subset.BoardId is null);
    }

    private Task<Ed2kResourceImportResult> ImportAsync(string text, string boardName, string subsetName)
        => _service.ImportAsync(
            [new Ed2kImportSource { SourceName = "粘贴内容", Content = text }],
            new Ed2kResourceImportOptions { BoardName = boardName, SubsetName = subsetName });

    private static string Link(string name, long size, string hash) => $"ed2k://|file|{name}|{size}|{hash}|/";

    private static void DeleteDatabase()
    {
        // Pooled connections would keep the deleted file open and its rows visible.
        SqliteConnection.ClearAllPools();
        if (File.Exists(DatabasePath))
        {
            File.Delete(DatabasePath);
        }
    }
}
