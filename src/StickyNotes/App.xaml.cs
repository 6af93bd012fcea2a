using System.Windows;
using StickyNotes.Api;
using StickyNotes.Auth;
using StickyNotes.Chat;
using StickyNotes.Notes;
using StickyNotes.Settings;
using StickyNotes.Sync;
using StickyNotes.UI;
using Forms = System.Windows.Forms;

namespace StickyNotes;

/// <summary>
/// The start: one settings object and one API client for the whole run, a session (notes,
/// sync, chat and settings windows) per sign-in, and the tray icon that drives them.
/// "--tray" (what Start with Windows registers) starts the same way.
/// </summary>
public partial class App : Application
{
    private AppSettings _settings = null!;
    private StickyNotesApiClient _api = null!;
    private Forms.NotifyIcon _tray = null!;
    private NotesManager? _notes;
    private SyncEngine? _sync;
    private ChatWindow? _chat;
    private SettingsWindow? _settingsWindow;
    private string _email = "";
    private bool _isGuest;
    private string? _savedAccessToken;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _settings = SettingsStore.Load();
        NoteThemeManager.SetPreference(NoteThemeManager.Parse(_settings.NoteTheme));
        _api = new StickyNotesApiClient();
        _api.Unauthorized += () => Dispatcher.BeginInvoke(OnSessionExpired);

        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Sticky Notes",
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true,
        };
        RebuildTrayMenu();

        AuthStore.LoadedToken? token = AuthStore.TryLoadToken();
        if (token is null)
        {
            SignInAndStart();
            return;
        }
        _api.SetTokens(token.AccessToken, token.RefreshToken);
        _savedAccessToken = token.AccessToken;
        _email = token.Email;
        _isGuest = token.IsGuest;
        StartSession(revealNotes: false);
    }

    /// <summary>Shows the sign-in window; closing it without signing in exits.</summary>
    private void SignInAndStart()
    {
        var signIn = new SignInWindow(_api);
        if (signIn.ShowDialog() != true || signIn.Result is null)
        {
            ExitApp();
            return;
        }
        _savedAccessToken = signIn.Result.AccessToken;
        _email = signIn.Result.Email ?? "";
        _isGuest = signIn.Result.IsGuest;
        _api.ResetUnauthorizedGate();
        StartSession(revealNotes: true);
    }

    private void StartSession(bool revealNotes)
    {
        _notes = new NotesManager();
        _notes.LoadAll();
        _sync = new SyncEngine(_api, _notes);
        _notes.RequestSync = _sync.TriggerSoon;
        _notes.NotesChanged += RebuildTrayMenu;
        _sync.OnChatSynced = applied => _chat?.RefreshFromSync(applied.Messages);
        _sync.PassCompleted += SaveTokensIfChanged;
        _notes.RevealNotesAfterNextPull = revealNotes;
        _notes.ShowOpenNotes();
        _sync.Start();
        RebuildTrayMenu();
    }

    /// <summary>Stops the sync and closes every window of the session; the caches stay as they are.</summary>
    private void EndSession()
    {
        _notes?.FlushPendingSaveSync();
        _sync?.Stop();
        _notes?.CloseAllWindowsForTeardown();
        _chat?.Close();
        _settingsWindow?.Close();
        _notes = null;
        _sync = null;
        _chat = null;
        RebuildTrayMenu();
    }

    private void RebuildTrayMenu()
    {
        Forms.ToolStripItemCollection items = _tray.ContextMenuStrip!.Items;
        items.Clear();
        if (_notes is { } notes)
        {
            items.Add("New Note", null, (_, _) => notes.CreateNew());
            items.Add("Show Notes", null, (_, _) => notes.ShowAllNotes());
            items.Add("Hide Notes", null, (_, _) => notes.HideAllNotes());
            items.Add(new Forms.ToolStripSeparator());
            foreach (NoteModel note in notes.AllNotes
                         .Where(n => n.SyncState != NoteSyncState.PendingDelete)
                         .OrderBy(n => n.CreatedUtc))
            {
                string id = note.Id;
                string label = NoteContentHelper.FirstLines(NoteContentHelper.ExtractPlainText(note.Text)).Split('\n')[0];
                items.Add(label.Length > 0 ? label : "(empty note)", null, (_, _) => notes.ShowNote(id));
            }
            items.Add(new Forms.ToolStripSeparator());
            items.Add("Chat", null, (_, _) => ShowChat());
            items.Add("Settings", null, (_, _) => ShowSettings());
        }
        items.Add("Exit", null, (_, _) => ExitApp());
    }

    private void ShowChat()
    {
        _chat ??= new ChatWindow(_settings, _api);
        _chat.Show();
        _chat.Activate();
    }

    private void ShowSettings()
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_settings, _api, _isGuest, _email, _sync);
            _settingsWindow.AccountClaimed += OnAccountClaimed;
            _settingsWindow.SignOutRequested += OnSignOutRequested;
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void OnAccountClaimed(string email)
    {
        _email = email;
        _isGuest = false;
        SaveTokens();
    }

    /// <summary>Ends the session on the server and here, and empties the caches so the next account starts clean.</summary>
    private async void OnSignOutRequested()
    {
        await _api.LogoutAsync();
        EndSession();
        AuthStore.ClearToken();
        NotesStore.SaveAll(new NotesCacheFile());
        ChatHistoryStore.SaveAll(new ChatCacheFile());
        SignInAndStart();
    }

    /// <summary>The session could not be refreshed: sign in again, keeping the caches.</summary>
    private void OnSessionExpired()
    {
        if (_sync is null) return;
        EndSession();
        SignInAndStart();
    }

    /// <summary>The client replaces both tokens on every refresh; keep the saved pair live for the next start.</summary>
    private void SaveTokensIfChanged()
    {
        if (_api.AccessToken != _savedAccessToken) SaveTokens();
    }

    private void SaveTokens()
    {
        if (_api.AccessToken is null || _api.RefreshToken is null) return;
        // The client isn't told a refreshed token's expiry; nothing reads the saved one.
        AuthStore.SaveToken(_api.AccessToken, _api.RefreshToken, null, _email, _isGuest);
        _savedAccessToken = _api.AccessToken;
    }

    private void ExitApp()
    {
        if (_sync is not null) SaveTokens();
        EndSession();
        NoteThemeManager.Shutdown();
        _tray.Dispose();
        Shutdown();
    }
}
