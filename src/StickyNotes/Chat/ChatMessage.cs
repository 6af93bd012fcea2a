namespace StickyNotes.Chat;

/// <summary>
/// Sync state of a cached chat message.
/// </summary>
public enum ChatSyncState
{
    Synced,
    PendingCreate,
    PendingDelete,
}

/// <summary>
/// A cached chat message. `Id` starts as `local-<guid>` until the server has stored it.
/// </summary>
public sealed class ChatMessage
{
    public string Id { get; set; } = $"local-{Guid.NewGuid()}";
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsError { get; set; }
    /// <summary>Creation time (UTC); now until the server answers with its own.</summary>
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? UpdatedAt { get; set; }
    public ChatSyncState SyncState { get; set; }
}
