using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace StickyNotes.Notes;

/// <summary>
/// Local persistence for all notes plus a shared sync cursor. Stored at
/// %AppData%\StickyNotes\notes.cache.json. Plain JSON (no database).
/// </summary>
public sealed class NotesCacheFile
{
    public List<NoteModel> Notes { get; set; } = new();
    public DateTimeOffset? LastSyncedAtUtc { get; set; }
}

public static class NotesStore
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StickyNotes");

    public static string NotesPath { get; } = Path.Combine(AppDataDir, "notes.cache.json");

    /// <summary>
    /// Load uses the same options, so JSON property names must match case exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static NotesCacheFile Load()
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            if (File.Exists(NotesPath))
            {
                string json = File.ReadAllText(NotesPath);
                NotesCacheFile? cache = JsonSerializer.Deserialize<NotesCacheFile>(json, JsonOpts);
                // A file containing just "null" counts as empty.
                if (cache is not null) return cache;
            }
        }
        catch
        {
            // A corrupt cache file shouldn't prevent launch.
        }
        // A missing, unreadable or corrupt file yields an empty cache. LoadAll then adds the
        // starter note and saves it over the file.
        return new NotesCacheFile();
    }

    public static void SaveAll(NotesCacheFile cache)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            string json = JsonSerializer.Serialize(cache, JsonOpts);
            // Write-then-move so a crash mid-write can't leave a truncated file behind.
            string tmp = NotesPath + ".tmp";
            File.WriteAllText(tmp, json);
            // overwrite replaces the existing cache in one move. If the move fails, the .tmp file
            // stays until the next write overwrites it.
            File.Move(tmp, NotesPath, overwrite: true);
        }
        catch
        {
            // Best-effort local cache — a failed write retries on the next change event or exit.
        }
    }
}
