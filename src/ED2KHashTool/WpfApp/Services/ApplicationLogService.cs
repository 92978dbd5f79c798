/*
 * Holds an in-memory, thread-safe list of log entries that the application writes to and the log
 * page reads from. Each read of IsEnabled loads the settings again, so turning collection off
 * takes effect on the next append or snapshot. Appends are added under a lock and then trimmed to
 * the configured maximum. EntriesChanged is raised after the lock is released, on the caller's
 * thread. Readers get filtered copies of the entries, or one text block, and never the live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ED2KHashTool.WpfApp.Models;

namespace ED2KHashTool.WpfApp.Services;

public sealed class ApplicationLogService
{
    private readonly object _sync = new();
    private readonly List<LogEntryItem> _entries = new();
    /// <summary>
    /// Read on every IsEnabled check and every trim, so logging always follows the current
    /// settings.
    /// </summary>
    private readonly SettingsService _settingsService = new();
    private ApplicationLogService()
    {
    }

    public static ApplicationLogService Instance { get; } = new();

    public event EventHandler? EntriesChanged;

    public bool IsEnabled => _settingsService.Load().LogCollectionEnabled;

    /// <summary>
    /// A disabled log and blank messages both return early without raising EntriesChanged.
    /// </summary>
    public void Append(string level, string message)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        lock (_sync)
        {
            _entries.Add(new LogEntryItem
            {
                Timestamp = DateTime.Now,
                Level = level,
                Message = message
            });

            TrimEntriesIfNeeded();
        }

        EntriesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AppendSystem(string message)
    {
        Append(GetSystemLogLevel(message), message);
    }

    /// <summary>
    /// Returns new item objects, so the caller can enumerate them without holding the lock. Items
    /// added later do not show up in a snapshot that has already been taken.
    /// </summary>
    public IReadOnlyList<LogEntryItem> GetSnapshot(string filter)
    {
        if (!IsEnabled)
        {
            return Array.Empty<LogEntryItem>();
        }

        lock (_sync)
        {
            return _entries
                .Where(entry => ShouldInclude(entry.Level, filter))
                .Select(entry => new LogEntryItem
                {
                    Timestamp = entry.Timestamp,
                    Level = entry.Level,
                    Message = entry.Message
                })
                .ToArray();
        }
    }

    public string BuildTextSnapshot(string filter)
    {
        var snapshot = GetSnapshot(filter);
        // Reserves about 64 characters per entry, with a minimum of 256. For example, 10 entries
        // give room for 640 characters.
        var builder = new StringBuilder(Math.Max(256, snapshot.Count * 64));

        for (var index = 0; index < snapshot.Count; index++)
        {
            var entry = snapshot[index];
            // The newline goes before each entry after the first, so the text has no trailing line
            // break.
            if (index > 0)
            {
                builder.AppendLine();
            }

            builder.Append('[');
            builder.Append(entry.TimeText);
            builder.Append("] [");
            builder.Append(entry.Level);
            builder.Append("] ");
            builder.Append(entry.Message);
        }

        return builder.ToString();
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries.Clear();
        }

        EntriesChanged?.Invoke(this, EventArgs.Empty);
    }

    public static string GetSystemLogLevel(string message)
    {
        // Failure keywords are checked first, so a message that holds both a failure word and a
        // success word is logged as an error.
        if (message.Contains("失败", StringComparison.Ordinal) || message.Contains("错误", StringComparison.Ordinal))
        {
            return "错误";
        }

        if (message.Contains("成功", StringComparison.Ordinal) || message.Contains("完成", StringComparison.Ordinal))
        {
            return "成功";
        }

        return "信息";
    }

    private void TrimEntriesIfNeeded()
    {
        // Covers logging being turned off between the check in Append and this call: the list is
        // emptied and nothing is kept.
        if (!IsEnabled)
        {
            _entries.Clear();
            return;
        }

        // A maximum of 0 or less means no limit. Otherwise the oldest entries are removed: with
        // 1005 entries and a maximum of 1000, the first 5 go.
        var maxEntries = Math.Max(0, _settingsService.Load().LogMaxEntries);
        if (maxEntries <= 0)
        {
            return;
        }

        if (_entries.Count <= maxEntries)
        {
            return;
        }

        _entries.RemoveRange(0, _entries.Count - maxEntries);
    }

    private static bool ShouldInclude(string level, string filter)
    {
        // The literal 全部 filter matches every level. Any other filter must equal an entry's level
        // exactly, including case.
        return string.Equals(filter, "全部", StringComparison.Ordinal) ||
               string.Equals(level, filter, StringComparison.Ordinal);
    }
}
