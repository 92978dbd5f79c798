/*
 * Immutable set of the values a hash run reads: mode and parallelism, duplicate skipping, auto
 * export target and format, hash payload, suffix exclusion, history limits, batch and UI flush
 * sizes, and auto shutdown. All properties are init-only, so values fixed at creation hold for the
 * whole run. Reference-typed members start non-null, so an initializer that omits them still
 * yields empty strings, an empty case-insensitive set and a new CSV profile.
 */
using ED2K_Hash_Tool.Features.Core;

namespace ED2KHashTool.WpfApp.Models;

/// <summary>
/// 一次计算所用设置的只读快照，由 HashCalculationSettingsProvider 从应用设置整理而来。
/// </summary>
public sealed class HashCalculationSettingsSnapshot
{
    /// <summary>
    /// "针对大文件"、"针对小文件" 或 "智能模式"。
    /// </summary>
    public string CalculationMode { get; init; } = string.Empty;

    public bool IsHighPerformanceMode { get; init; }

    public int LargeFileParallelism { get; init; }

    public int LargeFileChunkParallelism { get; init; }

    public long SmartModeThresholdBytes { get; init; }

    public bool SkipDuplicateFiles { get; init; }

    public bool AutoExportEnabled { get; init; }

    public string AutoExportDirectory { get; init; } = string.Empty;

    /// <summary>
    /// "TXT" 或 "CSV"，已转为大写。
    /// </summary>
    public string AutoExportFormat { get; init; } = string.Empty;

    /// <summary>
    /// A fresh profile per instance, so snapshots never share one by default.
    /// </summary>
    public CsvExportProfile CsvExportProfile { get; init; } = new();

    public byte HashPayloadByte { get; init; }

    public int HashPayloadLength { get; init; }

    public bool ExcludeSuffixEnabled { get; init; }

    /// <summary>
    /// 带前导点的小写后缀，比较时忽略大小写。
    /// </summary>
    public IReadOnlySet<string> ExcludedSuffixes { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public int HistoryMaxRecords { get; init; }

    public int HistoryKeepDays { get; init; }

    public bool HistoryRecordingEnabled { get; init; }

    public int HistoryWriteBatchSize { get; init; }

    public int CalculationQueueBatchSize { get; init; }

    public int IngressScanBatchSize { get; init; }

    public int IngressUiRowsPerTick { get; init; }

    public int IngressUiFlushIntervalMs { get; init; }

    public bool AutoShutdownEnabled { get; init; }

    public int ShutdownCountdownSeconds { get; init; }

    public bool ShutdownEvenIfFailed { get; init; }

    public bool ShutdownEvenIfAutoExportFailed { get; init; }
}
