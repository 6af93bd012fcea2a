/*
 * Drives every client call of the app end to end through StickyNotesApiClient and checks the
 * ApiResult or AuthResult it returns: Success, Data or the exact ErrorMessage text. Most tests
 * start from GuestAsync, so each gets its own fresh guest session. Accounts made in one step stay
 * usable from a brand-new client, which is how login and claiming are checked. Random emails keep
 * registrations in different tests and runs from colliding.
 */
using StickyNotes.Api;

namespace StickyNotes.Tests;

/// <summary>Each job of the app, through StickyNotesApiClient against the stand-in server.</summary>
public class ClientTests
{
    /// <summary>
    /// Thirteen characters, so it passes the eight-character minimum that the short-password check
    /// relies on.
    /// </summary>
    private const string Password = "correct horse";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call returns an address no
    /// earlier registration can hold.
    /// </summary>
    private static string NewEmail() => $"{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Asserting the guest sign-in here makes a failed sign-in fail the calling test at its start
    /// rather than at some later call.
    /// </summary>
    private static async Task<StickyNotesApiClient> GuestAsync()
    {
        var api = new StickyNotesApiClient();
        Assert.True((await api.GuestAsync()).Success);
        return api;
    }

    [Fact]
    public async Task Register_then_login_and_refusals()
    {
        string email = NewEmail();
        // Each step uses a new client, so a login proves the stored credentials work and not
        // tokens held from registering.
        AuthResult registered = await new StickyNotesApiClient().RegisterAsync(email, Password);
        Assert.True(registered.Success);

        AuthResult login = await new StickyNotesApiClient().LoginAsync(email, Password);
        Assert.True(login.Success);
        Assert.Equal((registered.UserId, email, false), (login.UserId, login.Email, login.IsGuest));

        AuthResult wrong = await new StickyNotesApiClient().LoginAsync(email, "wrong password");
        Assert.Equal("Incorrect email or password.", wrong.ErrorMessage);

        // The uppercased copy is still refused, so the duplicate check ignores the case of the
        // email.
        AuthResult again = await new StickyNotesApiClient().RegisterAsync(email.ToUpperInvariant(), Password);
        Assert.Equal("That email is already registered.", again.ErrorMessage);
    }

    [Fact]
    public async Task Guest_claims_an_account_and_logs_in_with_it()
    {
        StickyNotesApiClient guest = await GuestAsync();
        string email = NewEmail();
        // Data is read with ?. so a failed claim fails the equality check instead of throwing.
        ApiResult<ClaimAccountResponseDto> claimed = await guest.ClaimAccountAsync(email, Password);
        Assert.Equal(email, claimed.Data?.Email);

        AuthResult login = await new StickyNotesApiClient().LoginAsync(email, Password);
        Assert.True(login.Success);
        Assert.False(login.IsGuest);

        ApiResult<ClaimAccountResponseDto> taken = await (await GuestAsync()).ClaimAccountAsync(email, Password);
        Assert.Equal("That email is already registered.", taken.ErrorMessage);
        // "short" has five characters, below the eight required.
        ApiResult<ClaimAccountResponseDto> shortPassword = await (await GuestAsync()).ClaimAccountAsync(NewEmail(), "short");
        Assert.Equal("Password must be at least 8 characters.", shortPassword.ErrorMessage);
    }

    [Fact]
    public async Task Stale_access_token_is_refreshed_once_and_a_dead_refresh_token_raises_Unauthorized_once()
    {
        StickyNotesApiClient api = await GuestAsync();
        // The refresh token is kept before the access token is replaced with an invalid one.
        string firstRefresh = api.RefreshToken!;
        api.SetTokens("stale", firstRefresh);
        // The call still succeeds because the client refreshes and retries, and the refresh token
        // it ends up with is a new one.
        Assert.True((await api.GetPreferencesAsync()).Success);
        Assert.NotEqual(firstRefresh, api.RefreshToken);

        int raised = 0;
        api.Unauthorized += () => raised++;
        // Putting back the first refresh token, already replaced by the refresh above, leaves the
        // client with no way to recover.
        api.SetTokens("stale", firstRefresh);
        ApiResult<PreferencesDto> first = await api.GetPreferencesAsync();
        ApiResult<NotesSyncResponse> second = await api.GetNotesSyncAsync(null);
        Assert.True(first.IsUnauthorized);
        Assert.True(second.IsUnauthorized);
        // Two failing calls but one event: the client raises Unauthorized once, not on every
        // rejected request.
        Assert.Equal(1, raised);
    }

    [Fact]
    public async Task Logout_ends_the_refresh_token()
    {
        StickyNotesApiClient api = await GuestAsync();
        await api.LogoutAsync();
        Assert.False(await api.RefreshAsync());
    }

    [Fact]
    public async Task Notes_create_update_patch_delete_and_sync_from_a_cursor()
    {
        StickyNotesApiClient api = await GuestAsync();
        // Fields left unset take their defaults, and a new note starts at version 1.
        NoteDto first = (await api.CreateNoteAsync(new NoteUpsertRequest { Text = "one", Color = "Blue", PositionX = 10, Width = 240 })).Data!;
        NoteDto second = (await api.CreateNoteAsync(new NoteUpsertRequest { Text = "two", Color = "Pink" })).Data!;
        Assert.Equal(1, first.Version);

        NotesSyncResponse all = (await api.GetNotesSyncAsync(null)).Data!;
        // Both sides are sorted because the order of sync results is not part of what is checked.
        Assert.Equal(new[] { first.Id, second.Id }.Order(), all.Upserts.Select(n => n.Id).Order());

        NoteDto updated = (await api.UpdateNoteAsync(first.Id, new NoteUpsertRequest { Text = "one!", Color = "Green", PositionX = 30 })).Data!;
        // The update replaces the whole note: Width falls back to 0 though the create set 240, and
        // the version goes from 1 to 2.
        Assert.Equal((2L, 30.0, 0.0), (updated.Version, updated.PositionX, updated.Width));
        NoteDto patched = (await api.PatchNoteAsync(first.Id, new NotePatchRequest { Color = "Grey" })).Data!;
        // The patch changes only Color, keeping the text and PositionX from the update, and raises
        // the version to 3.
        Assert.Equal(("one!", "Grey", 30.0, 3L), (patched.Text, patched.Color, patched.PositionX, patched.Version));
        Assert.True((await api.DeleteNoteAsync(second.Id)).Success);

        // Syncing from the earlier ServerTime returns only what changed since: the patched note as
        // one upsert and the deleted note as one id.
        NotesSyncResponse changes = (await api.GetNotesSyncAsync(all.ServerTime)).Data!;
        Assert.Equal("Grey", Assert.Single(changes.Upserts).Color);
        Assert.Equal(second.Id, Assert.Single(changes.DeletedIds));
        // Using the newest ServerTime as the cursor yields no changes at all.
        NotesSyncResponse none = (await api.GetNotesSyncAsync(changes.ServerTime)).Data!;
        Assert.Empty(none.Upserts);
        Assert.Empty(none.DeletedIds);

        Assert.Equal("Note not found.", (await api.PatchNoteAsync(second.Id, new NotePatchRequest { Text = "x" })).ErrorMessage);
        // A second guest sees none of the first guest's notes.
        Assert.Empty((await (await GuestAsync()).GetNotesSyncAsync(null)).Data!.Upserts);
    }

    [Fact]
    public async Task Chat_replies_sync_and_deletes()
    {
        StickyNotesApiClient api = await GuestAsync();
        // With no API key the user message is still stored, and the reply comes back flagged as an
        // error.
        PostChatMessageResponse noKey = (await api.PostChatMessageAsync("hello")).Data!;
        Assert.Equal(("user", "hello"), (noKey.UserMessage.Role, noKey.UserMessage.Content));
        Assert.True(noKey.AssistantMessage.IsError);
        Assert.Contains("API key", noKey.AssistantMessage.Content);

        await api.UpdateAiSettingsAsync("https://ai.example/v1", "model-x", "sk-secret-1234");
        PostChatMessageResponse withKey = (await api.PostChatMessageAsync("ping")).Data!;
        Assert.False(withKey.AssistantMessage.IsError);
        Assert.Contains("ping", withKey.AssistantMessage.Content);
        Assert.Contains("model-x", withKey.AssistantMessage.Content);
        // A message of only whitespace is refused before anything is stored.
        Assert.Equal("Type a message first.", (await api.PostChatMessageAsync(" ")).ErrorMessage);

        ChatSyncResponse synced = (await api.GetChatSyncAsync(null)).Data!;
        string[] ids = [noKey.UserMessage.Id, noKey.AssistantMessage.Id, withKey.UserMessage.Id, withKey.AssistantMessage.Id];
        Assert.Equal(ids.Order(), synced.Upserts.Select(m => m.Id).Order());

        Assert.True((await api.DeleteChatMessageAsync(noKey.UserMessage.Id)).Success);
        Assert.Equal("Message not found.", (await api.DeleteChatMessageAsync(noKey.UserMessage.Id)).ErrorMessage);
        Assert.True((await api.ClearChatAsync()).Success);
        ChatSyncResponse after = (await api.GetChatSyncAsync(synced.ServerTime)).Data!;
        Assert.Empty(after.Upserts);
        // After clearing, sync lists every id as deleted, including the one removed on its own,
        // and returns no upserts.
        Assert.Equal(ids.Order(), after.DeletedIds.Order());
    }

    [Fact]
    public async Task Ai_key_is_masked_kept_on_null_and_deleted()
    {
        StickyNotesApiClient api = await GuestAsync();
        AiSettingsDto saved = (await api.UpdateAiSettingsAsync("https://ai.example/v1", "model-x", "sk-secret-1234")).Data!;
        Assert.True(saved.HasApiKey);
        Assert.EndsWith("1234", saved.ApiKeyMasked);
        Assert.DoesNotContain("secret", saved.ApiKeyMasked);

        // Passing null for the key keeps the stored key while the URL and model change.
        AiSettingsDto kept = (await api.UpdateAiSettingsAsync("https://other.example/v1", "model-y", null)).Data!;
        Assert.Equal(("https://other.example/v1", "model-y", true), (kept.BaseUrl, kept.Model, kept.HasApiKey));

        Assert.False((await api.DeleteAiKeyAsync()).Data!.HasApiKey);
        Assert.False((await api.GetAiSettingsAsync()).Data!.HasApiKey);
    }

    [Fact]
    public async Task Preferences_update_one_field_and_refuse_an_unknown_theme()
    {
        StickyNotesApiClient api = await GuestAsync();
        await api.UpdatePreferencesAsync("Dark", false);
        // Passing null for the theme leaves Dark in place while only the delete confirmation
        // changes.
        PreferencesDto changed = (await api.UpdatePreferencesAsync(null, true)).Data!;
        Assert.Equal(("Dark", true), (changed.Theme, changed.ConfirmBeforeDelete));

        ApiResult<PreferencesDto> refused = await api.UpdatePreferencesAsync("Blue", null);
        Assert.Equal("Theme must be Light, Dark or System.", refused.ErrorMessage);
        // The refused theme left the stored value unchanged.
        Assert.Equal("Dark", (await api.GetPreferencesAsync()).Data!.Theme);
    }
}
