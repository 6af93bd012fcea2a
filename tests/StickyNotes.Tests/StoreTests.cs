/*
 * Checks that the local chat cache and the settings file, read and written through static stores,
 * survive a save and load, and that bad or partial file contents still load.
 */
using StickyNotes.Chat;
using StickyNotes.Settings;

namespace StickyNotes.Tests;

/// <summary>The local caches, in the throwaway profile folder.</summary>
public class StoreTests
{
    [Fact]
    public void Chat_cache_round_trips_and_a_corrupt_file_loads_empty()
    {
        var message = new ChatMessage { Role = "user", Content = "hi", SyncState = ChatSyncState.PendingCreate };
        var syncedAt = new DateTimeOffset(2026, 12, 1, 8, 30, 0, TimeSpan.Zero);
        ChatHistoryStore.SaveAll(new ChatCacheFile { Messages = { message }, LastSyncedAtUtc = syncedAt });

        ChatCacheFile loaded = ChatHistoryStore.Load();
        ChatMessage back = Assert.Single(loaded.Messages);
        // Id and TimestampUtc are values the message gets without being set here, so comparing
        // them shows they are stored and not regenerated.
        Assert.Equal((message.Id, "hi", ChatSyncState.PendingCreate, message.TimestampUtc), (back.Id, back.Content, back.SyncState, back.TimestampUtc));
        Assert.Equal(syncedAt, loaded.LastSyncedAtUtc);

        File.WriteAllText(ChatHistoryStore.ChatPath, "{ not json");
        // Malformed JSON loads as an empty history instead of throwing.
        Assert.Empty(ChatHistoryStore.Load().Messages);
    }

    [Fact]
    public void Settings_with_DarkNotes_and_no_NoteTheme_load_as_Dark()
    {
        // The folder may not exist yet, since no save has run before this write.
        Directory.CreateDirectory(SettingsStore.AppDataDir);
        File.WriteAllText(SettingsStore.SettingsPath, """{ "DarkNotes": true }""");
        Assert.Equal("Dark", SettingsStore.Load().NoteTheme);
    }
}
