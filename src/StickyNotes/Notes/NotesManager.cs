using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace StickyNotes.Notes;

/// <summary>
/// Owns the live NoteWindow instances and their backing NoteModels. Pure
/// note-state logic — no sync/backend knowledge: the App layer (App.xaml.cs) wires
/// `RequestSync` and reacts to `NotesChanged` for tray-list rebuilds.
/// </summary>
public sealed class NotesManager
{
    /// <summary>
    /// Holds only notes that currently have a window. _models holds every note, PendingDelete
    /// tombstones included. Both are keyed by note id, so ApplyCreated must re-key both.
    /// </summary>
    private readonly Dictionary<string, NoteWindow> _windows = new();
    private readonly Dictionary<string, NoteModel> _models = new();
    private readonly DispatcherTimer _saveDebounce;
    /// <summary>
    /// Only the model from the last OnWindowChanged before the timer fires gets stamped and marked
    /// for sync.
    /// </summary>
    private NoteModel? _pendingSaveModel;

    /// <summary>Sync cursor from the last successful pull; persisted with the local cache.</summary>
    public DateTimeOffset? LastSyncedAtUtc { get; set; }

    /// <summary>
    /// Hooked by App/SyncEngine — called whenever local state changes and a sync pass
    /// should be attempted. Kept as an Action so NotesManager stays sync-implementation-agnostic.
    /// </summary>
    public Action? RequestSync { get; set; }

    /// <summary>When set, the next sync cursor update shows all notes once and clears this flag.</summary>
    public bool RevealNotesAfterNextPull { get; set; }

    /// <summary>
    /// Raised whenever a note is added, removed, hidden, or changed — the tray
    /// menu's notes list subscribes to this and rebuilds itself instead of
    /// NotesManager depending on Tray's own types.
    /// </summary>
    public event Action? NotesChanged;

    private void RaiseNotesChanged() => NotesChanged?.Invoke();

    public NotesManager()
    {
        _saveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _saveDebounce.Tick += (_, _) => FlushDebouncedSave();
    }

    public IReadOnlyCollection<NoteModel> AllNotes => _models.Values;

    public void LoadAll()
    {
        NotesCacheFile cache = NotesStore.Load();
        LastSyncedAtUtc = cache.LastSyncedAtUtc;

        // An empty cache gets a starter note, which is saved at once so it is on disk before any
        // further change.
        if (cache.Notes.Count == 0)
        {
            // First-ever launch with nothing cached — create one visible starter note.
            var starter = new NoteModel
            {
                Text = "Welcome to Sticky Notes!\n\nType here, drag the top strip to move me, and use the ⋯ menu to change my color or delete me. Closing me (✕) just hides me — bring me back from the tray icon's \"Show Notes\".",
                ColorKey = "Yellow",
                SyncState = NoteSyncState.PendingCreate,
            };
            cache.Notes.Add(starter);
            PersistNow(cache);
        }

        foreach (NoteModel note in cache.Notes)
        {
            // The indexer is used, so if the cache holds a duplicate id, the last entry wins.
            _models[note.Id] = note;
        }
    }

    /// <summary>"Show Notes" — shows every note. Opening a window here isn't a note
    /// edit, so it does NOT request a sync.</summary>
    public void ShowAllNotes()
    {
        // Iterates a snapshot, so the loop survives window callbacks that change the dictionary.
        foreach (NoteModel note in _models.Values.ToList())
        {
            // Notes awaiting a server delete stay hidden.
            if (note.SyncState == NoteSyncState.PendingDelete) continue;

            note.IsOpen = true;
            if (!_windows.TryGetValue(note.Id, out NoteWindow? window))
            {
                ShowWindowFor(note);
                // ShowWindowFor registers the window under note.Id, so this lookup succeeds.
                window = _windows[note.Id];
            }
            window.Show();
            window.Activate();

            // Re-asserts topmost after Activate for pinned notes.
            if (note.IsPinned) StickyNotes.Interop.WindowInteropHelpers.BringToTopMost(window);
        }
        PersistAll();
    }

    /// <summary>"Hide Notes" — hides every open window without deleting anything locally.</summary>
    public void HideAllNotes()
    {
        // Iterates a snapshot, because Close may run callbacks that edit _windows mid-loop.
        foreach (NoteWindow window in _windows.Values.ToList())
        {
            window.Close();
        }
    }

    public void ShowNote(string id)
    {
        if (!_models.TryGetValue(id, out NoteModel? note)) return;

        note.IsOpen = true;
        if (!_windows.TryGetValue(id, out NoteWindow? window))
        {
            ShowWindowFor(note);
            window = _windows[id];
        }
        window.Show();
        window.Activate();

        if (note.IsPinned) StickyNotes.Interop.WindowInteropHelpers.BringToTopMost(window);
        PersistAll();
    }

    /// <summary>Toggles "keep this note always on top" for one note (UpdatedAt unchanged — not a content/position edit).</summary>
    public void SetPinned(string id, bool pinned)
    {
        if (_models.TryGetValue(id, out NoteModel? note))
        {
            note.IsPinned = pinned;
        }
        PersistAll();
    }

    /// <summary>Restore on startup: any open note that doesn't already have a window gets one here.</summary>
    public void ShowOpenNotes()
    {
        foreach (NoteModel note in _models.Values.ToList())
        {
            // Skipping notes that already have a window keeps a second call from opening
            // duplicates.
            if (note.IsOpen && note.SyncState != NoteSyncState.PendingDelete && !_windows.ContainsKey(note.Id))
            {
                ShowWindowFor(note);
            }
        }
    }

    private void ShowWindowFor(NoteModel note)
    {
        var window = new NoteWindow(
            note,
            onChanged: OnWindowChanged,
            onRequestHide: Hide,
            onRequestDelete: Delete,
            at => CreateNew(at),
            SetPinned);
        _windows[note.Id] = window;
        window.Show();
    }

    /// <summary>
    /// "New Note" — placed at the given point, or cascaded from a fixed origin.
    /// </summary>
    public void CreateNew(Point? at = null)
    {
        var note = new NoteModel { SyncState = NoteSyncState.PendingCreate };
        if (at.HasValue)
        {
            note.Left = at.Value.X;
            note.Top = at.Value.Y;
        }
        else
        {
            int count = _models.Count;
            // Cascades in a cycle of six: 0 notes gives 220, 5 gives 350, and 6 wraps back to 220.
            note.Left = 220 + count % 6 * 26;
            note.Top = 220 + count % 6 * 26;
        }

        // The model is registered before the window exists, so window callbacks can find it by id.
        _models[note.Id] = note;
        var window = new NoteWindow(
            note,
            onChanged: OnWindowChanged,
            onRequestHide: Hide,
            onRequestDelete: Delete,
            p => CreateNew(p),
            SetPinned);
        _windows[note.Id] = window;
        window.Show();
        window.Activate();
        PersistAll();
        RequestSync?.Invoke();
        RaiseNotesChanged();
    }

    /// <summary>Hides one specific note without affecting any others (distinct from "Hide Notes").</summary>
    public void Hide(string id)
    {
        // This only stops tracking the window; it is not closed here. ShowNote later builds a
        // fresh window.
        _windows.Remove(id);
        if (_models.TryGetValue(id, out NoteModel? note))
        {
            note.IsOpen = false;
        }
        PersistAll();
        RaiseNotesChanged();
    }

    /// <summary>In-note Delete: closes the window, then drops an unsynced note or marks a synced one for deletion.</summary>
    public void Delete(string id)
    {
        if (_windows.TryGetValue(id, out NoteWindow? window))
        {
            _windows.Remove(id);
            // The window is removed from tracking before it closes, so nothing finds a closing
            // window by id.
            window.CloseWithoutDeleting();
        }

        if (_models.TryGetValue(id, out NoteModel? note))
        {
            // A synced note stays as a PendingDelete tombstone with a fresh UpdatedAt until sync.
            // A never-synced one has nothing on the server and is dropped.
            if (note.SyncState != NoteSyncState.PendingCreate)
            {
                note.SyncState = NoteSyncState.PendingDelete;
                note.UpdatedAt = DateTimeOffset.UtcNow;
            }
            else
            {
                _models.Remove(id);
            }
        }
        PersistAll();
        RequestSync?.Invoke();
        RaiseNotesChanged();
    }

    // --- local edit debounce (800 ms idle) ---

    private void OnWindowChanged(NoteModel model)
    {
        _pendingSaveModel = model;
        // Restarting the timer moves the flush to 800 ms after the last edit, so a burst of typing
        // makes one save.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    private void FlushDebouncedSave()
    {
        _saveDebounce.Stop();
        NoteModel? model = _pendingSaveModel;
        _pendingSaveModel = null;
        if (model is null) return;

        model.UpdatedAt = DateTimeOffset.UtcNow;
        // A PendingCreate note stays a create, because the server has no id yet to update.
        if (model.SyncState != NoteSyncState.PendingCreate)
        {
            model.SyncState = NoteSyncState.PendingUpdate;
        }
        PersistAll();
        RequestSync?.Invoke();
        RaiseNotesChanged();
    }

    /// <summary>
    /// Flushes a note edit that is still inside its idle-save debounce window before the
    /// app exits, so a quick close doesn't drop it; otherwise just persists the cache.
    /// </summary>
    public void FlushPendingSaveSync()
    {
        // IsEnabled is true only while an edit waits for its flush.
        if (_saveDebounce.IsEnabled)
        {
            FlushDebouncedSave();
        }
        else
        {
            PersistAll();
        }
    }

    // --- inbound sync application (called by SyncEngine after a notes/sync pull) ---

    public void ApplyRemoteChange(NoteModel updated)
    {
        bool exists = _models.TryGetValue(updated.Id, out NoteModel? existing);
        // When a window is open, fields are copied into the live model so the window keeps the
        // same instance. Otherwise the incoming model replaces the stored one.
        if (exists && _windows.TryGetValue(updated.Id, out NoteWindow? window))
        {
            existing!.Text = updated.Text;
            existing.ColorKey = updated.ColorKey;
            existing.Left = updated.Left;
            existing.Top = updated.Top;
            existing.Width = updated.Width;
            existing.Height = updated.Height;
            existing.UpdatedAt = updated.UpdatedAt;
            existing.Version = updated.Version;
            existing.SyncState = updated.SyncState;
            window.ApplyRemoteText(existing.Text);
            window.ApplyRemoteBounds(existing.Left, existing.Top, existing.Width, existing.Height);
            window.ApplyRemoteColor(existing.ColorKey);
        }
        else
        {
            // IsOpen/IsPinned are local-only (never sent by the backend) — a pull-derived
            // model defaults IsOpen=true, which would silently resurrect a note the user
            // had deliberately closed (X) back into an open window, and would also wipe
            // out a locally-pinned note's IsPinned flag.
            updated.IsOpen = exists && existing!.IsOpen;
            updated.IsPinned = exists && existing!.IsPinned;
            _models[updated.Id] = updated;
        }
        PersistAll();
        RaiseNotesChanged();
    }

    public void ApplyRemoteDelete(string id)
    {
        if (_windows.TryGetValue(id, out NoteWindow? window))
        {
            _windows.Remove(id);
            window.CloseWithoutDeleting();
        }

        // Removing an unknown id is a no-op, but the cache is still rewritten.
        _models.Remove(id);
        PersistAll();
        RaiseNotesChanged();
    }

    /// <summary>
    /// Called once a local Create has synced and has a real server id — swaps the
    /// local-only key for the server id without losing the window or its content. The note takes
    /// serverNote's sync state: pending update when it was edited while the create was in flight.
    /// </summary>
    public void ApplyCreated(string localId, NoteModel serverNote)
    {
        if (_models.TryGetValue(localId, out NoteModel? localModel))
        {
            // Once the Id is changed, IsLocalOnly becomes false. The old key is removed before the
            // new one is added.
            localModel.Id = serverNote.Id;
            localModel.UpdatedAt = serverNote.UpdatedAt;
            localModel.Version = serverNote.Version;
            localModel.SyncState = serverNote.SyncState;
            _models.Remove(localId);
            _models[localModel.Id] = localModel;

            if (_windows.TryGetValue(localId, out NoteWindow? window))
            {
                _windows.Remove(localId);
                _windows[localModel.Id] = window;
            }
        }
        else
        {
            // A server note seen for the first time starts closed and unpinned.
            serverNote.IsOpen = false;
            serverNote.IsPinned = false;
            _models[serverNote.Id] = serverNote;
        }
        PersistAll();
        RaiseNotesChanged();
    }

    /// <summary>
    /// Stores the notes/sync pull cursor and, if requested, reveals all notes once.
    /// </summary>
    public void SetSyncCursor(DateTimeOffset serverTime)
    {
        LastSyncedAtUtc = serverTime;
        PersistAll();
        if (RevealNotesAfterNextPull)
        {
            RevealNotesAfterNextPull = false;
            // ShowAllNotes writes the cache again after the cursor save above.
            ShowAllNotes();
        }
    }

    /// <summary>Returns the live model for a note id, or null if unknown.</summary>
    public NoteModel? TryGetModel(string id) => _models.TryGetValue(id, out NoteModel? m) ? m : null;

    public void CloseAllWindowsForTeardown()
    {
        foreach (NoteWindow window in _windows.Values)
        {
            window.CloseWithoutDeleting();
        }
        // The dictionary is cleared after the loop instead of removing entries inside it.
        _windows.Clear();
    }

    private void PersistAll()
    {
        // Writes the full set every time, tombstones included, along with the current cursor.
        var cache = new NotesCacheFile
        {
            Notes = _models.Values.ToList(),
            LastSyncedAtUtc = LastSyncedAtUtc,
        };
        NotesStore.SaveAll(cache);
    }

    private static void PersistNow(NotesCacheFile cache) => NotesStore.SaveAll(cache);
}
