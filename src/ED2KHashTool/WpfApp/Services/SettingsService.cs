/*
 * Gives the settings page access to the settings JSON file and the history database, both in the
 * Data folder beside the executable. Settings are loaded and saved through AppSettingsStore.
 * History statistics, clearing and compaction go through HistoryRepository.
 */
using System.IO;
using ED2K_Hash_Tool.Features.Core;

namespace ED2KHashTool.WpfApp.Services;

public sealed class SettingsService
{
    private readonly AppSettingsStore _settingsStore;
    private readonly HistoryRepository _historyRepository;

    public SettingsService()
    {
        var dataDirectory = Path.Combine(AppContext.BaseDirectory, "Data");
        _settingsStore = new AppSettingsStore(Path.Combine(dataDirectory, "appsettings.json"));
        _historyRepository = new HistoryRepository(Path.Combine(dataDirectory, "history.db"));
    }

    public AppSettings Load() => _settingsStore.Load();

    public void Save(AppSettings settings)
        => _settingsStore.Save(settings);

    /// <summary>
    /// Returns a fresh default instance without reading or writing the file. Callers must call Save
    /// to persist it.
    /// </summary>
    public AppSettings CreateDefaultSettings() => new();

    public Task<HistoryDatabaseStats> GetHistoryDatabaseStatsAsync(CancellationToken cancellationToken = default)
        => _historyRepository.GetStatsAsync(cancellationToken);

    public Task ClearAllHistoryAsync(CancellationToken cancellationToken = default)
        => _historyRepository.ClearAllAsync(cancellationToken);

    public async Task ClearAllHistoryAndCompactAsync(CancellationToken cancellationToken = default)
    {
        // Clearing runs before the vacuum, and a failed clear skips the vacuum.
        await _historyRepository.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        await _historyRepository.VacuumAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task VacuumHistoryAsync(CancellationToken cancellationToken = default)
        => _historyRepository.VacuumAsync(cancellationToken);
}
