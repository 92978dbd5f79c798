/*
 * Turns dropped paths into file candidates on a worker thread. ExpandToFiles lazily yields files
 * and expands folders recursively. EnqueueCore filters each file by suffix, then against a
 * case-insensitive set of known paths, then reads its size and write time. Accepted candidates
 * reach the caller in batches through the callback, and the counts of queued, duplicate, excluded
 * and unreadable files come back as a summary. Cancellation is checked per item and surfaces as an
 * OperationCanceledException.
 */
using System.IO;

namespace ED2K_Hash_Tool.Features.Core;

public sealed class FileIngressQueueManager
{
    public Task<FileIngressSummary> EnqueueAsync(
        IEnumerable<string> inputPaths,
        FileIngressOptions options,
        Action<IReadOnlyList<FileIngressCandidate>>? batchProgress,
        CancellationToken cancellationToken = default)
    {
        // The token also stops the work from starting if it is already cancelled, and
        // batchProgress runs on the pool thread rather than on the caller's.
        return Task.Run(() => EnqueueCore(inputPaths, options, batchProgress, cancellationToken), cancellationToken);
    }

    private static FileIngressSummary EnqueueCore(
        IEnumerable<string> inputPaths,
        FileIngressOptions options,
        Action<IReadOnlyList<FileIngressCandidate>>? batchProgress,
        CancellationToken cancellationToken)
    {
        // Seeding with ExistingFilePaths makes files already listed count as duplicates, and paths
        // that differ only in letter case are treated as one.
        var knownPathSet = new HashSet<string>(options.ExistingFilePaths ?? [], StringComparer.OrdinalIgnoreCase);
        var excludedSuffixSet = options.ExcludedSuffixes ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A zero or negative ScanBatchSize becomes 1, so each candidate is then reported on its
        // own.
        var batchSize = Math.Max(1, options.ScanBatchSize);
        var buffer = new List<FileIngressCandidate>(batchSize);
        var queuedCount = 0;
        var excludedSuffixCount = 0;
        var missingCount = 0;
        var duplicateCount = 0;

        foreach (var path in ExpandToFiles(inputPaths, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Suffix filtering runs before the duplicate check, so an excluded file is never added
            // to the known set.
            if (options.ExcludeBySuffix && IsExcludedBySuffix(path, excludedSuffixSet))
            {
                excludedSuffixCount++;
                continue;
            }

            // The path is recorded even if reading its details below fails, so a later repeat
            // counts as a duplicate, not as missing.
            if (!knownPathSet.Add(path))
            {
                duplicateCount++;
                continue;
            }

            try
            {
                var info = new FileInfo(path);

                var candidate = new FileIngressCandidate(
                    FilePath: path,
                    DisplayName: info.Name,
                    FileSize: info.Length,
                    SourceLastWriteUtc: info.LastWriteTimeUtc);

                buffer.Add(candidate);
                queuedCount++;
            }
            catch
            {
                // Any failure reading the file, such as it vanishing after enumeration, counts as
                // missing and drops the candidate.
                missingCount++;
                continue;
            }

            if (buffer.Count < batchSize)
            {
                continue;
            }

            // A copy is passed so clearing the buffer leaves the callback's batch intact; with a
            // batch size of 100 and 250 files, callbacks get 100 and 100 here, then 50 after the
            // loop.
            batchProgress?.Invoke(buffer.ToArray());
            buffer.Clear();
        }

        if (buffer.Count > 0)
        {
            batchProgress?.Invoke(buffer.ToArray());
            buffer.Clear();
        }

        return new FileIngressSummary(queuedCount, duplicateCount, excludedSuffixCount, missingCount);
    }

    private static bool IsExcludedBySuffix(string filePath, IReadOnlySet<string> excludedSuffixSet)
    {
        if (excludedSuffixSet.Count == 0)
        {
            return false;
        }

        var ext = Path.GetExtension(filePath);
        return !string.IsNullOrWhiteSpace(ext) && excludedSuffixSet.Contains(ext.ToLowerInvariant());
    }

    private static IEnumerable<string> ExpandToFiles(IEnumerable<string> paths, CancellationToken cancellationToken)
    {
        foreach (var item in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Blank entries and paths that are neither a file nor a folder are skipped without
            // being counted in the summary.
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            var trimmed = item.Trim();
            if (File.Exists(trimmed))
            {
                yield return trimmed;
                continue;
            }

            if (!Directory.Exists(trimmed))
            {
                continue;
            }

            IEnumerable<string> nested;
            try
            {
                // Subfolders that cannot be read are skipped, so the rest of the drop is still
                // queued; hidden and system files are listed too.
                nested = Directory.EnumerateFiles(
                    trimmed,
                    "*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
            }
            catch
            {
                // Only errors raised when starting the enumeration are caught here; other errors
                // while iterating the folder propagate.
                continue;
            }

            foreach (var nestedFile in nested)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return nestedFile;
            }
        }
    }
}
