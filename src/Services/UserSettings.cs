/*
 * Stores user preferences, holding the Community folder override, as JSON in the app data folder.
 */
using System.IO;
using System.Text.Json;

namespace AlroFen.Updater.Services;

public sealed class UserSettings
{
    public string? CommunityFolderOverride { get; set; }

    private static string FilePath => Path.Combine(AppConfig.DataDir, "settings.json");

    public static UserSettings Load()
    {
        try
        {
            // A missing, unreadable or null-valued file yields default settings, so Load never
            // throws.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), Json.Options) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppConfig.DataDir);
        // Writes the whole object, replacing the file.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json.Options));
    }
}
