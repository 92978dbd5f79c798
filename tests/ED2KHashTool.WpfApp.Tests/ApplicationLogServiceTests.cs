/*
 * Tests the shared ApplicationLogService singleton, whose on/off switch and entry limit come from
 * settings saved through SettingsService. Each test therefore saves settings and clears the log
 * before appending. The "Data folder" collection makes xUnit run these tests one after another
 * with the other classes in that collection.
 */
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Tests;

[Collection("Data folder")]
public sealed class ApplicationLogServiceTests
{
    [Fact]
    public void LogKeepsNewestEntriesUpToLimitAndFiltersByLevel()
    {
        new SettingsService().Save(new AppSettings { LogCollectionEnabled = true, LogMaxEntries = 3 });
        var log = ApplicationLogService.Instance;
        log.Clear();

        log.Append("信息", "one");
        log.AppendSystem("导出失败");
        log.Append("信息", "three");
        log.AppendSystem("计算完成");

        // With a limit of 3, the first of four entries ("one") is dropped. The AppendSystem
        // entries get their level from the message text, so 导出失败 falls under 错误 and 计算完成 under 成功.
        Assert.Equal(new[] { "导出失败", "three", "计算完成" }, log.GetSnapshot("全部").Select(entry => entry.Message));
        Assert.Equal("导出失败", Assert.Single(log.GetSnapshot("错误")).Message);
        Assert.Equal("成功", Assert.Single(log.GetSnapshot("成功")).Level);
    }

    [Fact]
    public void SystemLevelPutsFailureBeforeSuccess()
    {
        // A message containing both 成功 and 失败 is classed as 错误. A message with neither is classed
        // as 信息.
        Assert.Equal("错误", ApplicationLogService.GetSystemLogLevel("导入成功 3 个，失败 1 个"));
        Assert.Equal("信息", ApplicationLogService.GetSystemLogLevel("开始计算"));
    }

    [Fact]
    public void AppendIsDroppedWhileCollectionIsOff()
    {
        var settingsService = new SettingsService();
        var log = ApplicationLogService.Instance;
        settingsService.Save(new AppSettings { LogCollectionEnabled = true });
        log.Clear();

        settingsService.Save(new AppSettings { LogCollectionEnabled = false });
        log.Append("信息", "ignored");
        settingsService.Save(new AppSettings { LogCollectionEnabled = true });

        Assert.Empty(log.GetSnapshot("全部"));
    }
}
