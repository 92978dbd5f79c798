/*
 * Supplies the fixed text for the About page: product name, tagline, summary, technology list,
 * background paragraphs and release notes, all as literals in code. No file, setting or database
 * is read.
 */
using ED2KHashTool.WpfApp.Models;

namespace ED2KHashTool.WpfApp.Services;

public sealed class AboutPageContentService
{
    /// <summary>
    /// Builds a new content object on every call, so a caller that edits the returned lists or
    /// notes does not change what later callers receive.
    /// </summary>
    public AboutPageContent Load()
    {
        return new AboutPageContent
        {
            ProductName = "ED2K Hash Tool WPF",
            Eyebrow = "ABOUT THIS APP",
            Summary = "这里集中展示技术栈、项目背景，以及这次从 WinForms 重写到 WPF-UI 之后的版本更新记录。",
            TechnicalStack = "C# / .NET 10 / WPF-UI / WindowsFormsHost / SQLite",
            StoryParagraphs =
            [
                "这个工具最早有过一个旧版 WinForms 版本，但因为当时没有做 Git 同步，后来在重装环境时把旧工程弄丢了。现在这一版算是从头捡起来，也顺手把以前想补的坑一次补完整。",
                "整体目标没有变，核心仍然是文件 ED2K 计算。不过这次从 WinForms 重写到 WPF-UI 之后，界面层次更清楚了，后续维护也更顺手，在大量小文件场景下速度表现也更稳。"
            ],
            ReleaseNotes =
            [
                new AboutReleaseNote
                {
                    // The release notes are shown in the order listed here, with the newest entry
                    // first, so a new note belongs at the top of this list.
                    Version = "v2026050902",
                    ReleaseDate = "2026-05-09",
                    Title = "新增资源管理功能",
                    Summary = "来自网友SampleUser的提议,非常感谢.有了这个功能你们可以集中管理手里的ED2K资源了.然后是做了大量的UI细节优化,以及操作逻辑的优化"
                },
                          new AboutReleaseNote
                {
                    Version = "v2026050806",
                    ReleaseDate = "2026-05-08",
                    Title = "界面优化以及操作逻辑优化",
                    Summary = "颜色按钮和展开导航按钮互换位置,现在点击界面上任何不可交互的地方都可以拖动软件了"
                },
                new AboutReleaseNote
                {
                    Version = "v2026050805",
                    ReleaseDate = "2026-05-08",
                    Title = "浅色模式体验补完",
                    Summary = "新增了完整的浅色模式配色,顺手修好了表格文字在浅色下发灰发白、看不清的问题,按钮边框、禁用态、工具条高度和整体留白也一起重新调整,现在看起来顺眼多了"
                },
                new AboutReleaseNote
                {
                    Version = "v2026050701",
                    ReleaseDate = "2026-05-07",
                    Title = "交互以及核心计算功能优化",
                    Summary = "设置页滚动问题修掉了,历史记录页筛选区重新规整,日志页和计算页内容区改成占满剩余空间,导航折叠和页面留白也反复抠了几轮,核心计算功能目前还是比不过我自己写的winforms版本,我说的这个整体是指的超大量的大文件以及小文件混合计算场景.但是也差不了太多,后续慢慢优化吧."
                },
                new AboutReleaseNote
                {
                    Version = "v20260505",
                    ReleaseDate = "2026-05-05",
                    Title = "WPF-UI 重写启动",
                    Summary = "项目正式从原来的 WinForms 版本重写为 WPF-UI 版本.主窗口、导航、页面结构和交互基线都在这一阶段重新搭起来,也算是给后续继续扩功能打下了一个更能长期维护的底子."
                }
            ]
        };
    }
}
