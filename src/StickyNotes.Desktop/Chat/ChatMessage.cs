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
