/*
 * Packs the known file paths and the snapshot's suffix and scan-batch settings into
 * FileIngressOptions. It then hands the input paths, the onBatchQueued callback and the
 * cancellation token to a FileIngressQueueManager and returns that manager's summary task
 * unchanged.
 */
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Models;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 负责在页面 ViewModel 之外调度源核心的文件收集与入队流程。
/// </summary>
public sealed class HashQueueIngressService
{
    /// <summary>
    /// One queue manager per service instance; every EnqueueAsync call on this instance goes
    /// through it.
    /// </summary>
    private readonly FileIngressQueueManager _queueManager = new();

    /// <summary>
    /// 使用当前应用设置把文件输入流推进到后台预处理队列。
    /// </summary>
    public Task<FileIngressSummary> EnqueueAsync(
        IEnumerable<string> inputPaths,
        IReadOnlyCollection<string> existingFilePaths,
        HashCalculationSettingsSnapshot settings,
        Action<IReadOnlyList<FileIngressCandidate>> onBatchQueued,
        CancellationToken cancellationToken = default)
    {
        var options = new FileIngressOptions(
            existingFilePaths,
            settings.ExcludeSuffixEnabled,
            settings.ExcludedSuffixes,
            settings.IngressScanBatchSize);

        return _queueManager.EnqueueAsync(inputPaths, options, onBatchQueued, cancellationToken);
    }
}
