/*
 * Persists AppSettings as indented JSON at one fixed path. Load returns defaults when the file is
 * missing, when parsing yields null, or when any read or parse exception occurs. Save creates the
 * parent folder, overwrites the file and lets exceptions propagate.
 */
using System.IO;
using System.Text.Json;

namespace ED2K_Hash_Tool.Features.Core;

public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public AppSettingsStore(string filePath)
    {
        _filePath = filePath;
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new AppSettings();
            }

            string json = File.ReadAllText(_filePath);
            // A file holding the JSON literal null deserializes to null, which is why this
            // fallback exists.
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        string? directory = Path.GetDirectoryName(_filePath);
        // A bare file name gives an empty directory, which must not be passed to CreateDirectory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_filePath, json);
    }
}
