/*
 * Checks the export writers and the settings store. A TXT export writes one line per link. A CSV
 * export quotes every field, chooses columns from a profile and formats values with the current
 * culture. The settings store round-trips all settings to JSON and falls back to defaults when the
 * file is missing, broken or null. Settings are compared through their JSON form, which covers
 * nested objects without equality members.
 */
using System.Text.Json;

namespace ED2K_Hash_Tool.Tests;

public class ExportSettingsTests : TempFolder
{
    /// <summary>
    /// The name holds quotes and a comma to test CSV escaping. 1536 bytes shows the size
    /// formatting, and 12.345 shows the rounding of the speed.
    /// </summary>
    private static readonly ExportRowData Row = new()
    {
        FileName = "say \"hi\", all.txt", FilePath = "/d/x.txt", Ed2kLink = "ed2k://|file|x|1536|AB|/", FileSizeBytes = 1536,
        StatusText = "已计算", SpeedMbPerSecond = 12.345, CompletedAt = new DateTime(2024, 3, 4, 5, 6, 7)
    };

    [Fact]
    public void WriteTxt_WritesOneLinePerEntry()
    {
        var path = Path.Combine(Dir, "out.txt");
        ExportFileWriter.WriteTxt(path, ["ed2k://|file|a|1|AA|/", "ed2k://|file|b|2|BB|/"]);
        Assert.Equal(["ed2k://|file|a|1|AA|/", "ed2k://|file|b|2|BB|/"], File.ReadAllLines(path));
    }

    [Fact]
    public void WriteCsv_ColumnsFollowProfileAndFieldsAreQuoted()
    {
        // Sizes, speeds and dates are formatted with the current culture.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var path = Path.Combine(Dir, "out.csv");
        ExportFileWriter.WriteCsv(path, [Row], new CsvExportProfile());
        // The default profile writes name, ED2K, size, status and time. Quotes inside a field are
        // doubled, 1536 bytes appears as "1.50 KB" and the date is written as yyyy/MM/dd HH:mm:ss.
        Assert.Equal(
            ["\"文件名\",\"ED2K\",\"文件大小\",\"状态\",\"计算时间\"",
             "\"say \"\"hi\"\", all.txt\",\"ed2k://|file|x|1536|AB|/\",\"1.50 KB\",\"已计算\",\"2024/03/04 05:06:07\""],
            File.ReadAllLines(path));

        var custom = new CsvExportProfile
        {
            IncludeFileName = false, IncludeEd2k = false, IncludeFileSize = false, IncludeStatus = false, IncludeCompletedAt = false,
            IncludeFilePath = true, IncludeElapsedMilliseconds = true, IncludeSpeedMbPerSecond = true
        };
        ExportFileWriter.WriteCsv(path, [Row], custom);
        // The chosen columns appear as elapsed time, speed and path. The elapsed time was never
        // set on the row, so its field is empty, and 12.345 is rounded to "12.35".
        Assert.Equal(["\"耗时(ms)\",\"MB/s\",\"完整路径\"", "\"\",\"12.35\",\"/d/x.txt\""], File.ReadAllLines(path));

        // With no column chosen, the ED2K column is written alone.
        ExportFileWriter.WriteCsv(path, [Row], new CsvExportProfile { IncludeFileName = false, IncludeEd2k = false, IncludeFileSize = false, IncludeStatus = false, IncludeCompletedAt = false });
        Assert.Equal(["\"ED2K\"", "\"ed2k://|file|x|1536|AB|/\""], File.ReadAllLines(path));
    }

    [Fact]
    public void SettingsStore_SavesAndLoadsBack()
    {
        // The "config" folder does not exist yet, so Save has to create it.
        var store = new AppSettingsStore(Path.Combine(Dir, "config", "settings.json"));
        var settings = new AppSettings { LargeFileChunkParallelism = 3, ExcludedSuffixes = "bak", HistoryRecordingEnabled = true };
        settings.CsvExportProfile.IncludeFilePath = true;
        settings.ResourceManagerPage = new() { Keyword = "k", SelectedBoardId = 5, RootNodeOrderKeys = ["r"] };
        store.Save(settings);

        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(store.Load()));
    }

    /// <summary>
    /// The three cases are no file at all, JSON cut off mid-value, and a file containing the JSON
    /// literal null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"LogMaxEntries\": ")]
    [InlineData("null")]
    public void SettingsStore_MissingBrokenOrNullFile_GivesDefaults(string? content)
    {
        var path = Path.Combine(Dir, "settings.json");
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }

        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(new AppSettingsStore(path).Load()));
    }
}
