/*
 * Owns the history database access for one calculation run. Lookups for reusable results always go
 * straight to the repository. New records go through a batched writer that exists only when
 * history recording is enabled. With recording off, EnqueueAsync and FlushAsync return at once, so
 * pruning does not run either.
 */
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Models;
using System.IO;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 持有单次计算过程中的历史库和批量写入器，避免页面直接管理数据库生命周期。
/// </summary>
public sealed class CalculationHistorySession : IDisposable
{
    private readonly HistoryRepository _historyRepository;
    private readonly HashCalculationSettingsSnapshot _settings;
    private readonly BatchedHistoryWriter? _historyWriter;

    /// <summary>
    /// 按当前设置创建历史会话，并在开启记录功能时初始化批量写入器。
    /// </summary>
    public CalculationHistorySession(HashCalculationSettingsSnapshot settings)
    {
        _settings = settings;
        string dataDirectory = Path.Combine(AppContext.BaseDirectory, "Data");
        // The database lives at Data/history.db under the application base directory.
        _historyRepository = new HistoryRepository(Path.Combine(dataDirectory, "history.db"));

        if (settings.HistoryRecordingEnabled)
        {
            _historyWriter = new BatchedHistoryWriter(_historyRepository, settings.HistoryWriteBatchSize);
        }
    }

    /// <summary>
    /// 尝试查找可复用的历史记录；若持久化层读取失败则降级为不复用。
    /// </summary>
    public async Task<HistoryRecordItem?> TryFindReusableRecordAsync(string filePath, long fileSizeBytes, DateTime sourceLastWriteUtc, CancellationToken cancellationToken)
    {
        try
        {
            return await _historyRepository.TryFindReusableRecordAsync(filePath, fileSizeBytes, sourceLastWriteUtc, cancellationToken);
        }
        catch
        {
            // Every exception, including cancellation of the token, is swallowed here and yields
            // null, so the caller sees "no reusable record" rather than a failed or cancelled
            // task.
            return null;
        }
    }

    /// <summary>
    /// 将一条新的计算结果写入历史记录队列；未启用写入器时直接忽略。
    /// </summary>
    public async Task EnqueueAsync(HistoryRecordWriteItem record, CancellationToken cancellationToken)
    {
        if (_historyWriter is null)
        {
            return;
        }

        await _historyWriter.EnqueueAsync(record, cancellationToken);
    }

    /// <summary>
    /// 结束会话时停止批量写入器的后台 worker；尚未落盘的记录先写入。
    /// </summary>
    public void Dispose()
    {
        _historyWriter?.Dispose();
    }

    /// <summary>
    /// 刷新待写入的历史记录，并按保留策略清理旧数据。
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        if (_historyWriter is null)
        {
            return;
        }

        await _historyWriter.FlushAsync(cancellationToken);

        // Pruning runs after the flush and only when at least one limit is positive. Dispose never
        // prunes, so a session disposed without FlushAsync skips it.
        if (_settings.HistoryMaxRecords > 0 || _settings.HistoryKeepDays > 0)
        {
            await _historyRepository.PruneAsync(_settings.HistoryMaxRecords, _settings.HistoryKeepDays, cancellationToken);
        }
    }
}
