/*
 * Loads and saves application settings as indented JSON in settings.json under the user's local
 * application data folder. Load never throws: a missing, unreadable or invalid file, or a JSON
 * null, yields default settings.
 */
using System.IO;
using System.Text.Json;

namespace UptimeMonitor;

public static class SettingsService
{
    private static readonly string SettingsFolder =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UptimeMonitor");

    private static readonly string SettingsFilePath =
        Path.Combine(SettingsFolder, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
                return new AppSettings();

            string json = File.ReadAllText(SettingsFilePath);

            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)
                   ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        // Creates the folder first, since WriteAllText fails when it is missing; an existing
        // folder is left as it is.
        Directory.CreateDirectory(SettingsFolder);

        string json = JsonSerializer.Serialize(settings, JsonOptions);

        File.WriteAllText(SettingsFilePath, json);
    }
}
