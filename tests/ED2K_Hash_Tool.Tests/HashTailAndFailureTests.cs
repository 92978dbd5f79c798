/*
 * Checks the tail marker: appending it changes the file's link, and restoring brings back the
 * exact original bytes. A restore fails with a reason and leaves the file untouched when no marker
 * is found or the appended data was changed. A table also checks how exceptions map to short
 * failure reasons for calculation and export.
 */
using System.Security;

namespace ED2K_Hash_Tool.Tests;

public class HashTailAndFailureTests : TempFolder
{
    private static readonly byte[] Original = "abc"u8.ToArray();

    [Fact]
    public async Task AppendMarker_ChangesLink_AndRestoreBringsBackOriginalBytes()
    {
        var path = MakeFile("f.bin", Original);
        var before = await LinkAsync(path);

        // The file grows by the 100 requested bytes plus 12 more, giving 115 bytes.
        HashTailModifier.AppendMarker(path, 0x5A, 100);
        Assert.Equal(3 + 100 + 12, new FileInfo(path).Length);
        Assert.NotEqual(before, await LinkAsync(path));

        // The failure reason is passed as the assertion message, so it is shown if the restore
        // fails.
        Assert.True(HashTailModifier.TryRestoreLastMarker(path, out var reason), reason);
        Assert.Equal(Original, File.ReadAllBytes(path));
    }

    [Theory]
    [InlineData(false, "不是本工具追加的数据（未找到 Mobius 尾标记）。")]
    [InlineData(true, "文件已被外部修改，无法安全还原。")]
    public void TryRestore_WithoutMarkerOrAlteredTail_FailsAndLeavesFile(bool appendAndAlter, string expectedReason)
    {
        var path = MakeFile("f.bin", Original);
        if (appendAndAlter)
        {
            HashTailModifier.AppendMarker(path, 0x5A, 10);
            var bytes = File.ReadAllBytes(path);
            // Index Original.Length + 4 falls inside the 10 appended bytes, so the marker stays
            // but the tail no longer matches.
            bytes[Original.Length + 4] = 0x00;
            File.WriteAllBytes(path, bytes);
        }

        // On either kind of failure the file must keep these exact bytes.
        var contentBefore = File.ReadAllBytes(path);
        Assert.False(HashTailModifier.TryRestoreLastMarker(path, out var reason));
        Assert.Equal(expectedReason, reason);
        Assert.Equal(contentBefore, File.ReadAllBytes(path));
    }

    /// <summary>
    /// Wrapped exceptions are unwrapped through AggregateException and InnerException chains. An
    /// AggregateException holding two different kinds falls back to the generic "读取失败".
    /// </summary>
    public static TheoryData<Exception, string> Reasons => new()
    {
        { new FileNotFoundException(), "文件不存在" },
        { new DirectoryNotFoundException(), "文件不存在" },
        { new PathTooLongException(), "路径过长" },
        { new UnauthorizedAccessException(), "权限不足" },
        { new SecurityException(), "权限不足" },
        { new IOException("x", unchecked((int)0x80070020)), "文件被占用" },
        { new IOException("x", unchecked((int)0x80070021)), "文件被占用" },
        { new IOException("x", unchecked((int)0x80070005)), "权限不足" },
        { new EndOfStreamException(), "读取失败" },
        { new AggregateException(new FileNotFoundException()), "文件不存在" },
        { new InvalidOperationException("x", new AggregateException(new PathTooLongException())), "路径过长" },
        { new ApplicationException("x", new UnauthorizedAccessException()), "权限不足" },
        { new AggregateException(new FileNotFoundException(), new PathTooLongException()), "读取失败" },
    };

    [Theory]
    [MemberData(nameof(Reasons))]
    public void FailureReason_MatchesExceptionKind(Exception exception, string expected)
    {
        Assert.Equal(expected, FailureReasonFormatter.GetCalculationReason(exception));
        // The export reason equals the calculation reason, except that the generic "读取失败" becomes
        // "导出失败".
        Assert.Equal(expected == "读取失败" ? "导出失败" : expected, FailureReasonFormatter.GetExportReason(exception));
    }
}
