/*
 * Checks two things. Folder ingress walks nested folders, skips excluded suffixes, already-queued
 * paths and repeats, and delivers candidates in scan batches. The batch runner counts successes
 * and failures across sub-batches.
 */
using System.Collections.Concurrent;

namespace ED2K_Hash_Tool.Tests;

public class IngressAndBatchTests : TempFolder
{
    [Fact]
    public async Task EnqueueAsync_WalksFoldersAndCountsSkipsApart()
    {
        var a = MakeFile("in/a.bin", [1]);
        var b = MakeFile("in/sub/b.bin", [1, 2]);
        var c = MakeFile("in/sub/deep/c.bin");
        MakeFile("in/skip.TMP");
        var queued = MakeFile("queued.bin");
        var batches = new List<IReadOnlyList<FileIngressCandidate>>();
        // The queued path is upper-cased, so the already-queued check ignores case, and ".tmp"
        // excludes skip.TMP. A scan batch size of 2 splits the three files into batches of 2 and
        // 1.
        var options = new FileIngressOptions(
            [queued.ToUpperInvariant()], true, new HashSet<string> { ".tmp" }, ScanBatchSize: 2);

        var summary = await new FileIngressQueueManager().EnqueueAsync(
            [Path.Combine(Dir, "in"), queued, a, Path.Combine(Dir, "missing")], options, batches.Add);

        // Only a, b and c are queued, once each. queued.bin, the second a.bin, skip.TMP and the
        // missing path are kept out, and the summary counts these outcomes separately.
        Assert.Equal(new FileIngressSummary(3, 2, 1, 0), summary);
        Assert.Equal([2, 1], batches.Select(batch => batch.Count));
        var byPath = batches.SelectMany(batch => batch).ToDictionary(x => x.FilePath);
        Assert.Equal([a, b, c], byPath.Keys.Order());
        Assert.Equal(("b.bin", 2L, File.GetLastWriteTimeUtc(b)), (byPath[b].DisplayName, byPath[b].FileSize, byPath[b].SourceLastWriteUtc));
    }

    [Fact]
    public async Task RunAsync_CountsSuccessAndFailureOverSubBatches()
    {
        var seen = new ConcurrentBag<int>();
        // Ten items in sub-batches of 4 give 4, 4 and 2. Items 0, 3, 6 and 9 return false, so 6
        // succeed and 4 fail.
        var result = await CalculationBatchQueueRunner.RunAsync(
            Enumerable.Range(0, 10).ToArray(), maxParallelism: 2, batchSize: 4,
            (item, _) => { seen.Add(item); return Task.FromResult(item % 3 != 0); });

        Assert.Equal((6, 4), result);
        // Each item is handled exactly once across the sub-batches.
        Assert.Equal(Enumerable.Range(0, 10), seen.Order());
    }
}
