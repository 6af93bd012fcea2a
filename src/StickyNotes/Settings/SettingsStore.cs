/*
 * Reads and writes AppSettings as indented JSON in a StickyNotes folder under the user's roaming
 * application data, keeping property names exactly as declared. Load and Save both create the
 * folder first and swallow any error. As a result, a missing, unreadable or corrupt file yields
 * defaults, and a failed write is silent.
 */
using System.IO;
using System.Text.Json;

namespace StickyNotes.Settings;

public static class SettingsStore
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StickyNotes");

    public static string SettingsPath { get; } = Path.Combine(AppDataDir, "settings.cache.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    public static AppSettings Load()
    {
        AppSettings settings = new();
        try
        {
            Directory.CreateDirectory(AppDataDir);
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var parsed = JsonSerializer.Deserialize<AppSettings>(json, JsonOpts);
                if (parsed != null) settings = parsed;
            }
        }
        catch
        {
            // Corrupt settings should never block the app from starting.
        }

        // Derived when absent: a file with DarkNotes true and no NoteTheme loads as Dark, and a
        // missing file loads as Light.
        if (settings.NoteTheme == null)
            settings.NoteTheme = settings.DarkNotes ? "Dark" : "Light";

        return settings;
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Local persistence failure is non-fatal; we just won't remember tweaks next launch.
        }
    }
}
