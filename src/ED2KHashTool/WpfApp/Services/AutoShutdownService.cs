/*
 * Decides after a hashing run whether to shut Windows down, using the shutdown command-line tool.
 * Checks run in a fixed order: disabled, then failed files, then a failed auto-export. Each skip
 * reason is shown in a dialog and also returned in the result. If no check blocks it, the shutdown
 * is scheduled first and then confirmed, so the countdown is already running while the dialog is
 * open.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ED2KHashTool.WpfApp.Models;

namespace ED2KHashTool.WpfApp.Services;

public sealed class AutoShutdownService
{
    private readonly AppDialogService _dialogService = AppDialogService.Instance;

    public async Task<AutoShutdownResult> ExecuteAsync(
        bool enabled,
        int successCount,
        int failureCount,
        bool autoExportFailed,
        string? autoExportFailureMessage,
        HashCalculationSettingsSnapshot settings)
    {
        if (!enabled || !settings.AutoShutdownEnabled)
        {
            return AutoShutdownResult.Disabled;
        }

        // Failed files are checked before export problems, so a run that has both reports only the
        // failed-file message.
        if (failureCount > 0 && !settings.ShutdownEvenIfFailed)
        {
            var message = $"本次计算有 {failureCount} 个文件失败，已按设置跳过自动关机。";
            await _dialogService.ShowInfoAsync("自动关机", message);
            return new AutoShutdownResult(false, false, message);
        }

        if (autoExportFailed && !settings.ShutdownEvenIfAutoExportFailed)
        {
            var message = string.IsNullOrWhiteSpace(autoExportFailureMessage)
                ? "自动导出失败，已按设置跳过自动关机。"
                : $"{autoExportFailureMessage}\n已按设置跳过自动关机。";
            await _dialogService.ShowInfoAsync("自动关机", message);
            return new AutoShutdownResult(false, false, message);
        }

        // The countdown is never shorter than 10 seconds: a setting of 5 becomes 10, while 60
        // stays 60.
        var countdownSeconds = Math.Max(10, settings.ShutdownCountdownSeconds);
        try
        {
            Process.Start(new ProcessStartInfo("shutdown", $"/s /t {countdownSeconds}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });

            var continueShutdown = await _dialogService.ShowConfirmationAsync(
                "自动关机倒计时",
                $"计算完成（成功 {successCount}，失败 {failureCount}）。\n系统将在 {countdownSeconds} 秒后关机。\n点击【取消】可撤销关机。",
                "继续关机",
                "取消关机");

            if (!continueShutdown)
            {
                // The cancel path aborts the scheduled shutdown with /a. It is the only result
                // that sets the second flag.
                Process.Start(new ProcessStartInfo("shutdown", "/a")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return new AutoShutdownResult(false, true, "已取消自动关机。");
            }

            return new AutoShutdownResult(true, false, $"系统将在 {countdownSeconds} 秒后自动关机。");
        }
        catch (Exception exception)
        {
            // Errors from starting the process or from the dialog become a failure message in the
            // result instead of being thrown to the caller.
            return new AutoShutdownResult(false, false, $"自动关机触发失败: {exception.Message}");
        }
    }
}
