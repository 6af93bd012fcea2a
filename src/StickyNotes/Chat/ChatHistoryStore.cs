/*
 * Persists the chat transcript and last sync time as indented JSON in chat.cache.json. Load falls
 * back to an empty cache, and SaveAll replaces the whole file.
 */
using System.IO;
using System.Text.Json;

namespace StickyNotes.Chat;

public sealed class ChatCacheFile
{
    public List<ChatMessage> Messages { get; set; } = new();
    public DateTimeOffset? LastSyncedAtUtc { get; set; }
}

public static class ChatHistoryStore
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StickyNotes");

    public static string ChatPath { get; } = Path.Combine(AppDataDir, "chat.cache.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static ChatCacheFile Load()
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            if (File.Exists(ChatPath))
            {
                var root = JsonSerializer.Deserialize<ChatCacheFile>(File.ReadAllText(ChatPath), JsonOpts);
                if (root is not null) return root;
            }
        }
        catch { }
        // Reached on a missing file, a JSON null or any read or parse error, so callers always get
        // a usable cache, empty in those cases.
        return new ChatCacheFile();
    }

    public static void SaveAll(ChatCacheFile cache)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(cache, JsonOpts);
            var tmp = ChatPath + ".tmp";
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous chat.cache.json as it was.
            File.WriteAllText(tmp, json);
            File.Move(tmp, ChatPath, overwrite: true);
        }
        catch { }
    }
}
