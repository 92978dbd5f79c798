/*
 * Plain data shapes for the history store: database totals, a record read back with its Id, and a
 * record to be written, which has no Id.
 */
namespace ED2K_Hash_Tool.Features.History;

public sealed class HistoryDatabaseStats
{
    public long RecordCount { get; init; }

    public long DatabaseSizeBytes { get; init; }
}

public sealed class HistoryRecordItem
{
    public required long Id { get; init; }

    public string FileName { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;

    public required string Ed2kLink { get; init; }

    public required DateTime CreatedAt { get; init; }

    public required long FileSizeBytes { get; init; }

    public string StatusText { get; init; } = string.Empty;

    public long? ElapsedMilliseconds { get; init; }

    public double? SpeedMbPerSecond { get; init; }

    public DateTime? SourceLastWriteUtc { get; init; }
}

/// <summary>
/// Mirrors HistoryRecordItem without Id; the timing, speed and source write-time values are
/// optional and may be left null.
/// </summary>
public sealed class HistoryRecordWriteItem
{
    public string FileName { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;

    public required string Ed2kLink { get; init; }

    public required long FileSizeBytes { get; init; }

    public required DateTime CreatedAt { get; init; }

    public string StatusText { get; init; } = string.Empty;

    public long? ElapsedMilliseconds { get; init; }

    public double? SpeedMbPerSecond { get; init; }

    public DateTime? SourceLastWriteUtc { get; init; }
}
