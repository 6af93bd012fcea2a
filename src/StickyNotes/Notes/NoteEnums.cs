namespace StickyNotes.Notes;

/// <summary>
/// Sync state of a cached note.
/// </summary>
public enum NoteSyncState
{
    Synced,
    PendingCreate,
    PendingUpdate,
    PendingDelete,
}

public enum NoteThemeMode
{
    Light,
    Dark
}

/// <summary>
/// Adds System alongside the two concrete modes of NoteThemeMode.
/// </summary>
public enum NoteThemePreference
{
    Light,
    Dark,
    System
}
