/*
 * Turns an exception into a short Chinese reason text: it unwraps the exception first, then
 * matches its type and HResult. Calculation and export share this classification and differ only
 * in the text used when nothing matches.
 */
using System.IO;
using System.Security;

namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// 统一收口计算失败与导出失败的原因文案。
///
/// 关键约束：队列项的状态只应写入“计算失败”，导出结果的提示只应写入“导出失败”。
/// 这里不能把导出失败回写到队列项，否则 UI 上会把“可继续导出”与“需要重算”混成一类。
/// </summary>
/// <remarks>
/// 调整这里的文案分类时，要同时确认对应记录会落到正确的 UI 区域：
/// - 计算失败 -> 队列项状态；
/// - 导出失败 -> 导出结果提示；
/// - 停止/取消 -> UI 自己处理，不应把原因收口到这里。
/// </remarks>
public static class FailureReasonFormatter {
    /// <summary>
    /// These values are compared with IOException.HResult; only their names mark them as sharing,
    /// lock and access-denied errors.
    /// </summary>
    private const int SharingViolationHResult = unchecked((int)0x80070020);
    private const int LockViolationHResult = unchecked((int)0x80070021);
    private const int AccessDeniedHResult = unchecked((int)0x80070005);

    public static string GetCalculationReason(Exception exception) {
        return ClassifyReason(exception, "读取失败");
    }

    public static string GetExportReason(Exception exception) {
        return ClassifyReason(exception, "导出失败");
    }

    /// <summary>
    /// Order matters: FileNotFoundException, DirectoryNotFoundException and PathTooLongException
    /// derive from IOException, so they are matched before the HResult checks. Any other
    /// IOException falls back.
    /// </summary>
    private static string ClassifyReason(Exception exception, string fallbackReason) {
        var unwrapped = UnwrapException(exception);

        switch (unwrapped) {
            case FileNotFoundException or DirectoryNotFoundException:
                return "文件不存在";
            case PathTooLongException:
                return "路径过长";
            case UnauthorizedAccessException or SecurityException:
                return "权限不足";
            case IOException ioException when IsSharingViolation(ioException):
                return "文件被占用";
            case IOException ioException when IsAccessDenied(ioException):
                return "权限不足";
            default:
                return fallbackReason;
        }
    }

    private static Exception UnwrapException(Exception exception) {
        var current = exception;
        // Peels an AggregateException with exactly one inner exception, and an
        // InvalidOperationException or ApplicationException (or a subclass) that has an inner one.
        // For example, one InvalidOperationException wrapping a sharing-violation IOException
        // yields "文件被占用". An AggregateException with several inner exceptions is kept and gets the
        // fallback.
        while (true) {
            if (current is AggregateException aggregateException &&
                aggregateException.InnerExceptions.Count == 1) {
                current = aggregateException.InnerExceptions[0];
                continue;
            }

            if (current.InnerException is null ||
                current is not (InvalidOperationException or ApplicationException)) {
                break;
            }

            current = current.InnerException;
        }

        return current;
    }

    private static bool IsSharingViolation(IOException exception) {
        return exception.HResult == SharingViolationHResult || exception.HResult == LockViolationHResult;
    }

    private static bool IsAccessDenied(IOException exception) {
        return exception.HResult == AccessDeniedHResult;
    }
}
