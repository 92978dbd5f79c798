/*
 * Loads the stored application settings and converts them into a snapshot for the calculation
 * flow. Indexes become mode flags or names, free-text fields are parsed, and numeric values are
 * raised to fixed minimums. Batch sizes come either from the user's custom profile or from presets
 * chosen by the performance mode. The ingress UI pacing values always follow the mode alone.
 * Parsing is lenient: an unusable threshold falls back to a default, and suffix lists are
 * normalized into a case-insensitive set.
 */
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Models;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 负责把接近用户输入的应用设置整理成计算流程可直接消费的快照和队列配置。
/// </summary>
public sealed class HashCalculationSettingsProvider
{
    /// <summary>
    /// 268,435,456 bytes is 256 × 1024 × 1024, the same value ParseSmartThreshold produces for
    /// "256MB".
    /// </summary>
    private const long DefaultSmartThresholdBytes = 268_435_456L;

    private readonly SettingsService _settingsService = new();

    /// <summary>
    /// 读取当前应用设置，并转换为计算控制器和自动导出服务使用的只读快照。
    /// </summary>
    public HashCalculationSettingsSnapshot Load()
    {
        AppSettings settings = _settingsService.Load();
        // Only PerformanceModeIndex 1 counts as high-performance; every other index uses the
        // normal presets.
        bool isHighPerformanceMode = settings.PerformanceModeIndex == 1;
        bool useCustomBatchProfile = settings.UseCustomBatchProfile;
        return new HashCalculationSettingsSnapshot
        {
            CalculationMode = GetCalculationMode(settings.CalculationModeIndex),
            IsHighPerformanceMode = isHighPerformanceMode,
            LargeFileParallelism = Math.Max(1, settings.LargeFileParallelism),
            LargeFileChunkParallelism = Math.Max(0, settings.LargeFileChunkParallelism),
            SmartModeThresholdBytes = ParseSmartThreshold(settings.SmartModeThresholdText),
            SkipDuplicateFiles = string.Equals(settings.DuplicateFileHandlingMode, "Skip", StringComparison.OrdinalIgnoreCase),
            AutoExportEnabled = settings.AutoExportEnabled,
            AutoExportDirectory = settings.AutoExportDirectory ?? string.Empty,
            AutoExportFormat = string.IsNullOrWhiteSpace(settings.AutoExportFormat) ? "TXT" : settings.AutoExportFormat.Trim().ToUpperInvariant(),
            CsvExportProfile = settings.CsvExportProfile ?? new CsvExportProfile(),
            HashPayloadByte = settings.HashPayloadByteIndex == 1 ? (byte)0x00 : (byte)0x20,
            HashPayloadLength = Math.Max(1, settings.HashPayloadLength),
            ExcludeSuffixEnabled = settings.ExcludeSuffixEnabled,
            ExcludedSuffixes = BuildExcludedSuffixSet(settings.ExcludedSuffixes),
            HistoryMaxRecords = Math.Max(0, settings.HistoryMaxRecords),
            HistoryKeepDays = Math.Max(0, settings.HistoryKeepDays),
            HistoryRecordingEnabled = settings.HistoryRecordingEnabled,
            HistoryWriteBatchSize = GetEffectiveHistoryWriteBatchSize(settings, useCustomBatchProfile, isHighPerformanceMode),
            CalculationQueueBatchSize = GetEffectiveCalculationQueueBatchSize(settings, useCustomBatchProfile, isHighPerformanceMode),
            IngressScanBatchSize = GetEffectiveIngressScanBatchSize(settings, useCustomBatchProfile, isHighPerformanceMode),
            IngressUiRowsPerTick = GetEffectiveIngressUiRowsPerTick(isHighPerformanceMode),
            IngressUiFlushIntervalMs = GetEffectiveIngressUiFlushIntervalMs(isHighPerformanceMode),
            AutoShutdownEnabled = settings.AutoShutdownEnabled,
            ShutdownCountdownSeconds = Math.Max(10, settings.ShutdownCountdownSeconds),
            ShutdownEvenIfFailed = settings.ShutdownEvenIfFailed,
            ShutdownEvenIfAutoExportFailed = settings.ShutdownEvenIfAutoExportFailed
        };
    }

    private static int GetEffectiveIngressScanBatchSize(AppSettings settings, bool useCustomBatchProfile, bool isHighPerformanceMode)
    {
        // With the custom profile on, the user's value is used with a floor of 1. Otherwise a mode
        // preset applies: 1024 or 120 per scan batch. The two methods below follow the same
        // pattern.
        if (useCustomBatchProfile)
        {
            return Math.Max(1, settings.IngressScanBatchSize);
        }

        return isHighPerformanceMode ? 1024 : 120;
    }

    private static int GetEffectiveCalculationQueueBatchSize(AppSettings settings, bool useCustomBatchProfile, bool isHighPerformanceMode)
    {
        if (useCustomBatchProfile)
        {
            return Math.Max(1, settings.CalculationQueueBatchSize);
        }

        return isHighPerformanceMode ? 512 : 256;
    }

    private static int GetEffectiveHistoryWriteBatchSize(AppSettings settings, bool useCustomBatchProfile, bool isHighPerformanceMode)
    {
        if (useCustomBatchProfile)
        {
            return Math.Max(1, settings.HistoryWriteBatchSize);
        }

        return isHighPerformanceMode ? 100 : 64;
    }

    /// <summary>
    /// UI pacing ignores the custom profile: high-performance mode gives 512 rows per tick with a 2
    /// ms flush interval, otherwise 24 rows with 15 ms.
    /// </summary>
    private static int GetEffectiveIngressUiRowsPerTick(bool isHighPerformanceMode)
    {
        return isHighPerformanceMode ? 512 : 24;
    }

    private static int GetEffectiveIngressUiFlushIntervalMs(bool isHighPerformanceMode)
    {
        return isHighPerformanceMode ? 2 : 15;
    }

    private static string GetCalculationMode(int modeIndex)
    {
        // Indexes 0 and 1 map to the large-file and small-file mode names. Any other index,
        // including negatives, selects the smart mode.
        return modeIndex switch
        {
            0 => "针对大文件",
            1 => "针对小文件",
            _ => "智能模式"
        };
    }

    private static long ParseSmartThreshold(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return DefaultSmartThresholdBytes;
        }

        // All spaces are removed and letters are upper-cased. For example, "1.5 gb" becomes
        // "1.5GB", which gives numeric text "1.5" and a multiplier of 1,073,741,824.
        string normalized = rawText.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        long unitMultiplier;
        string numericText;

        // Only GB, G, MB and M units are accepted; anything else falls back to the default.
        if (normalized.EndsWith("GB", StringComparison.Ordinal))
        {
            unitMultiplier = 1024L * 1024L * 1024L;
            numericText = normalized[..^2];
        }
        else if (normalized.EndsWith("G", StringComparison.Ordinal))
        {
            unitMultiplier = 1024L * 1024L * 1024L;
            numericText = normalized[..^1];
        }
        else if (normalized.EndsWith("MB", StringComparison.Ordinal))
        {
            unitMultiplier = 1024L * 1024L;
            numericText = normalized[..^2];
        }
        else if (normalized.EndsWith("M", StringComparison.Ordinal))
        {
            unitMultiplier = 1024L * 1024L;
            numericText = normalized[..^1];
        }
        else
        {
            return DefaultSmartThresholdBytes;
        }

        // decimal.TryParse uses the current culture, so the accepted decimal separator depends on
        // the system locale. Zero, negative or unparseable numbers return the default.
        if (!decimal.TryParse(numericText, out decimal number) || number <= 0)
        {
            return DefaultSmartThresholdBytes;
        }

        // Example: "0.3M" gives 0.3 × 1,048,576 = 314,572.8, and the cast drops the fraction,
        // leaving 314,572. A product above long.MaxValue returns the default.
        decimal bytes = number * unitMultiplier;
        return bytes > long.MaxValue ? DefaultSmartThresholdBytes : (long)bytes;
    }

    private static IReadOnlySet<string> BuildExcludedSuffixSet(string? rawSuffixes)
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(rawSuffixes))
        {
            return result;
        }

        // Semicolons and commas both separate entries, and each entry becomes a lower-case,
        // dot-prefixed suffix. So "MP4; .txt,,iso" yields .mp4, .txt and .iso, and repeats
        // collapse in the case-insensitive set.
        string[] parts = rawSuffixes.Replace(";", ",", StringComparison.Ordinal)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string normalized = part.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            if (!normalized.StartsWith(".", StringComparison.Ordinal))
            {
                normalized = "." + normalized;
            }

            result.Add(normalized.ToLowerInvariant());
        }

        return result;
    }
}
