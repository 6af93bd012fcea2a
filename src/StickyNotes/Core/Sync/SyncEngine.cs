/*
 * Keeps local notes and chat history in step with the server by running passes that push pending
 * local changes and then pull server changes since a stored cursor. A pass starts from a
 * ten-second timer, from the network becoming available, from TriggerNow, or from TriggerSoon
 * after four quiet seconds. A volatile flag makes a pass that starts while another is running
 * return at once. Note state lives in NotesManager and is touched only inside Dispatcher calls,
 * while chat state is loaded from and saved to ChatHistoryStore around each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using StickyNotes.Api;
using StickyNotes.Chat;
using StickyNotes.Notes;

namespace StickyNotes.Sync;

/// <summary>
/// Debounced two-way sync for notes and chat. All WPF collection calls marshal to the Dispatcher.
/// </summary>
public sealed class SyncEngine
{
    private readonly StickyNotesApiClient _api;
    private readonly NotesManager _notesManager;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// While started, a pass runs every ten seconds, and the debounce waits four seconds after the
    /// last TriggerSoon call.
    /// </summary>
    private static readonly TimeSpan PeriodicInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(4);

    private Timer? _periodicTimer;
    private DispatcherTimer? _debounceTimer;
    /// <summary>
    /// Set for the length of a pass. It is volatile because passes start from timer, network and
    /// Dispatcher threads.
    /// </summary>
    private volatile bool _running;
    private volatile bool _started;

    /// <summary>Fires after chat history has been pulled so the chat panel can refresh its history.</summary>
    public Action<ChatSyncResponseApplied>? OnChatSynced { get; set; }

    public event Action? PassCompleted;

    public SyncEngine(StickyNotesApiClient api, NotesManager notesManager)
    {
        _api = api;
        _notesManager = notesManager;
        // When no WPF Application exists, the Dispatcher of the constructing thread is used, so
        // every Invoke below runs on that thread.
        _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    }

    public void Start()
    {
        if (_started) return;
        _started = true;

        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        // A due time of zero runs the first pass at once on a thread-pool thread, then one pass
        // every ten seconds.
        _periodicTimer = new Timer(_ => TriggerNow(), null, TimeSpan.Zero, PeriodicInterval);
    }

    public void Stop()
    {
        _started = false;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

        _periodicTimer?.Dispose();
        _periodicTimer = null;

        if (_debounceTimer != null)
        {
            _debounceTimer.Stop();
            _debounceTimer = null;
        }
    }

    /// <summary>Debounced trigger — safe from any thread; handlers run on the Dispatcher.</summary>
    public void TriggerSoon()
    {
        // Runs synchronously on the Dispatcher because a DispatcherTimer is created and restarted
        // on its own thread. Restarting resets the wait: calls at 0 s and 3 s give one pass at 7
        // s.
        _dispatcher.Invoke(() =>
        {
            if (_debounceTimer == null)
            {
                _debounceTimer = new DispatcherTimer { Interval = DebounceDelay };
                _debounceTimer.Tick += (_, _) =>
                {
                    // The timer is stopped first so each burst of calls yields one pass, not one
                    // pass every four seconds.
                    _debounceTimer!.Stop();
                    TriggerNow();
                };
            }
            _debounceTimer.Stop();
            _debounceTimer.Start();
        });
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Only regaining connectivity triggers a pass; losing it is ignored.
        if (e.IsAvailable) TriggerNow();
    }

    /// <summary>Manual trigger. Guarded by <see cref="_running"/> to prevent overlaps.</summary>
    public void TriggerNow() => _ = RunPassAsync();

    private async Task RunPassAsync()
    {
        // A pass refused here returns before the try block, so it raises no PassCompleted.
        if (_running) return;
        _running = true;
        try
        {
            // Notes are pushed before the pull so that the server state pulled back already
            // includes local edits.
            await PushPendingNotesAsync().ConfigureAwait(false);
            await PullNotesAsync().ConfigureAwait(false);

            await PushPendingChatAsync().ConfigureAwait(false);
            await PullChatAsync().ConfigureAwait(false);
        }
        catch
        {
            // Never crash the process on sync failure — notes stay pending and retry.
        }
        finally
        {
            _running = false;
            // Raised asynchronously on the Dispatcher after every pass that ran, whether it
            // succeeded or threw.
            _dispatcher.BeginInvoke(() => PassCompleted?.Invoke());
        }
    }

    // ========================== NOTES ==========================

    private async Task PushPendingNotesAsync()
    {
        // The snapshot is taken on the Dispatcher with ToList, so the loop below, which runs off
        // the UI thread, never enumerates the live collection.
        var pending = _dispatcher.Invoke(() => _notesManager.AllNotes.Where(n => n.SyncState != NoteSyncState.Synced).ToList());

        foreach (var note in pending)
        {
            switch (note.SyncState)
            {
                case NoteSyncState.PendingCreate:
                {
                    var request = ToUpsertRequest(note);
                    var r = await _api.CreateNoteAsync(request).ConfigureAwait(false);
                    if (!r.Success)
                    {
                        // An unauthorized reply ends the whole push. Any other failure skips only
                        // this note, which stays pending and is retried on the next pass.
                        if (r.IsUnauthorized) return;
                        continue;
                    }
                    var serverNote = FromDto(r.Data!, NoteSyncState.Synced);
                    // The note's id from before the create is captured, and ApplyCreated receives
                    // it together with the server's copy.
                    var localId = note.Id;
                    _dispatcher.Invoke(() =>
                    {
                        // An edit made while the create was in flight is still to be sent.
                        if (ToUpsertRequest(note) != request) serverNote.SyncState = NoteSyncState.PendingUpdate;
                        _notesManager.ApplyCreated(localId, serverNote);
                    });
                    break;
                }
                case NoteSyncState.PendingUpdate:
                {
                    var request = ToUpsertRequest(note);
                    var r = await _api.UpdateNoteAsync(note.Id, request).ConfigureAwait(false);
                    if (!r.Success)
                    {
                        if (r.IsUnauthorized) return;
                        continue;
                    }
                    var serverNote = FromDto(r.Data!, NoteSyncState.Synced);
                    // A note edited or deleted while the update was in flight keeps its newer local state.
                    _dispatcher.Invoke(() =>
                    {
                        if (note.SyncState == NoteSyncState.PendingUpdate && ToUpsertRequest(note) == request)
                            _notesManager.ApplyRemoteChange(serverNote);
                    });
                    break;
                }
                case NoteSyncState.PendingDelete:
                {
                    // The note is removed locally only after the server confirms the delete. On
                    // failure it stays PendingDelete.
                    var r = await _api.DeleteNoteAsync(note.Id).ConfigureAwait(false);
                    if (!r.Success)
                    {
                        if (r.IsUnauthorized) return;
                        continue;
                    }
                    var id = note.Id;
                    _dispatcher.Invoke(() => _notesManager.ApplyRemoteDelete(id));
                    break;
                }
            }
        }
    }

    private async Task PullNotesAsync()
    {
        var since = _dispatcher.Invoke(() => _notesManager.LastSyncedAtUtc);
        var r = await _api.GetNotesSyncAsync(since).ConfigureAwait(false);
        // On failure the cursor is left unchanged, so the next pass asks for the same window
        // again.
        if (!r.Success || r.Data == null) return;

        var response = r.Data;
        _dispatcher.Invoke(() =>
        {
            foreach (var dto in response.Upserts)
            {
                var existing = _notesManager.TryGetModel(dto.Id);
                // Local edits not yet pushed win over the server copy; they are sent on a later
                // push.
                if (existing != null && existing.SyncState != NoteSyncState.Synced)
                    continue;
                // Ties keep the local copy: when the local UpdatedAt equals the server's, the
                // server copy is skipped.
                if (existing != null && existing.UpdatedAt >= dto.UpdatedAt)
                    continue;

                _notesManager.ApplyRemoteChange(FromDto(dto, NoteSyncState.Synced));
            }
            // Deletes apply whatever the local note's sync state, including notes with pending
            // edits.
            foreach (var deletedId in response.DeletedIds)
                _notesManager.ApplyRemoteDelete(deletedId);

            _notesManager.SetSyncCursor(response.ServerTime);
        });
    }

    /// <summary>
    /// Holds just the fields sent to the server for a note. The push code compares requests built
    /// before and after a call to find edits made in the meantime.
    /// </summary>
    private static NoteUpsertRequest ToUpsertRequest(NoteModel n) => new()
    {
        Text = n.Text,
        Color = n.ColorKey,
        PositionX = n.Left,
        PositionY = n.Top,
        Width = n.Width,
        Height = n.Height
    };

    private static NoteModel FromDto(NoteDto dto, NoteSyncState state) => new()
    {
        Id = dto.Id,
        Text = dto.Text,
        ColorKey = dto.Color,
        Left = dto.PositionX ?? new NoteModel().Left,
        Top = dto.PositionY ?? new NoteModel().Top,
        Width = dto.Width ?? new NoteModel().Width,
        Height = dto.Height ?? new NoteModel().Height,
        UpdatedAt = dto.UpdatedAt,
        Version = dto.Version,
        SyncState = state
    };

    // ========================== CHAT ==========================

    private async Task PushPendingChatAsync()
    {
        var cache = ChatHistoryStore.Load();
        var pending = cache.Messages.Where(m => m.SyncState == ChatSyncState.PendingCreate).ToList();
        if (pending.Count == 0) return;
        // Holds the ids from before any post. The end of this method uses them to find messages
        // added to the stored cache in the meantime.
        var known = cache.Messages.Select(m => m.Id).ToHashSet();

        foreach (var msg in pending)
        {
            var r = await _api.PostChatMessageAsync(msg.Content).ConfigureAwait(false);
            if (!r.Success || r.Data == null)
            {
                // An unauthorized reply stops posting but still falls through to save what
                // succeeded. Other failures leave the message PendingCreate.
                if (r.IsUnauthorized) break;
                continue;
            }

            // The user message takes the server id and so no longer matches its old id in known.
            // Because of that, the merge below does not add the stale copy from the reloaded cache
            // again.
            msg.Id = r.Data.UserMessage.Id;
            msg.SyncState = ChatSyncState.Synced;
            msg.UpdatedAt = r.Data.UserMessage.UpdatedAt;

            cache.Messages.Add(new ChatMessage
            {
                Id = r.Data.AssistantMessage.Id,
                Role = r.Data.AssistantMessage.Role,
                Content = r.Data.AssistantMessage.Content,
                IsError = r.Data.AssistantMessage.IsError,
                TimestampUtc = r.Data.AssistantMessage.CreatedAt,
                UpdatedAt = r.Data.AssistantMessage.UpdatedAt,
                SyncState = ChatSyncState.Synced
            });
        }
        // Keep what was saved to the cache while the posts were in flight, such as a message sent from the chat window.
        cache.Messages.AddRange(ChatHistoryStore.Load().Messages.Where(m => !known.Contains(m.Id)));
        ChatHistoryStore.SaveAll(cache);
    }

    private async Task PullChatAsync()
    {
        var cache = ChatHistoryStore.Load();
        var r = await _api.GetChatSyncAsync(cache.LastSyncedAtUtc).ConfigureAwait(false);
        if (!r.Success || r.Data == null) return;
        cache = ChatHistoryStore.Load(); // with what was saved while the request was in flight

        var response = r.Data;
        // Keyed by id so server upserts replace local copies and deletes remove them. Duplicate
        // ids in the cache make ToDictionary throw, which ends the pass in RunPassAsync's catch.
        var byId = cache.Messages.ToDictionary(m => m.Id);
        foreach (var dto in response.Upserts)
        {
            byId[dto.Id] = new ChatMessage
            {
                Id = dto.Id,
                Role = dto.Role,
                Content = dto.Content,
                IsError = dto.IsError,
                TimestampUtc = dto.CreatedAt,
                UpdatedAt = dto.UpdatedAt,
                SyncState = ChatSyncState.Synced
            };
        }
        foreach (var deletedId in response.DeletedIds)
            byId.Remove(deletedId);

        // Local messages the server did not mention, such as ones still PendingCreate, are kept.
        // The merged list is ordered by TimestampUtc.
        cache.Messages = byId.Values.OrderBy(m => m.TimestampUtc).ToList();
        cache.LastSyncedAtUtc = response.ServerTime;
        // Saved before the chat panel is notified. That notification is not marshalled to the
        // Dispatcher, so handlers run on the pass's thread and must marshal UI work themselves.
        ChatHistoryStore.SaveAll(cache);

        // Notify the chat panel so it re-renders the message list.
        OnChatSynced?.Invoke(new ChatSyncResponseApplied(cache.Messages));
    }
}

public sealed record ChatSyncResponseApplied(List<ChatMessage> Messages);
