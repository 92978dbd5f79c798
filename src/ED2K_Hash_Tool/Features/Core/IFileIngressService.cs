/*
 * Three positional records, immutable by language rule, carry ingress settings, one file's details
 * and four result counts.
 */
namespace ED2K_Hash_Tool.Features.Core;

public sealed record FileIngressOptions(
    IReadOnlyCollection<string> ExistingFilePaths,
    bool ExcludeBySuffix,
    IReadOnlySet<string> ExcludedSuffixes,
    int ScanBatchSize);

public sealed record FileIngressCandidate(
    string FilePath,
    string DisplayName,
    long FileSize,
    DateTime SourceLastWriteUtc);

/// <summary>
/// The counts are plain ints, and the record itself checks neither their sign nor their total.
/// </summary>
public sealed record FileIngressSummary(
    int AddedCount,
    int DuplicateCount,
    int FilteredCount,
    int InvalidCount);
