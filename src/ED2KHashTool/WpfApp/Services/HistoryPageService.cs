/*
 * Backs the history page by wrapping one HistoryRepository on the history database under the
 * application folder's Data directory. Queries pass their filters straight to the repository and
 * turn each stored record into a HistoryItem for display. Delete and clear calls are forwarded
 * unchanged. The clear-and-compact path runs the two repository steps in sequence.
 */
using System.IO;
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Models;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 负责历史记录页与历史数据库交互。
/// 业务逻辑委托给共享库的 <see cref="HistoryRepository"/>。
/// </summary>
public sealed class HistoryPageService
{
    private readonly HistoryRepository _historyRepository;

    public HistoryPageService()
    {
        // The database path is built from the executable's base directory, not from a per-user
        // folder.
        var dataDirectory = Path.Combine(AppContext.BaseDirectory, "Data");
        _historyRepository = new HistoryRepository(Path.Combine(dataDirectory, "history.db"));
    }

    public async Task<IReadOnlyList<HistoryItem>> QueryAsync(
        DateTime? startTime,
        DateTime? endTime,
        string? keyword,
        long? minSizeBytes,
        long? maxSizeBytes,
        CancellationToken cancellationToken = default)
    {
        var records = await _historyRepository.QueryAsync(
            startTime,
            endTime,
            keyword,
            minSizeBytes,
            maxSizeBytes,
            cancellationToken).ConfigureAwait(false);

        // ToArray builds the full list before it is returned. CreatedAt becomes CompletedAt, and a
        // blank or whitespace StatusText is shown as the default completion text.
        return records.Select(record => new HistoryItem
        {
            Id = record.Id,
            FileName = record.FileName,
            FilePath = record.FilePath,
            FileSizeBytes = record.FileSizeBytes,
            Ed2kLink = record.Ed2kLink,
            CompletedAt = record.CreatedAt,
            Result = string.IsNullOrWhiteSpace(record.StatusText) ? "完成" : record.StatusText,
            ElapsedMilliseconds = record.ElapsedMilliseconds,
            SpeedMbPerSecond = record.SpeedMbPerSecond
        }).ToArray();
    }

    public Task DeleteByIdsAsync(IEnumerable<long> ids, CancellationToken cancellationToken = default)
        => _historyRepository.DeleteByIdsAsync(ids, cancellationToken);

    public Task ClearAllAsync(CancellationToken cancellationToken = default)
        => _historyRepository.ClearAllAsync(cancellationToken);

    public async Task ClearAllAndCompactAsync(CancellationToken cancellationToken = default)
    {
        // Compaction runs only after the clear finishes. If clearing throws, VacuumAsync is never
        // reached.
        await _historyRepository.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        await _historyRepository.VacuumAsync(cancellationToken).ConfigureAwait(false);
    }
}
