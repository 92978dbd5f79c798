/*
 * Saves AppSettings through SettingsService and checks the snapshot that
 * HashCalculationSettingsProvider.Load builds from them. The checks cover the mode text, the
 * parsed size threshold, the normalized suffixes, the duplicate handling and the batch sizes. Both
 * tests rewrite the shared saved settings, so they sit in the "Data folder" collection.
 */
using System.Globalization;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Tests;

[Collection("Data folder")]
public sealed class HashCalculationSettingsProviderTests
{
    [Fact]
    public void LoadTurnsSavedSettingsIntoSnapshot()
    {
        var culture = CultureInfo.CurrentCulture;
        // The culture is fixed so that parsing "1.5G" does not depend on the machine's decimal
        // separator. The finally block restores it so later tests keep their culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            new SettingsService().Save(new AppSettings
            {
                CalculationModeIndex = 1,
                PerformanceModeIndex = 1,
                SmartModeThresholdText = "1.5G",
                ExcludeSuffixEnabled = true,
                ExcludedSuffixes = "mp4; .MKV",
                DuplicateFileHandlingMode = "skip"
            });

            var snapshot = new HashCalculationSettingsProvider().Load();

            Assert.Equal("针对小文件", snapshot.CalculationMode);
            // 1.5 × 1024³ = 1,610,612,736, so G is read as binary gigabytes.
            Assert.Equal(1_610_612_736L, snapshot.SmartModeThresholdBytes);
            // "mp4; .MKV" comes back lowercased with a leading dot on each suffix. Order() is used
            // because the test does not rely on the snapshot's order.
            Assert.Equal(new[] { ".mkv", ".mp4" }, snapshot.ExcludedSuffixes.Order());
            Assert.True(snapshot.SkipDuplicateFiles);
            // High performance mode picks its own batch sizes.
            Assert.Equal(
                (1024, 512, 100, 512, 2),
                (snapshot.IngressScanBatchSize, snapshot.CalculationQueueBatchSize, snapshot.HistoryWriteBatchSize,
                    snapshot.IngressUiRowsPerTick, snapshot.IngressUiFlushIntervalMs));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void CustomBatchProfileWinsAndUnknownThresholdFallsBackToDefault()
    {
        new SettingsService().Save(new AppSettings
        {
            PerformanceModeIndex = 0,
            UseCustomBatchProfile = true,
            IngressScanBatchSize = 7,
            CalculationQueueBatchSize = 0,
            HistoryWriteBatchSize = 3,
            SmartModeThresholdText = "12T"
        });

        var snapshot = new HashCalculationSettingsProvider().Load();

        // The custom value 0 for the queue batch comes out as 1, while 7 and 3 pass through
        // unchanged.
        Assert.Equal((7, 1, 3), (snapshot.IngressScanBatchSize, snapshot.CalculationQueueBatchSize, snapshot.HistoryWriteBatchSize));
        // The custom profile sets no UI tick values, and with performance mode 0 they come out as
        // 24 rows and 15 ms.
        Assert.Equal((24, 15), (snapshot.IngressUiRowsPerTick, snapshot.IngressUiFlushIntervalMs));
        // "12T" is not accepted, so the threshold falls back to 268,435,456 bytes, which is 256 ×
        // 1024².
        Assert.Equal(268_435_456L, snapshot.SmartModeThresholdBytes);
    }
}
