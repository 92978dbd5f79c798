/*
 * Runs CalculationAutoExportService.TryAutoExport on three queue items: one finished with a link,
 * one failed and one untouched. It checks the file written into a temporary folder, which Dispose
 * deletes. A blank export folder must fail with a message instead of writing anything.
 */
using ED2KHashTool.WpfApp.Features.Queueing;
using ED2KHashTool.WpfApp.Models;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Tests;

public sealed class CalculationAutoExportServiceTests : IDisposable
{
    private const string Link = "ed2k://|file|a.bin|3|A448017AAF21D8525FC10AE87AA6729D|/";
    /// <summary>
    /// xUnit creates a new instance for each test case, so every case gets its own empty folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Theory]
    [InlineData("TXT", ".txt", 1)]
    [InlineData("CSV", ".csv", 3)]
    public void AutoExportWritesFileIntoChosenFolder(string format, string extension, int lineCount)
    {
        var settings = new HashCalculationSettingsSnapshot { AutoExportEnabled = true, AutoExportDirectory = _directory, AutoExportFormat = format };

        var result = new CalculationAutoExportService().TryAutoExport(CreateItems(), settings);

        Assert.True(result.Succeeded);
        Assert.Equal(_directory, Path.GetDirectoryName(result.FilePath));
        Assert.Equal(extension, Path.GetExtension(result.FilePath));
        // TXT holds links only; CSV has a header, the result and the failure; the pending item is left out.
        var lines = File.ReadAllLines(result.FilePath!);
        Assert.Equal(lineCount, lines.Length);
        Assert.Contains(lines, line => line.Contains(Link, StringComparison.Ordinal));
    }

    [Fact]
    public void AutoExportReportsEmptyFolderSetting()
    {
        // A folder setting of only whitespace counts as empty.
        var settings = new HashCalculationSettingsSnapshot { AutoExportEnabled = true, AutoExportDirectory = " " };

        var result = new CalculationAutoExportService().TryAutoExport(CreateItems(), settings);

        Assert.False(result.Succeeded);
        Assert.Equal("自动导出已启用，但导出目录为空。", result.Message);
    }

    private static HashQueueCoreItem[] CreateItems()
        =>
        [
            new("/data/a.bin", "a.bin", 3, default, 0) { Ed2kLink = Link, StatusText = "完成" },
            new("/data/b.bin", "b.bin", 5, default, 1) { StatusText = "失败: 文件不存在" },
            new("/data/c.bin", "c.bin", 7, default, 2)
        ];
}
