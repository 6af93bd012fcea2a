/*
 * Runs the settings dialog, which shows the signed-in identity, edits the AI provider fields and
 * note preferences, and keeps the locally stored AppSettings in step with the server. The
 * constructor fills controls from the cache, then attaches handlers, and on Loaded pulls server
 * values that overwrite both cache and controls. Preference changes save locally first and then
 * push to the server in the background. Suppression flags stop programmatic control updates from
 * being treated as user edits. Sign-out and a successful guest account claim are only reported
 * through events for the owner to act on.
 */
using System.Windows;
using System.Windows.Input;
using StickyNotes.Api;
using StickyNotes.Notes;
using StickyNotes.Settings;
using StickyNotes.Startup;
using StickyNotes.Sync;

namespace StickyNotes.UI;

public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly StickyNotesApiClient _api;
    private readonly SyncEngine? _syncEngine;
    private bool _isGuest;
    /// <summary>
    /// Set while SelectProviderForBaseUrl moves the dropdown, so ProviderCombo_SelectionChanged
    /// does not overwrite the model text with a preset default.
    /// </summary>
    private bool _suppressProviderChange;
    /// <summary>
    /// Set while RefreshFromServerAsync applies server preferences, so the radio and toggle
    /// handlers do not save again or push the same values back to the server.
    /// </summary>
    private bool _suppressPreferenceChange;
    /// <summary>
    /// Lets only passes started from this window's button change the status label; passes the
    /// engine runs on its own are ignored.
    /// </summary>
    private bool _syncRequested;

    private sealed record AiProviderPreset(string Name, string? BaseUrl, string? DefaultModel);

    /// <summary>
    /// Index 0 is the custom entry with no URL or model, which is why the URL matching loop starts
    /// at 1 and can assume BaseUrl is non-null.
    /// </summary>
    private static readonly AiProviderPreset[] AiProviders =
    {
        new("Custom (OpenAI-compatible)", null, null),
        new("Google Gemini", "https://generativelanguage.googleapis.com/v1beta/openai/", "gemini-2.5-flash"),
        new("DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat"),
        new("Z.ai (GLM)", "https://api.z.ai/api/paas/v4", "glm-4.6"),
        new("OpenAI", "https://api.openai.com/v1", "gpt-4o-mini"),
    };

    public event Action<string>? AccountClaimed;
    public event Action? SignOutRequested;

    public SettingsWindow(AppSettings settings, StickyNotesApiClient api, bool isGuest, string? email, SyncEngine? syncEngine)
    {
        InitializeComponent();
        _settings = settings;
        _api = api;
        _isGuest = isGuest;
        _syncEngine = syncEngine;

        if (_isGuest || string.IsNullOrWhiteSpace(email))
        {
            AccountEmailLabel.Text = "Guest";
            AvatarInitial.Text = "G";
        }
        else
        {
            AccountEmailLabel.Text = email;
            AvatarInitial.Text = char.ToUpperInvariant(email![0]).ToString();
        }

        // Must run before InitProviderCombo, because the initial provider selection is derived
        // from the base URL text that this fills in.
        LoadFromCache();
        InitProviderCombo();

        ClaimAccountCard.Visibility = _isGuest ? Visibility.Visible : Visibility.Collapsed;

        // Load Windows autostart state
        StartWithWindowsCheck.IsChecked = AutostartManager.IsEnabled();

        // Handlers are attached only after IsChecked is set from the current state, so reading the
        // state does not rewrite it; the same order is used for the delete toggle and theme
        // radios.
        StartWithWindowsCheck.Checked   += (_, _) => AutostartManager.SetEnabled(true);
        StartWithWindowsCheck.Unchecked += (_, _) => AutostartManager.SetEnabled(false);

        ConfirmDeleteToggle.IsChecked = _settings.ConfirmBeforeDelete;
        ConfirmDeleteToggle.Checked   += (_, _) => SetConfirmBeforeDelete(true);
        ConfirmDeleteToggle.Unchecked += (_, _) => SetConfirmBeforeDelete(false);

        switch (NoteThemeManager.Parse(_settings.NoteTheme))
        {
            case NoteThemePreference.Dark:   ThemeDarkRadio.IsChecked   = true; break;
            case NoteThemePreference.System: ThemeSystemRadio.IsChecked = true; break;
            default:                         ThemeLightRadio.IsChecked  = true; break;
        }
        ThemeLightRadio .Checked += (_, _) => ApplyNoteTheme("Light");
        ThemeDarkRadio  .Checked += (_, _) => ApplyNoteTheme("Dark");
        ThemeSystemRadio.Checked += (_, _) => ApplyNoteTheme("System");

        if (_syncEngine != null)
            _syncEngine.PassCompleted += OnSyncPassCompleted;
        else
            SyncNowButton.IsEnabled = false;
        // The sync engine holds a delegate to this window through PassCompleted, so the handler is
        // removed on close to stop updates reaching a closed window.
        Closed += (_, _) =>
        {
            if (_syncEngine != null) _syncEngine.PassCompleted -= OnSyncPassCompleted;
        };

        // Populate the AI-settings fields with the server's values as soon as the window opens.
        Loaded += async (_, _) => await RefreshFromServerAsync();
    }

    private void InitProviderCombo()
    {
        foreach (var p in AiProviders)
            ProviderCombo.Items.Add(p.Name);
        SelectProviderForBaseUrl(BaseUrlText.Text);
    }

    /// Sets the provider dropdown to match a saved base URL, preselecting a built-in
    /// provider when the URL matches one and falling back to "Custom" otherwise.
    private void SelectProviderForBaseUrl(string? baseUrl)
    {
        _suppressProviderChange = true;
        int index = 0;
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            for (int i = 1; i < AiProviders.Length; i++)
            {
                if (baseUrl.TrimEnd('/').Equals(AiProviders[i].BaseUrl!.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
        }
        // SelectionChanged is raised during this assignment, while the suppression flag is still
        // set, so the flag is cleared only afterwards.
        ProviderCombo.SelectedIndex = index;
        _suppressProviderChange = false;
    }

    private void ProviderCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressProviderChange) return;
        int index = ProviderCombo.SelectedIndex;
        // Besides Custom, this also covers -1, which SelectedIndex reports when nothing is
        // selected.
        if (index <= 0 || index >= AiProviders.Length) return; // 0 = Custom: leave fields as-is
        var preset = AiProviders[index];
        BaseUrlText.Text = preset.BaseUrl;
        ModelText.Text = preset.DefaultModel;
    }

    private void SetConfirmBeforeDelete(bool value)
    {
        if (_suppressPreferenceChange) return;
        _settings.ConfirmBeforeDelete = value;
        SettingsStore.Save(_settings);
        // The task is discarded rather than awaited. PushPreferencesAsync catches its own
        // exceptions, and only the changed value is passed, with the other argument left null.
        _ = PushPreferencesAsync(confirmBeforeDelete: value);
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SignOutRequested?.Invoke();
    }

    private void SyncNowButton_Click(object sender, RoutedEventArgs e)
    {
        _syncRequested = true;
        SyncStatusLabel.Text = "Syncing…";
        _syncEngine?.TriggerNow();
    }

    private void OnSyncPassCompleted()
    {
        // Clearing the flag here means a second pass finishing later does not reset the label
        // again until the button is pressed once more.
        if (!_syncRequested) return;
        _syncRequested = false;
        SyncStatusLabel.Text = "All caught up!";
    }

    private void ApplyNoteTheme(string value)
    {
        if (_suppressPreferenceChange) return;
        _settings.NoteTheme = value;
        SettingsStore.Save(_settings);
        // Applies the theme immediately instead of waiting for the server, using the same parse as
        // the radios.
        NoteThemeManager.SetPreference(NoteThemeManager.Parse(value));
        _ = PushPreferencesAsync(theme: value);
    }

    private async Task PushPreferencesAsync(string? theme = null, bool? confirmBeforeDelete = null)
    {
        // Any failure is swallowed; the local save has already happened, so the setting still
        // applies on this machine.
        try { await _api.UpdatePreferencesAsync(theme, confirmBeforeDelete); }
        catch { /* already saved locally; pushing to the server is best-effort */ }
    }

    private void LoadFromCache()
    {
        // Pre-fill the fields from the cached settings so the window isn't blank; the
        // server's values arrive from RefreshFromServerAsync().
        BaseUrlText.Text = _settings.AiBaseUrl ?? "";
        ModelText.Text = _settings.AiModel ?? "";
        // Uses the masked key when one is cached, otherwise generic text; the key itself is never
        // shown.
        CurrentKeyLabel.Text = _settings.AiHasApiKey
            ? (_settings.AiApiKeyMasked ?? "key set")
            : "no key set";
    }

    /// Fetches the AI settings and preferences from the server and overwrites the
    /// displayed/cached values with them.
    public async Task RefreshFromServerAsync()
    {
        // The AI settings and preferences are fetched one after the other. A failure of the first
        // only sets the status text and still lets preferences load, while a preferences failure
        // leaves the controls as they were.
        StatusLabel.Text = "Loading current settings…";
        var result = await _api.GetAiSettingsAsync();
        if (result.Success && result.Data != null)
        {
            var dto = result.Data;
            _settings.AiBaseUrl = dto.BaseUrl;
            _settings.AiModel = dto.Model;
            _settings.AiApiKeyMasked = dto.ApiKeyMasked;
            _settings.AiHasApiKey = dto.HasApiKey;
            SettingsStore.Save(_settings);

            // Server values replace whatever is in the text boxes, including anything typed before
            // the load finished.
            BaseUrlText.Text = dto.BaseUrl ?? "";
            ModelText.Text = dto.Model ?? "";
            CurrentKeyLabel.Text = dto.HasApiKey
                ? (dto.ApiKeyMasked ?? "key set")
                : "no key set";
            // Reselects the provider under suppression, so the server's model is kept rather than
            // replaced by a preset default.
            SelectProviderForBaseUrl(dto.BaseUrl);
            StatusLabel.Text = "";
        }
        else
        {
            StatusLabel.Text = result.ErrorMessage ?? "Could not load AI settings from the server.";
        }

        var prefsResult = await _api.GetPreferencesAsync();
        if (prefsResult.Success && prefsResult.Data != null)
        {
            var prefs = prefsResult.Data;
            // With this flag set, the Checked handlers return early. That is why SetPreference is
            // called directly below, and why one Save covers both preferences.
            _suppressPreferenceChange = true;
            if (prefs.Theme != null)
            {
                _settings.NoteTheme = prefs.Theme;
                switch (NoteThemeManager.Parse(prefs.Theme))
                {
                    case NoteThemePreference.Dark:   ThemeDarkRadio.IsChecked   = true; break;
                    case NoteThemePreference.System: ThemeSystemRadio.IsChecked = true; break;
                    default:                         ThemeLightRadio.IsChecked  = true; break;
                }
                NoteThemeManager.SetPreference(NoteThemeManager.Parse(prefs.Theme));
            }
            // A null value from the server leaves the local setting and toggle unchanged.
            if (prefs.ConfirmBeforeDelete != null)
            {
                _settings.ConfirmBeforeDelete = prefs.ConfirmBeforeDelete.Value;
                ConfirmDeleteToggle.IsChecked = prefs.ConfirmBeforeDelete.Value;
            }
            SettingsStore.Save(_settings);
            _suppressPreferenceChange = false;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole request so a second click cannot send overlapping updates.
        SaveButton.IsEnabled = false;
        SavingLabel.Text = "Saving…";
        StatusLabel.Text = "";

        string? baseUrl = string.IsNullOrWhiteSpace(BaseUrlText.Text) ? null : BaseUrlText.Text.Trim();
        string? model   = string.IsNullOrWhiteSpace(ModelText.Text)   ? null : ModelText.Text.Trim();
        // Unlike the URL and model, the key is not trimmed; an empty box sends null rather than an
        // empty string.
        string? apiKey = string.IsNullOrEmpty(ApiKeyBox.Password) ? null : ApiKeyBox.Password;

        var result = await _api.UpdateAiSettingsAsync(baseUrl, model, apiKey);

        // Cleared on success and on failure, so the key never stays in the control and must be
        // retyped after an error.
        ApiKeyBox.Clear();

        if (!result.Success || result.Data == null)
        {
            SavingLabel.Text = "";
            StatusLabel.Text = result.ErrorMessage ?? "Could not save settings.";
            SaveButton.IsEnabled = true;
            return;
        }

        // Only the cache and the key label take the server's reply; the URL and model boxes keep
        // what the user typed.
        var dto = result.Data;
        _settings.AiBaseUrl          = dto.BaseUrl;
        _settings.AiModel            = dto.Model;
        _settings.AiApiKeyMasked     = dto.ApiKeyMasked;
        _settings.AiHasApiKey        = dto.HasApiKey;
        SettingsStore.Save(_settings);

        CurrentKeyLabel.Text = dto.HasApiKey
            ? (dto.ApiKeyMasked ?? "key set")
            : "no key set";

        SavingLabel.Text = "Saved.";
        StatusLabel.Text = "";
        SaveButton.IsEnabled = true;
    }

    private async void ClaimAccountButton_Click(object sender, RoutedEventArgs e)
    {
        string email = ClaimEmailText.Text?.Trim() ?? "";
        string password = ClaimPasswordBox.Password ?? "";
        string confirm = ClaimConfirmPasswordBox.Password ?? "";

        // Checks run in order and stop at the first failure, so only one message is shown at a
        // time.
        if (!IsValidEmail(email))
        {
            ClaimStatusLabel.Text = "Enter a valid email address.";
            return;
        }
        if (password.Length < 8)
        {
            ClaimStatusLabel.Text = "Password must be at least 8 characters.";
            return;
        }
        if (confirm != password)
        {
            ClaimStatusLabel.Text = "Passwords do not match.";
            return;
        }

        ClaimAccountButton.IsEnabled = false;
        ClaimStatusLabel.Text = "Saving…";

        var result = await _api.ClaimAccountAsync(email, password);

        // Both password boxes are emptied whatever the outcome, so a failed attempt needs them
        // entered again.
        ClaimPasswordBox.Clear();
        ClaimConfirmPasswordBox.Clear();

        if (!result.Success || result.Data == null)
        {
            ClaimStatusLabel.Text = result.ErrorMessage ?? "Could not save your account.";
            ClaimAccountButton.IsEnabled = true;
            return;
        }

        // On success the button stays disabled, since the card is hidden. The event carries the
        // email from the server's reply, not the typed text.
        _isGuest = false;
        ClaimAccountCard.Visibility = Visibility.Collapsed;
        AccountClaimed?.Invoke(result.Data.Email);
    }

    private static bool IsValidEmail(string email)
    {
        int at = email.IndexOf('@');
        if (at <= 0) return false;
        int dot = email.IndexOf('.', at + 1);
        return dot > at + 1 && dot < email.Length - 1;
    }

    // ── UI helpers ────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove can throw when the left button is no longer down by the time it runs; any
            // exception here is ignored.
            try { DragMove(); } catch { }
        }
    }

    /// <summary>
    /// Closing raises Closed, which unsubscribes from the sync engine.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
