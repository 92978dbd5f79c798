/*
 * Holds user preferences as mutable properties with default values, in the shape that
 * AppSettingsStore writes to JSON and reads back. When a property is missing from the saved file,
 * it keeps the initializer value given here. Nothing in this class validates ranges or
 * cross-checks related settings.
 */
namespace ED2K_Hash_Tool.Features.Core;

public sealed class AppSettings
{
    /// <summary>
    /// Index properties are plain ints with no range checks, so a stored value outside the list
    /// they select is handed on unchanged.
    /// </summary>
    public int CalculationModeIndex { get; set; } = 2;
    public int PerformanceModeIndex { get; set; } = 1;
    public int LargeFileParallelism { get; set; } = 2;
    public int LargeFileChunkParallelism { get; set; }
    public int IngressScanBatchSize { get; set; } = 200;
    public bool UseCustomBatchProfile { get; set; }
    public int CalculationQueueBatchSize { get; set; } = 512;
    public int HistoryWriteBatchSize { get; set; } = 100;
    /// <summary>
    /// The threshold is kept as text with a unit suffix rather than as a byte count.
    /// </summary>
    public string SmartModeThresholdText { get; set; } = "256MB";
    public int HashPayloadByteIndex { get; set; }
    public int HashPayloadLength { get; set; } = 1;
    /// <summary>
    /// Modes, units and formats are stored as free strings, so a misspelled value in the JSON still
    /// loads without error.
    /// </summary>
    public string DuplicateFileHandlingMode { get; set; } = "Recalculate";
    public string HistorySizeUnit { get; set; } = "MB";
    public bool AutoShutdownEnabled { get; set; }
    public int ShutdownCountdownSeconds { get; set; } = 30;
    public bool ShutdownEvenIfFailed { get; set; }
    public bool AutoExportEnabled { get; set; }
    public bool ShutdownEvenIfAutoExportFailed { get; set; }
    public string AutoExportDirectory { get; set; } = string.Empty;
    public string AutoExportFormat { get; set; } = "TXT";
    /// <summary>
    /// Nested objects default to new instances, so freshly created settings never carry a null
    /// profile.
    /// </summary>
    public CsvExportProfile CsvExportProfile { get; set; } = new();
    public bool MinimizeToTrayOnClose { get; set; }
    public bool ExcludeSuffixEnabled { get; set; }
    /// <summary>
    /// A comma-separated list whose default entries carry no leading dots.
    /// </summary>
    public string ExcludedSuffixes { get; set; } = "tmp,nfo,sfv";
    public int LogMaxEntries { get; set; } = 2000;
    public bool LogCollectionEnabled { get; set; }
    public int HistoryMaxRecords { get; set; }
    public int HistoryKeepDays { get; set; }
    public bool HistoryRecordingEnabled { get; set; }
    public string PreferredAppTheme { get; set; } = "Light";
    public ResourceManagerPageSettings ResourceManagerPage { get; set; } = new();
}
