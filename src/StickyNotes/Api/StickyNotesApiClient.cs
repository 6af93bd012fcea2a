/*
 * Wraps the server's REST API in typed async calls and holds the session's access and refresh
 * tokens. Public methods build a relative path and request object and pass them to SendAsync,
 * SendNoContentAsync or SendRawAsync. SendRawAsync sends through ExecuteOnceAsync. When an
 * authenticated call gets a 401, it refreshes the tokens once and retries once. Send and parse
 * failures come back as results carrying a user-facing message instead of exceptions. When the
 * session cannot be restored, the Unauthorized event fires once and then stays silent until
 * ResetUnauthorizedGate is called.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace StickyNotes.Api;

public sealed class StickyNotesApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, used both to
    /// serialize request bodies and to read responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Created once per client and reused for every call; its BaseAddress makes every path in this
    /// class relative.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Replaced by SetTokens, by each successful register, login or guest call, and by
    /// RefreshAsync. The access token goes on authenticated requests, and the refresh token is sent
    /// only to the refresh and logout endpoints.
    /// </summary>
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// True after Unauthorized has fired; it is read and written under _unauthorizedGate and
    /// cleared only by ResetUnauthorizedGate.
    /// </summary>
    private bool _handlingUnauthorized;

    /// <summary>Raised (once per authenticated session, on the worker thread) when auth fails permanently.</summary>
    public event Action? Unauthorized;

    private readonly object _unauthorizedGate = new();

    public StickyNotesApiClient()
    {
        // Trims then appends one slash so relative paths add a segment: a base ending in api/v1
        // with no slash would resolve notes to api/notes, dropping the last segment.
        var baseUrl = ApiConfig.BaseUrl.TrimEnd('/') + "/";
        // The 45-second timeout surfaces as TaskCanceledException, which SendRawAsync turns into a
        // timed-out message.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(45)
        };
    }

    /// <summary>
    /// Restores a saved session without a network call; passing nulls leaves HasSession false, so
    /// authenticated requests go out without a bearer header.
    /// </summary>
    public void SetTokens(string? accessToken, string? refreshToken)
    {
        _accessToken = accessToken;
        _refreshToken = refreshToken;
    }

    public bool HasSession => !string.IsNullOrEmpty(_accessToken);

    public string? AccessToken => _accessToken;

    public string? RefreshToken => _refreshToken;

    public async Task<AuthResult> RegisterAsync(string email, string password)
    {
        // Sent with requiresAuth false since registering needs no session; a 409 becomes the
        // already-registered message unless the body supplies its own.
        var raw = await SendRawAsync(HttpMethod.Post, "auth/register", new RegisterRequest { Email = email, Password = password }, requiresAuth: false)
            .ConfigureAwait(false);
        if (!raw.Success || raw.Body is null)
        {
            return AuthResult.Fail(raw.ErrorMessage ?? "Registration failed.");
        }

        var dto = TryDeserialize<AuthResponseDto>(raw.Body);
        if (dto is null)
        {
            return AuthResult.Fail("Unexpected response from server.");
        }

        // Tokens are stored before returning, so the next authenticated call uses the new session;
        // the email falls back to the one typed when the response omits it.
        _accessToken = dto.AccessToken;
        _refreshToken = dto.RefreshToken;
        return AuthResult.Ok(dto.UserId, dto.Email ?? email, dto.AccessToken, dto.RefreshToken, dto.ExpiresAt, dto.IsGuest);
    }

    public async Task<AuthResult> LoginAsync(string email, string password)
    {
        // With requiresAuth false a 401 is not refreshed and retried; DescribeError reports it as
        // the incorrect-password message unless the body supplies its own.
        var raw = await SendRawAsync(HttpMethod.Post, "auth/login", new LoginRequest { Email = email, Password = password }, requiresAuth: false)
            .ConfigureAwait(false);
        if (!raw.Success || raw.Body is null)
        {
            return AuthResult.Fail(raw.ErrorMessage ?? "Login failed.");
        }

        var dto = TryDeserialize<AuthResponseDto>(raw.Body);
        if (dto is null)
        {
            return AuthResult.Fail("Unexpected response from server.");
        }

        _accessToken = dto.AccessToken;
        _refreshToken = dto.RefreshToken;
        return AuthResult.Ok(dto.UserId, dto.Email ?? email, dto.AccessToken, dto.RefreshToken, dto.ExpiresAt, dto.IsGuest);
    }

    public async Task<AuthResult> GuestAsync()
    {
        var raw = await SendRawAsync(HttpMethod.Post, "auth/guest", null, requiresAuth: false).ConfigureAwait(false);
        if (!raw.Success || raw.Body is null)
        {
            return AuthResult.Fail(raw.ErrorMessage ?? "Could not start a guest session.");
        }

        var dto = TryDeserialize<AuthResponseDto>(raw.Body);
        if (dto is null)
        {
            return AuthResult.Fail("Unexpected response from server.");
        }

        _accessToken = dto.AccessToken;
        _refreshToken = dto.RefreshToken;
        // There is no typed email to fall back on here, so the returned email may be null.
        return AuthResult.Ok(dto.UserId, dto.Email, dto.AccessToken, dto.RefreshToken, dto.ExpiresAt, dto.IsGuest);
    }

    public Task<ApiResult<ClaimAccountResponseDto>> ClaimAccountAsync(string email, string password)
    {
        // Goes through the authenticated path, so it sends the current access token and may
        // refresh it on a 401; the stored tokens are not replaced from this response.
        return SendAsync<ClaimAccountResponseDto>(
            HttpMethod.Post,
            "auth/claim",
            new ClaimAccountRequest { Email = email, Password = password });
    }

    /// <summary>Refreshes the access + refresh tokens. Returns false when the session can no longer be restored.</summary>
    public async Task<bool> RefreshAsync()
    {
        // Without a refresh token there is nothing to send, so the session counts as
        // unrecoverable.
        if (string.IsNullOrEmpty(_refreshToken))
        {
            return false;
        }

        // requiresAuth false keeps a 401 from this endpoint from calling RefreshAsync again, which
        // would recurse.
        var raw = await SendRawAsync(HttpMethod.Post, "auth/refresh", new RefreshRequest { RefreshToken = _refreshToken }, requiresAuth: false)
            .ConfigureAwait(false);
        if (!raw.Success || raw.Body is null)
        {
            return false;
        }

        var dto = TryDeserialize<AuthResponseDto>(raw.Body);
        // A response without an access token is a failure, so the existing tokens are kept rather
        // than overwritten.
        if (dto is null || string.IsNullOrEmpty(dto.AccessToken))
        {
            return false;
        }

        _accessToken = dto.AccessToken;
        // Replaced with whatever the response holds, even null, in which case the next
        // RefreshAsync returns false straight away.
        _refreshToken = dto.RefreshToken;
        return true;
    }

    public async Task<ApiResult<bool>> LogoutAsync()
    {
        // With no refresh token there is nothing to send, so logout reports success without a
        // request.
        if (string.IsNullOrEmpty(_refreshToken))
        {
            return ApiResult<bool>.Ok(true);
        }

        // The result is always Ok; its value says whether the server accepted the logout. The
        // stored tokens are left as they are here.
        var res = await SendAsync<object>(HttpMethod.Post, "auth/logout", new LogoutRequest { RefreshToken = _refreshToken }, expectNoContent: true)
            .ConfigureAwait(false);
        return ApiResult<bool>.Ok(res.Success);
    }

    public Task<ApiResult<NotesSyncResponse>> GetNotesSyncAsync(DateTimeOffset? since)
    {
        // The round-trip "o" format keeps fractional seconds and the offset, and escaping keeps
        // the offset's '+' and the ':' separators intact in the query; a null since omits the
        // parameter entirely.
        var query = since is null
            ? ""
            : "?since=" + Uri.EscapeDataString(since.Value.ToString("o", CultureInfo.InvariantCulture));
        return SendAsync<NotesSyncResponse>(HttpMethod.Get, "notes/sync" + query, null);
    }

    public Task<ApiResult<NoteDto>> CreateNoteAsync(NoteUpsertRequest note)
    {
        return SendAsync<NoteDto>(HttpMethod.Post, "notes", note);
    }

    public Task<ApiResult<NoteDto>> UpdateNoteAsync(string id, NoteUpsertRequest note)
    {
        // The id is escaped so an id containing '/' or other reserved characters stays a single
        // path segment.
        return SendAsync<NoteDto>(HttpMethod.Put, "notes/" + Uri.EscapeDataString(id), note);
    }

    public Task<ApiResult<NoteDto>> PatchNoteAsync(string id, NotePatchRequest patch)
    {
        return SendAsync<NoteDto>(HttpMethod.Patch, "notes/" + Uri.EscapeDataString(id), patch);
    }

    public Task<ApiResult<bool>> DeleteNoteAsync(string id)
    {
        return SendNoContentAsync(HttpMethod.Delete, "notes/" + Uri.EscapeDataString(id));
    }

    public Task<ApiResult<ChatSyncResponse>> GetChatSyncAsync(DateTimeOffset? since)
    {
        // Same timestamp encoding as GetNotesSyncAsync.
        var query = since is null
            ? ""
            : "?since=" + Uri.EscapeDataString(since.Value.ToString("o", CultureInfo.InvariantCulture));
        return SendAsync<ChatSyncResponse>(HttpMethod.Get, "chat/sync" + query, null);
    }

    public Task<ApiResult<PostChatMessageResponse>> PostChatMessageAsync(string content)
    {
        return SendAsync<PostChatMessageResponse>(
            HttpMethod.Post,
            "chat/messages",
            new PostChatMessageRequest { Content = content });
    }

    public Task<ApiResult<bool>> DeleteChatMessageAsync(string id)
    {
        return SendNoContentAsync(HttpMethod.Delete, "chat/messages/" + Uri.EscapeDataString(id));
    }

    public Task<ApiResult<bool>> ClearChatAsync()
    {
        // Same verb as DeleteChatMessageAsync but on the collection path, with no id.
        return SendNoContentAsync(HttpMethod.Delete, "chat/messages");
    }

    public Task<ApiResult<AiSettingsDto>> GetAiSettingsAsync()
    {
        return SendAsync<AiSettingsDto>(HttpMethod.Get, "settings/ai", null);
    }

    public Task<ApiResult<AiSettingsDto>> UpdateAiSettingsAsync(string? baseUrl, string? model, string? apiKey)
    {
        return SendAsync<AiSettingsDto>(
            HttpMethod.Put,
            "settings/ai",
            new UpdateAiSettingsRequest { BaseUrl = baseUrl, Model = model, ApiKey = apiKey });
    }

    public Task<ApiResult<AiSettingsDto>> DeleteAiKeyAsync()
    {
        // Unlike the other deletes, this one reads the updated settings from the response body.
        return SendAsync<AiSettingsDto>(HttpMethod.Delete, "settings/ai/key", null);
    }

    public Task<ApiResult<PreferencesDto>> GetPreferencesAsync()
    {
        return SendAsync<PreferencesDto>(HttpMethod.Get, "settings/preferences", null);
    }

    public Task<ApiResult<PreferencesDto>> UpdatePreferencesAsync(string? theme, bool? confirmBeforeDelete)
    {
        return SendAsync<PreferencesDto>(
            HttpMethod.Put,
            "settings/preferences",
            new UpdatePreferencesRequest { Theme = theme, ConfirmBeforeDelete = confirmBeforeDelete });
    }

    private async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        bool expectNoContent = false)
    {
        // Every call routed here needs a session, so a 401 runs the refresh-and-retry in
        // SendRawAsync.
        var raw = await SendRawAsync(method, path, body, requiresAuth: true).ConfigureAwait(false);
        if (!raw.Success)
        {
            return ApiResult<T>.Fail(raw.ErrorMessage ?? "Request failed.", raw.IsUnauthorized);
        }

        // An empty body counts as success with a default value, so a 204 for an expected DTO gives
        // Ok with null.
        if (expectNoContent || string.IsNullOrWhiteSpace(raw.Body))
        {
            return ApiResult<T>.Ok(default);
        }

        // A 2xx body that does not parse as T is reported as a failure with IsUnauthorized false.
        var value = TryDeserialize<T>(raw.Body!);
        if (value is null)
        {
            return ApiResult<T>.Fail("Unexpected response from server.", false);
        }

        return ApiResult<T>.Ok(value);
    }

    private async Task<ApiResult<bool>> SendNoContentAsync(HttpMethod method, string path)
    {
        // Any response body is ignored; only the status decides the result.
        var raw = await SendRawAsync(method, path, null, requiresAuth: true).ConfigureAwait(false);
        return raw.Success
            ? ApiResult<bool>.Ok(true)
            : ApiResult<bool>.Fail(raw.ErrorMessage ?? "Request failed.", raw.IsUnauthorized);
    }

    private async Task<RawResponse> SendRawAsync(
        HttpMethod method,
        string path,
        object? body,
        bool requiresAuth)
    {
        HttpResponseMessage? response = null;
        try
        {
            // A 401 on an authenticated call runs this sequence: refresh; if that fails, fire
            // Unauthorized and report Session expired; otherwise send once more, and a second 401
            // ends the same way. Only one retry is made, so repeated rejection cannot loop.
            response = await ExecuteOnceAsync(method, path, body, requiresAuth).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && requiresAuth)
            {
                var refreshed = await RefreshAsync().ConfigureAwait(false);
                if (!refreshed)
                {
                    RaiseUnauthorizedOnce();
                    return new RawResponse { Success = false, IsUnauthorized = true, ErrorMessage = "Session expired." };
                }

                // The first response is disposed before the variable is overwritten, because
                // finally disposes only the last one assigned.
                response.Dispose();
                response = await ExecuteOnceAsync(method, path, body, requiresAuth).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    RaiseUnauthorizedOnce();
                    return new RawResponse { Success = false, IsUnauthorized = true, ErrorMessage = "Session expired." };
                }
            }

            // The body is read on both outcomes so error messages can be taken from it.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new RawResponse { Success = false, ErrorMessage = DescribeError(response.StatusCode, text) };
            }

            return new RawResponse { Success = true, Body = text };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its Timeout this way, so any cancellation here is described as a
            // timeout.
            return new RawResponse { Success = false, ErrorMessage = "The request timed out. Check your connection and try again." };
        }
        catch (HttpRequestException ex)
        {
            return new RawResponse { Success = false, ErrorMessage = "Could not reach the server. (" + ex.Message + ")" };
        }
        catch (Exception ex)
        {
            // Catches anything else, such as a body that fails to serialize, so callers get a
            // result instead of an exception.
            return new RawResponse { Success = false, ErrorMessage = ex.Message };
        }
        finally
        {
            response?.Dispose();
        }
    }

    private async Task<HttpResponseMessage> ExecuteOnceAsync(HttpMethod method, string path, object? body, bool requiresAuth)
    {
        // A fresh request is built for each attempt because HttpClient will not send the same
        // HttpRequestMessage twice; the retry also picks up the refreshed access token.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOpts);
        }

        // With no token an authenticated request still goes out without a header, and the
        // resulting 401 then runs the refresh path.
        if (requiresAuth && !string.IsNullOrEmpty(_accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        return await _http.SendAsync(request).ConfigureAwait(false);
    }

    private void RaiseUnauthorizedOnce()
    {
        // The check and set share the lock so concurrent failing calls fire the event once; the
        // event is raised after the lock is released, so handlers run without holding it.
        lock (_unauthorizedGate)
        {
            if (_handlingUnauthorized)
            {
                return;
            }

            _handlingUnauthorized = true;
        }

        Unauthorized?.Invoke();
    }

    /// <summary>
    /// Call after a new session is established so a later failure can fire Unauthorized again.
    /// </summary>
    public void ResetUnauthorizedGate()
    {
        lock (_unauthorizedGate)
        {
            _handlingUnauthorized = false;
        }
    }

    private static T? TryDeserialize<T>(string json)
    {
        // Empty and malformed JSON both give default, which callers report as an unexpected
        // response.
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOpts);
        }
        catch
        {
            return default;
        }
    }

    private static string DescribeError(System.Net.HttpStatusCode status, string? body)
    {
        var message = TryExtractMessage(body);
        // Worked cases: a 401 whose body has message Bad token gives Bad token; a 429 or any
        // status from 500 up ignores the body; a 400 with no usable body gives Request failed
        // (400).
        return status switch
        {
            System.Net.HttpStatusCode.Unauthorized => message ?? "Incorrect email or password.",
            System.Net.HttpStatusCode.Conflict => message ?? "That email is already registered.",
            System.Net.HttpStatusCode.NotFound => message ?? "Not found.",
            System.Net.HttpStatusCode.TooManyRequests => "Too many attempts. Please wait a moment and try again.",
            _ when (int)status >= 500 => "The server had a problem. Please try again later.",
            _ => message ?? $"Request failed ({(int)status})."
        };
    }

    private static string? TryExtractMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // The first string property among message, error and title wins. A root that is not an
            // object makes TryGetProperty throw, and the catch turns that into null, as it does
            // for invalid JSON.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
            {
                return m.GetString();
            }

            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
            {
                return e.GetString();
            }

            if (doc.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
            {
                return t.GetString();
            }
        }
        catch
        {
            // ignored
        }

        return null;
    }

    /// <summary>
    /// IsUnauthorized is set only on the session-expired paths; a 401 on an unauthenticated call is
    /// an ordinary failure with the status-based message.
    /// </summary>
    private sealed class RawResponse
    {
        public bool Success { get; init; }
        public string? Body { get; init; }
        public bool IsUnauthorized { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
