/*
 * Backs the settings page by loading stored AppSettings into observable properties and writing
 * them back when a persisted property changes. The view model listens to its own PropertyChanged
 * event. If the property is not in the non-persistent set and no bulk apply is running, it waits
 * through a 350 ms debounce, builds an AppSettings from the current values and saves it. Commands
 * that change many values at once suppress these per-property saves and call SaveNow once instead.
 * Numeric settings are stored as text and exposed through double wrappers that parse with a
 * fallback and a minimum. History database maintenance runs through one busy-guarded helper that
 * reports progress and errors in a status text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ED2KHashTool.WpfApp.ViewModels.Pages;

public sealed partial class SettingsPageViewModel : ObservableObject
{
    /// <summary>
    /// Used when a stored or selected threshold is null or blank. It is not checked against
    /// SmartThresholdOptions.
    /// </summary>
    private const string DefaultSmartThreshold = "256MB";
    /// <summary>
    /// The debounce window. Example: edits at 0 ms and 200 ms cancel the first wait, so a single
    /// save runs at about 550 ms.
    /// </summary>
    private const int SaveDebounceDelayMs = 350;

    /// <summary>
    /// Loads and saves AppSettings and runs the history database queries used below.
    /// </summary>
    private readonly SettingsService _settingsService = new();
    private readonly DirectoryPickerService _directoryPickerService = new();
    private readonly AppDialogService _dialogService = AppDialogService.Instance;
    /// <summary>
    /// Changes to these property names do not schedule a save. They are derived or status values,
    /// including SettingsPersistenceStateText, which the save path itself sets. Derived names not
    /// in this set, such as the numeric Value wrappers and HistoryConfigEnabled, still reach the
    /// save handler. Their notification arrives right after the text change that caused it, so the
    /// debounce folds both into one save.
    /// </summary>
    private readonly HashSet<string> _nonPersistentProperties = new(StringComparer.Ordinal)
    {
        nameof(AutoExportStatusText),
        nameof(AutoShutdownStatusText),
        nameof(BatchProfileStatusText),
        nameof(IsLargeFileParallelismEnabled),
        nameof(IsSmartThresholdEnabled),
        nameof(AreAdvancedBatchSettingsEnabled),
        nameof(AutoExportConfigEnabled),
        nameof(AutoShutdownConfigEnabled),
        nameof(LogConfigEnabled),
        nameof(SuffixConfigEnabled),
        nameof(IsHistoryDatabaseBusy),
        nameof(HistoryDatabaseStatsText),
        nameof(SettingsPersistenceStateText)
    };

    /// <summary>
    /// Holds the token source of the debounce wait that is pending, if any. A new wait cancels and
    /// disposes the previous one, and SaveNow clears it.
    /// </summary>
    private CancellationTokenSource? _saveDebounceCancellationTokenSource;
    /// <summary>
    /// While this is true, property changes neither schedule a save nor clear the application log.
    /// Change notifications are still raised, so bound controls and derived values keep updating.
    /// </summary>
    private bool _isApplyingSettings;

    /// <summary>
    /// Toggling auto shutdown also refreshes its status text and the enabled state of its related
    /// inputs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoShutdownStatusText))]
    [NotifyPropertyChangedFor(nameof(AutoShutdownConfigEnabled))]
    private bool _autoShutdownEnabled;

    /// <summary>
    /// Numeric settings are kept as text for text-box binding, and each has a matching double
    /// wrapper below. The wrapper is notified whenever its text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HashPayloadLengthValue))]
    private string _hashPayloadLengthText = "1";

    [ObservableProperty]
    private string _selectedHashPayloadByte = "0x20 (空格)";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShutdownCountdownSecondsValue))]
    private string _shutdownCountdownSecondsText = "30";

    [ObservableProperty]
    private bool _shutdownEvenIfFailed;

    [ObservableProperty]
    private bool _shutdownEvenIfAutoExportFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogConfigEnabled))]
    private bool _logCollectionEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogMaxEntriesValue))]
    private string _logMaxEntriesText = "2000";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoryMaxRecordsValue))]
    private string _historyMaxRecordsText = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoryKeepDaysValue))]
    private string _historyKeepDaysText = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoryConfigEnabled))]
    private bool _historyRecordingEnabled;

    /// <summary>
    /// Also holds the busy message while a history database operation runs, and a failure message
    /// when one fails.
    /// </summary>
    [ObservableProperty]
    private string _historyDatabaseStatsText = "记录 0 条，大小 0 B";

    [ObservableProperty]
    private bool _isHistoryDatabaseBusy;

    [ObservableProperty]
    private string _settingsPersistenceStateText = "设置已加载";

    [ObservableProperty]
    private bool _minimizeToTrayOnClose;

    /// <summary>
    /// The mode decides whether the large-file parallelism and smart-threshold inputs are enabled,
    /// so both are renotified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLargeFileParallelismEnabled))]
    [NotifyPropertyChangedFor(nameof(IsSmartThresholdEnabled))]
    private string _selectedCalculationMode = "智能模式";

    [ObservableProperty]
    private string _selectedSmartThreshold = DefaultSmartThreshold;

    [ObservableProperty]
    private string _selectedPerformanceMode = "激进";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LargeFileParallelismValue))]
    private string _largeFileParallelismText = "2";

    /// <summary>
    /// Choosing a custom batch profile enables the three batch-size inputs and switches the profile
    /// status text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatchProfileStatusText))]
    [NotifyPropertyChangedFor(nameof(AreAdvancedBatchSettingsEnabled))]
    private bool _useCustomBatchProfile;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IngressScanBatchSizeValue))]
    private string _ingressScanBatchSizeText = "200";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CalculationQueueBatchSizeValue))]
    private string _calculationQueueBatchSizeText = "512";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoryWriteBatchSizeValue))]
    private string _historyWriteBatchSizeText = "100";

    [ObservableProperty]
    private string _selectedDuplicateFileHandling = "重新计算";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LargeFileChunkParallelismValue))]
    private string _largeFileChunkParallelismText = "0";

    [ObservableProperty]
    private string _selectedHistorySizeUnit = "MB";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoExportStatusText))]
    [NotifyPropertyChangedFor(nameof(AutoExportConfigEnabled))]
    private bool _autoExportEnabled;

    [ObservableProperty]
    private string _selectedExportFormat = "TXT";

    [ObservableProperty]
    private string _autoExportDirectory = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuffixConfigEnabled))]
    private bool _excludeSuffixEnabled;

    [ObservableProperty]
    private string _excludedSuffixesText = "tmp,nfo,sfv";

    [ObservableProperty]
    private bool _csvIncludeFileName = true;

    [ObservableProperty]
    private bool _csvIncludeEd2k = true;

    [ObservableProperty]
    private bool _csvIncludeFileSize = true;

    [ObservableProperty]
    private bool _csvIncludeStatus = true;

    [ObservableProperty]
    private bool _csvIncludeElapsedMilliseconds;

    [ObservableProperty]
    private bool _csvIncludeSpeedMbPerSecond;

    [ObservableProperty]
    private bool _csvIncludeCompletedAt = true;

    [ObservableProperty]
    private bool _csvIncludeFilePath;

    /// <summary>
    /// Three of these lists are persisted by index rather than by text: the payload bytes, the
    /// calculation modes and the performance modes. Reordering those three lists changes what a
    /// stored index selects. Export formats and size units are persisted as their strings.
    /// </summary>
    public string[] HashPayloadByteOptions { get; } = ["0x20 (空格)", "0x00 (空字节)"];
    public string[] CalculationModes { get; } = ["针对大文件", "针对小文件", "智能模式"];
    public string[] SmartThresholdOptions { get; } = ["256MB", "512MB", "1GB", "5GB", "10GB"];
    public string[] PerformanceModes { get; } = ["稳妥", "激进"];
    public string[] DuplicateFileHandlingModes { get; } = ["跳过", "重新计算"];
    public string[] ExportFormats { get; } = ["TXT", "CSV"];
    public string[] HistorySizeUnits { get; } = ["KB", "MB", "GB", "TB", "PB"];

    public SettingsPageViewModel()
    {
        // The handler is attached before LoadSettings. Loading goes through ApplyWithoutAutoSave,
        // so the values it sets do not cause an immediate save.
        PropertyChanged += OnViewModelPropertyChanged;
        LoadSettings();
        // Fire-and-forget: the constructor does not wait for the statistics. Failures are reported
        // inside RunHistoryDatabaseOperationAsync.
        _ = RefreshHistoryDatabaseStatsAsync();
    }

    /// <summary>
    /// A double view over the text for numeric controls. The getter parses with fallback 1 and
    /// minimum 1. The setter rounds, clamps and writes the text back only when it differs.
    /// </summary>
    public double HashPayloadLengthValue
    {
        get => ParseInt(HashPayloadLengthText, 1, 1);
        set => SetNumericTextValue(HashPayloadLengthText, normalized => HashPayloadLengthText = normalized, value, 1, 1);
    }

    public double ShutdownCountdownSecondsValue
    {
        // Unparsable text reads as 30 seconds, and any parsed value below 10 reads as 10. Example:
        // "5" gives 10.
        get => ParseInt(ShutdownCountdownSecondsText, 30, 10);
        set => SetNumericTextValue(ShutdownCountdownSecondsText, normalized => ShutdownCountdownSecondsText = normalized, value, 30, 10);
    }

    public double LogMaxEntriesValue
    {
        get => ParseInt(LogMaxEntriesText, 2000, 0);
        set => SetNumericTextValue(LogMaxEntriesText, normalized => LogMaxEntriesText = normalized, value, 2000, 0);
    }

    public double HistoryMaxRecordsValue
    {
        // A minimum of 0 lets 0 through for both history limits, while negative input is raised to
        // 0.
        get => ParseInt(HistoryMaxRecordsText, 0, 0);
        set => SetNumericTextValue(HistoryMaxRecordsText, normalized => HistoryMaxRecordsText = normalized, value, 0, 0);
    }

    public double HistoryKeepDaysValue
    {
        get => ParseInt(HistoryKeepDaysText, 0, 0);
        set => SetNumericTextValue(HistoryKeepDaysText, normalized => HistoryKeepDaysText = normalized, value, 0, 0);
    }

    public double LargeFileParallelismValue
    {
        get => ParseInt(LargeFileParallelismText, 2, 1);
        set => SetNumericTextValue(LargeFileParallelismText, normalized => LargeFileParallelismText = normalized, value, 2, 1);
    }

    public double IngressScanBatchSizeValue
    {
        get => ParseInt(IngressScanBatchSizeText, 200, 1);
        set => SetNumericTextValue(IngressScanBatchSizeText, normalized => IngressScanBatchSizeText = normalized, value, 200, 1);
    }

    public double CalculationQueueBatchSizeValue
    {
        get => ParseInt(CalculationQueueBatchSizeText, 512, 1);
        set => SetNumericTextValue(CalculationQueueBatchSizeText, normalized => CalculationQueueBatchSizeText = normalized, value, 512, 1);
    }

    public double HistoryWriteBatchSizeValue
    {
        get => ParseInt(HistoryWriteBatchSizeText, 100, 1);
        set => SetNumericTextValue(HistoryWriteBatchSizeText, normalized => HistoryWriteBatchSizeText = normalized, value, 100, 1);
    }

    public double LargeFileChunkParallelismValue
    {
        // Falls back to 0 and clamps at 0. Unlike the other parallelism setting, this one accepts
        // 0.
        get => ParseInt(LargeFileChunkParallelismText, 0, 0);
        set => SetNumericTextValue(LargeFileChunkParallelismText, normalized => LargeFileChunkParallelismText = normalized, value, 0, 0);
    }

    public string AutoExportStatusText => AutoExportEnabled ? "已开启" : "已关闭";
    public string AutoShutdownStatusText => AutoShutdownEnabled ? "已开启" : "已关闭";
    public string BatchProfileStatusText => UseCustomBatchProfile ? "自定义" : "性能模式";
    /// <summary>
    /// True for every calculation mode except the small-file option, including smart mode. The
    /// threshold selector below is enabled only in smart mode.
    /// </summary>
    public bool IsLargeFileParallelismEnabled => !string.Equals(SelectedCalculationMode, "针对小文件", StringComparison.Ordinal);
    public bool IsSmartThresholdEnabled => string.Equals(SelectedCalculationMode, "智能模式", StringComparison.Ordinal);
    public bool AreAdvancedBatchSettingsEnabled => UseCustomBatchProfile;
    public bool AutoExportConfigEnabled => AutoExportEnabled;
    public bool AutoShutdownConfigEnabled => AutoShutdownEnabled;
    public bool SuffixConfigEnabled => ExcludeSuffixEnabled;
    public bool LogConfigEnabled => LogCollectionEnabled;
    public bool HistoryConfigEnabled => HistoryRecordingEnabled;

    /// <summary>
    /// Clears the collected application log only when the user turns collection off. Turning it off
    /// through a load or a default restore leaves the log intact because the apply flag is set
    /// then.
    /// </summary>
    partial void OnLogCollectionEnabledChanged(bool value)
    {
        if (!_isApplyingSettings && !value)
        {
            ApplicationLogService.Instance.Clear();
        }
    }

    [RelayCommand]
    private void BrowseAutoExportDirectory()
    {
        // An empty or blank result, as returned for a cancelled picker, leaves the current
        // directory unchanged. A new folder is assigned directly and so goes through the debounced
        // save.
        var selectedFolder = _directoryPickerService.PickFolder(AutoExportDirectory);
        if (string.IsNullOrWhiteSpace(selectedFolder))
        {
            return;
        }

        AutoExportDirectory = selectedFolder;
    }

    [RelayCommand]
    private void SelectAllCsvColumns()
    {
        // Setting the eight flags inside the suppression block avoids eight separate change-driven
        // saves. SaveNow then writes them once.
        ApplyWithoutAutoSave(() =>
        {
            CsvIncludeFileName = true;
            CsvIncludeEd2k = true;
            CsvIncludeFileSize = true;
            CsvIncludeStatus = true;
            CsvIncludeElapsedMilliseconds = true;
            CsvIncludeSpeedMbPerSecond = true;
            CsvIncludeCompletedAt = true;
            CsvIncludeFilePath = true;
        });
        SaveNow();
    }

    [RelayCommand]
    private void RestoreDefaultCsvColumns()
    {
        // The columns come from a new CsvExportProfile's default values. ApplyCsvExportProfile
        // suppresses the auto-save, so SaveNow persists the result.
        ApplyCsvExportProfile(new CsvExportProfile());
        SaveNow();
    }

    [RelayCommand]
    private async Task SaveCurrentBatchProfile()
    {
        if (!UseCustomBatchProfile)
        {
            // This assignment schedules a debounced save. The SaveNow that follows cancels that
            // pending save and writes immediately, so the dialog appears only after the settings
            // are stored.
            UseCustomBatchProfile = true;
        }

        SaveNow();
        await ShowInfoAsync("已保存为我的档位。后续将优先使用这组自定义批次参数。", "性能模式");
    }

    [RelayCommand]
    private async Task RestoreDefaults()
    {
        // The defaults come from a new AppSettings. BuildSettings starts from the stored settings,
        // so any field it does not assign keeps its stored value rather than its default.
        ApplySettings(new AppSettings());
        SaveNow();
        await ShowInfoAsync("已恢复为默认设置。", "软件设置");
    }

    [RelayCommand]
    private async Task RefreshHistoryDatabaseStatsAsync()
    {
        await RunHistoryDatabaseOperationAsync(
            "正在刷新数据库统计...",
            async cancellationToken =>
            {
                // Any exception here, including from the formatter, is caught by
                // RunHistoryDatabaseOperationAsync and shown as an error.
                var stats = await _settingsService.GetHistoryDatabaseStatsAsync(cancellationToken);
                HistoryDatabaseStatsText = $"记录 {stats.RecordCount} 条，大小 {FileSizeFormatter.ToHumanReadable(stats.DatabaseSizeBytes)}";
                SettingsPersistenceStateText = "已刷新数据库统计";
            },
            "获取数据库统计失败");
    }

    [RelayCommand]
    private async Task ClearAllHistoryAsync()
    {
        // Nothing runs unless the user confirms the dialog.
        var confirmed = await _dialogService.ShowConfirmationAsync("清空历史记录", "确定清空全部历史记录吗？此操作不可撤销。", "清空", "取消");
        if (!confirmed)
        {
            return;
        }

        // The result is false when another database operation is already running or when this one
        // throws. In both cases the success dialog is skipped.
        var success = await RunHistoryDatabaseOperationAsync(
            "正在清空历史记录...",
            async cancellationToken =>
            {
                await _settingsService.ClearAllHistoryAndCompactAsync(cancellationToken);
                // Calls the core refresh directly instead of the refresh command. The command
                // would see IsHistoryDatabaseBusy still true and return without updating the
                // statistics.
                await RefreshHistoryDatabaseStatsCoreAsync(cancellationToken);
                SettingsPersistenceStateText = "已清空全部历史记录";
            },
            "清空历史记录失败");
        if (success)
        {
            await ShowInfoAsync("已清空全部历史记录。", "清空历史记录");
        }
    }

    [RelayCommand]
    private async Task VacuumHistoryDatabaseAsync()
    {
        // Works like the clear command: the busy guard, then an in-operation statistics refresh
        // through the core method, then a dialog only on success.
        var success = await RunHistoryDatabaseOperationAsync(
            "正在压缩数据库...",
            async cancellationToken =>
            {
                await _settingsService.VacuumHistoryAsync(cancellationToken);
                await RefreshHistoryDatabaseStatsCoreAsync(cancellationToken);
                SettingsPersistenceStateText = "数据库压缩完成";
            },
            "压缩数据库失败");
        if (success)
        {
            await ShowInfoAsync("数据库压缩完成。", "历史数据库维护");
        }
    }

    public void FlushPendingSave()
    {
        // Public entry point that cancels any pending debounced save and writes the current values
        // right away.
        SaveNow();
    }

    private void LoadSettings()
    {
        ApplySettings(_settingsService.Load());
        // Set after applying, and this property is non-persistent, so it causes no save.
        SettingsPersistenceStateText = "设置已加载";
    }

    private void ApplySettings(AppSettings settings)
    {
        // Within this lambda, ApplyCsvExportProfile must stay the last step. It opens its own
        // suppression block, and its finally resets the flag to false because the flag is a plain
        // bool, not a counter. Any assignment placed after it would run unsuppressed.
        ApplyWithoutAutoSave(() =>
        {
            // A stored index outside the list falls back to the first payload option. Example:
            // index 5 gives "0x20 (空格)".
            SelectedHashPayloadByte = GetIndexedOption(HashPayloadByteOptions, settings.HashPayloadByteIndex, "0x20 (空格)");
            HashPayloadLengthText = settings.HashPayloadLength.ToString();
            AutoShutdownEnabled = settings.AutoShutdownEnabled;
            ShutdownCountdownSecondsText = settings.ShutdownCountdownSeconds.ToString();
            ShutdownEvenIfFailed = settings.ShutdownEvenIfFailed;
            ShutdownEvenIfAutoExportFailed = settings.ShutdownEvenIfAutoExportFailed;
            LogCollectionEnabled = settings.LogCollectionEnabled;
            LogMaxEntriesText = settings.LogMaxEntries.ToString();
            HistoryMaxRecordsText = settings.HistoryMaxRecords.ToString();
            HistoryKeepDaysText = settings.HistoryKeepDays.ToString();
            HistoryRecordingEnabled = settings.HistoryRecordingEnabled;
            MinimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
            SelectedCalculationMode = GetIndexedOption(CalculationModes, settings.CalculationModeIndex, "智能模式");
            SelectedSmartThreshold = NormalizeSmartThreshold(settings.SmartModeThresholdText);
            SelectedPerformanceMode = GetIndexedOption(PerformanceModes, settings.PerformanceModeIndex, "激进");
            LargeFileParallelismText = settings.LargeFileParallelism.ToString();
            UseCustomBatchProfile = settings.UseCustomBatchProfile;
            IngressScanBatchSizeText = settings.IngressScanBatchSize.ToString();
            CalculationQueueBatchSizeText = settings.CalculationQueueBatchSize.ToString();
            HistoryWriteBatchSizeText = settings.HistoryWriteBatchSize.ToString();
            // Only "Skip", compared case-insensitively, loads as skip. Every other stored value,
            // including null, loads as recalculate.
            SelectedDuplicateFileHandling = string.Equals(settings.DuplicateFileHandlingMode, "Skip", StringComparison.OrdinalIgnoreCase) ? "跳过" : "重新计算";
            LargeFileChunkParallelismText = settings.LargeFileChunkParallelism.ToString();
            // Matched case-insensitively but returned in the list's own casing. Example: "gb"
            // becomes "GB", and an unknown unit becomes "MB".
            SelectedHistorySizeUnit = GetStringOption(HistorySizeUnits, settings.HistorySizeUnit, "MB");
            AutoExportEnabled = settings.AutoExportEnabled;
            SelectedExportFormat = GetStringOption(ExportFormats, settings.AutoExportFormat, "TXT");
            AutoExportDirectory = settings.AutoExportDirectory ?? string.Empty;
            ExcludeSuffixEnabled = settings.ExcludeSuffixEnabled;
            ExcludedSuffixesText = settings.ExcludedSuffixes ?? string.Empty;
            ApplyCsvExportProfile(settings.CsvExportProfile);
        });
    }

    private void ApplyCsvExportProfile(CsvExportProfile? profile)
    {
        // A null profile is treated as the default profile, so older stored settings without one
        // still load.
        var selectedProfile = profile ?? new CsvExportProfile();
        ApplyWithoutAutoSave(() =>
        {
            CsvIncludeFileName = selectedProfile.IncludeFileName;
            CsvIncludeEd2k = selectedProfile.IncludeEd2k;
            CsvIncludeFileSize = selectedProfile.IncludeFileSize;
            CsvIncludeStatus = selectedProfile.IncludeStatus;
            CsvIncludeElapsedMilliseconds = selectedProfile.IncludeElapsedMilliseconds;
            CsvIncludeSpeedMbPerSecond = selectedProfile.IncludeSpeedMbPerSecond;
            CsvIncludeCompletedAt = selectedProfile.IncludeCompletedAt;
            CsvIncludeFilePath = selectedProfile.IncludeFilePath;
        });
    }

    private AppSettings BuildSettings()
    {
        // Starts from the stored settings rather than a new object, so any stored field that this
        // page does not set survives the save.
        var settings = _settingsService.Load();
        // The fallback indexes 2, 1 and 0 point to the same defaults that ApplySettings uses:
        // smart mode, the "激进" performance mode and the first payload byte.
        settings.CalculationModeIndex = GetSelectedIndex(CalculationModes, SelectedCalculationMode, 2);
        settings.PerformanceModeIndex = GetSelectedIndex(PerformanceModes, SelectedPerformanceMode, 1);
        // Text is parsed again here with the same fallback and minimum as the getters. Invalid
        // text such as "abc" is saved as the fallback, here 2.
        settings.LargeFileParallelism = ParseInt(LargeFileParallelismText, 2, 1);
        settings.LargeFileChunkParallelism = ParseInt(LargeFileChunkParallelismText, 0, 0);
        settings.UseCustomBatchProfile = UseCustomBatchProfile;
        settings.IngressScanBatchSize = ParseInt(IngressScanBatchSizeText, 200, 1);
        settings.CalculationQueueBatchSize = ParseInt(CalculationQueueBatchSizeText, 512, 1);
        settings.HistoryWriteBatchSize = ParseInt(HistoryWriteBatchSizeText, 100, 1);
        settings.SmartModeThresholdText = NormalizeSmartThreshold(SelectedSmartThreshold);
        settings.HashPayloadByteIndex = GetSelectedIndex(HashPayloadByteOptions, SelectedHashPayloadByte, 0);
        settings.HashPayloadLength = ParseInt(HashPayloadLengthText, 1, 1);
        // Converts the displayed option back to the stored keyword. Anything but the skip option
        // is saved as "Recalculate".
        settings.DuplicateFileHandlingMode = string.Equals(SelectedDuplicateFileHandling, "跳过", StringComparison.Ordinal) ? "Skip" : "Recalculate";
        settings.HistorySizeUnit = GetStringOption(HistorySizeUnits, SelectedHistorySizeUnit, "MB");
        settings.AutoShutdownEnabled = AutoShutdownEnabled;
        settings.ShutdownCountdownSeconds = ParseInt(ShutdownCountdownSecondsText, 30, 10);
        settings.ShutdownEvenIfFailed = ShutdownEvenIfFailed;
        settings.AutoExportEnabled = AutoExportEnabled;
        // Trimmed on save only. The displayed text keeps any surrounding spaces until the next
        // load.
        settings.AutoExportDirectory = AutoExportDirectory.Trim();
        settings.AutoExportFormat = GetStringOption(ExportFormats, SelectedExportFormat, "TXT");
        settings.CsvExportProfile = new CsvExportProfile
        {
            IncludeFileName = CsvIncludeFileName,
            IncludeEd2k = CsvIncludeEd2k,
            IncludeFileSize = CsvIncludeFileSize,
            IncludeStatus = CsvIncludeStatus,
            IncludeElapsedMilliseconds = CsvIncludeElapsedMilliseconds,
            IncludeSpeedMbPerSecond = CsvIncludeSpeedMbPerSecond,
            IncludeCompletedAt = CsvIncludeCompletedAt,
            IncludeFilePath = CsvIncludeFilePath
        };
        settings.ShutdownEvenIfAutoExportFailed = ShutdownEvenIfAutoExportFailed;
        settings.MinimizeToTrayOnClose = MinimizeToTrayOnClose;
        settings.ExcludeSuffixEnabled = ExcludeSuffixEnabled;
        settings.ExcludedSuffixes = ExcludedSuffixesText.Trim();
        settings.HistoryMaxRecords = ParseInt(HistoryMaxRecordsText, 0, 0);
        settings.HistoryKeepDays = ParseInt(HistoryKeepDaysText, 0, 0);
        settings.HistoryRecordingEnabled = HistoryRecordingEnabled;
        settings.LogMaxEntries = ParseInt(LogMaxEntriesText, 2000, 0);
        settings.LogCollectionEnabled = LogCollectionEnabled;
        return settings;
    }

    /// <summary>
    /// async void, because it is an event handler. Exceptions from saving do not reach it, since
    /// SaveCore catches them.
    /// </summary>
    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isApplyingSettings || string.IsNullOrWhiteSpace(e.PropertyName) || _nonPersistentProperties.Contains(e.PropertyName))
        {
            return;
        }

        // SettingsPersistenceStateText is non-persistent, so this assignment re-enters the handler
        // only to return early.
        SettingsPersistenceStateText = "正在保存设置...";
        await ScheduleSaveAsync();
    }

    private async Task ScheduleSaveAsync()
    {
        // Cancelling the previous source makes that waiting call throw OperationCanceledException,
        // which its own catch swallows.
        _saveDebounceCancellationTokenSource?.Cancel();
        _saveDebounceCancellationTokenSource?.Dispose();

        var cancellationTokenSource = new CancellationTokenSource();
        _saveDebounceCancellationTokenSource = cancellationTokenSource;

        try
        {
            await Task.Delay(SaveDebounceDelayMs, cancellationTokenSource.Token);
            // Covers a cancel that arrives after the delay has finished but before this
            // continuation runs.
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                SaveCore();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void SaveNow()
    {
        // Cancels any pending debounce so the same values are not saved a second time once the
        // wait ends.
        _saveDebounceCancellationTokenSource?.Cancel();
        _saveDebounceCancellationTokenSource?.Dispose();
        _saveDebounceCancellationTokenSource = null;
        SaveCore();
    }

    private void SaveCore()
    {
        try
        {
            // Any failure, in building or in saving, leaves the status showing a failed save. The
            // error dialog is started but not awaited.
            _settingsService.Save(BuildSettings());
            SettingsPersistenceStateText = $"已保存 {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            SettingsPersistenceStateText = "保存失败";
            _ = _dialogService.ShowErrorAsync("设置", $"保存设置失败: {ex.Message}");
        }
    }

    private async Task<bool> RunHistoryDatabaseOperationAsync(
        string busyText,
        Func<CancellationToken, Task> operation,
        string errorTitle)
    {
        // Only one database operation may run at a time. A second request returns false at once,
        // without showing any message.
        if (IsHistoryDatabaseBusy)
        {
            return false;
        }

        IsHistoryDatabaseBusy = true;
        // The statistics text doubles as the progress line. On success the operation overwrites
        // it, and on failure it is replaced by the error text.
        HistoryDatabaseStatsText = busyText;
        try
        {
            using var cancellationTokenSource = new CancellationTokenSource();
            await operation(cancellationTokenSource.Token);
            return true;
        }
        catch (Exception ex)
        {
            HistoryDatabaseStatsText = "统计获取失败";
            await _dialogService.ShowErrorAsync("设置", $"{errorTitle}: {ex.Message}");
            return false;
        }
        finally
        {
            // Runs on success, failure and error-dialog completion alike, so the database commands
            // become available again.
            IsHistoryDatabaseBusy = false;
        }
    }

    private async Task RefreshHistoryDatabaseStatsCoreAsync(CancellationToken cancellationToken)
    {
        var stats = await _settingsService.GetHistoryDatabaseStatsAsync(cancellationToken);
        HistoryDatabaseStatsText = $"记录 {stats.RecordCount} 条，大小 {FileSizeFormatter.ToHumanReadable(stats.DatabaseSizeBytes)}";
    }

    private void ApplyWithoutAutoSave(Action action)
    {
        _isApplyingSettings = true;
        try
        {
            action();
        }
        finally
        {
            _isApplyingSettings = false;
        }
    }

    /// <summary>
    /// Unparsable or null text returns the fallback unclamped. Parsed values are raised to the
    /// minimum, and there is no upper bound. Example: "-3" with minimum 0 gives 0.
    /// </summary>
    private static int ParseInt(string? rawText, int fallback, int minimum)
    {
        if (!int.TryParse(rawText, out var parsed))
        {
            return fallback;
        }

        return Math.Max(minimum, parsed);
    }

    private static void SetNumericTextValue(string currentText, Action<string> assign, double value, int fallback, int minimum)
    {
        var normalized = CoerceWholeNumber(value, fallback, minimum).ToString();
        // The text is assigned only when the normalized string differs. This avoids a change
        // notification, and so a save, when the bound control reports the same whole number.
        if (!string.Equals(currentText, normalized, StringComparison.Ordinal))
        {
            assign(normalized);
        }
    }

    /// <summary>
    /// NaN and infinity fall back. Other values round half away from zero and then clamp. Example:
    /// 2.5 gives 3, and -2.5 gives -3, which minimum 1 raises to 1.
    /// </summary>
    private static int CoerceWholeNumber(double value, int fallback, int minimum)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return fallback;
        }

        var roundedValue = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        return Math.Max(minimum, roundedValue);
    }

    /// <summary>
    /// Only trims and uppercases. Example: " 1gb" becomes "1GB", and a value not in
    /// SmartThresholdOptions is kept as is.
    /// </summary>
    private static string NormalizeSmartThreshold(string? value)
        => string.IsNullOrWhiteSpace(value) ? DefaultSmartThreshold : value.Trim().ToUpperInvariant();

    private static string GetIndexedOption(IReadOnlyList<string> options, int index, string fallback)
        => index >= 0 && index < options.Count ? options[index] : fallback;

    private static string GetStringOption(IReadOnlyList<string> options, string? value, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            var matched = options.FirstOrDefault(x => string.Equals(x, value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matched is not null)
            {
                return matched;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Unlike GetStringOption, this match is ordinal and case-sensitive after trimming. A value not
    /// found returns the given fallback index.
    /// </summary>
    private static int GetSelectedIndex(IReadOnlyList<string> options, string? value, int fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            for (var i = 0; i < options.Count; i++)
            {
                if (string.Equals(options[i], value.Trim(), StringComparison.Ordinal))
                {
                    return i;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// Swaps the argument order: the dialog service takes the title first, while callers here pass
    /// the message first.
    /// </summary>
    private Task ShowInfoAsync(string message, string title)
        => _dialogService.ShowInfoAsync(title, message);
}
