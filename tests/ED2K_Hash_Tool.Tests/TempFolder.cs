using Microsoft.Data.Sqlite;

namespace ED2K_Hash_Tool.Tests;

/// <summary>
/// A temporary folder per test class instance, deleted afterwards.
/// </summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("ed2k-tests-").FullName;

    protected string MakeFile(string relativePath, byte[]? content = null)
    {
        var path = Path.Combine(Dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content ?? []);
        return path;
    }

    protected static Task<string> LinkAsync(string path, int chunkParallelismOverride = 0) =>
        new Ed2kBlueHasher().ComputeLinkAsync(path, _ => Task.CompletedTask, CancellationToken.None, null, false, 0, chunkParallelismOverride);

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
