namespace StickyNotes.Api;

/// <summary>Outcome of one authenticated call: the decoded body, or the message to show.</summary>
public sealed class ApiResult<T>
{
    /// <summary>True when the server answered with a success status.</summary>
    public bool Success { get; init; }

    /// <summary>The decoded body; default for an empty (204) answer.</summary>
    public T? Data { get; init; }

    /// <summary>What to show the user when the call failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>True when the session could not be restored by a refresh.</summary>
    public bool IsUnauthorized { get; init; }

    /// <summary>A successful result carrying <paramref name="data"/>.</summary>
    public static ApiResult<T> Ok(T? data) => new() { Success = true, Data = data };

    /// <summary>A failed result with the message to show.</summary>
    public static ApiResult<T> Fail(string message, bool isUnauthorized) =>
        new() { ErrorMessage = message, IsUnauthorized = isUnauthorized };
}

/// <summary>Outcome of a sign-in, registration or guest start.</summary>
public sealed class AuthResult
{
    /// <summary>True when the server issued tokens.</summary>
    public bool Success { get; init; }

    /// <summary>What to show the user when it failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>The account's server id.</summary>
    public string UserId { get; init; } = "";

    /// <summary>The account's email; null for a guest.</summary>
    public string? Email { get; init; }

    /// <summary>Bearer token for the calls that need one.</summary>
    public string AccessToken { get; init; } = "";

    /// <summary>Token that buys the next access token.</summary>
    public string RefreshToken { get; init; } = "";

    /// <summary>When the access token stops working.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>True for an account without an email yet.</summary>
    public bool IsGuest { get; init; }

    /// <summary>A successful sign-in.</summary>
    public static AuthResult Ok(string userId, string? email, string accessToken, string refreshToken,
        DateTimeOffset? expiresAt, bool isGuest) => new()
    {
        Success = true,
        UserId = userId,
        Email = email,
        AccessToken = accessToken,
        RefreshToken = refreshToken,
        ExpiresAt = expiresAt,
        IsGuest = isGuest,
    };

    /// <summary>A failed sign-in with the message to show.</summary>
    public static AuthResult Fail(string message) => new() { ErrorMessage = message };
}

/// <summary>The server's answer to register, login, guest and refresh.</summary>
public sealed class AuthResponseDto
{
    public string UserId { get; set; } = "";
    public string? Email { get; set; }
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Nullable, so an answer that has no expiry gives null rather than a default date.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool IsGuest { get; set; }
}

/// <summary>The server's answer when a guest claims an account.</summary>
public sealed class ClaimAccountResponseDto
{
    /// <summary>
    /// SettingsWindow passes this to AccountClaimed, which gets the email as the server stored it.
    /// </summary>
    public string Email { get; set; } = "";
}

/// <summary>Body of auth/register.</summary>
public sealed class RegisterRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Body of auth/login.</summary>
public sealed class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Body of auth/claim.</summary>
public sealed class ClaimAccountRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Body of auth/refresh.</summary>
public sealed class RefreshRequest
{
    public string RefreshToken { get; set; } = "";
}

/// <summary>Body of auth/logout.</summary>
public sealed class LogoutRequest
{
    public string RefreshToken { get; set; } = "";
}

/// <summary>A whole note, for POST and PUT.</summary>
public sealed record NoteUpsertRequest
{
    /// <summary>
    /// A record, so two requests are equal when all six fields are equal.
    /// </summary>
    public string Text { get; set; } = "";
    public string Color { get; set; } = "";
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>A partial note update: only the fields that are set change.</summary>
public sealed class NotePatchRequest
{
    /// <summary>
    /// Use null, not 0 or "", to leave a field as it is, because 0 and "" are real values here.
    /// </summary>
    public string? Text { get; set; }
    public string? Color { get; set; }
    public double? PositionX { get; set; }
    public double? PositionY { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
}

/// <summary>Body of chat/messages.</summary>
public sealed class PostChatMessageRequest
{
    public string Content { get; set; } = "";
}

/// <summary>Body of PUT settings/ai; a null key keeps the saved one.</summary>
public sealed class UpdateAiSettingsRequest
{
    /// <summary>
    /// SettingsWindow sends null for BaseUrl and Model when their boxes are blank, and null for
    /// ApiKey when the key box is empty.
    /// </summary>
    public string? BaseUrl { get; set; }
    public string? Model { get; set; }
    public string? ApiKey { get; set; }
}

/// <summary>Body of PUT settings/preferences; null fields stay as they are.</summary>
public sealed class UpdatePreferencesRequest
{
    /// <summary>
    /// SettingsWindow only sends "Light", "Dark" or "System" here.
    /// </summary>
    public string? Theme { get; set; }
    public bool? ConfirmBeforeDelete { get; set; }
}

/// <summary>A note as the server keeps it.</summary>
public sealed class NoteDto
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Color { get; set; } = "";
    /// <summary>
    /// A note can come back without a position or size, so readers need their own fallback for each
    /// of these four.
    /// </summary>
    public double? PositionX { get; set; }
    public double? PositionY { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long? Version { get; set; }
}

/// <summary>Notes changed and deleted since the cursor, and the next cursor.</summary>
public sealed class NotesSyncResponse
{
    /// <summary>
    /// These start as empty lists, so an answer that leaves them out gives empty lists, not null.
    /// </summary>
    public List<NoteDto> Upserts { get; set; } = new();
    public List<string> DeletedIds { get; set; } = new();
    /// <summary>
    /// Send this back as the next cursor instead of a local time, so clock differences between
    /// client and server don't skip or repeat changes.
    /// </summary>
    public DateTimeOffset ServerTime { get; set; }
}

/// <summary>A chat message as the server keeps it.</summary>
public sealed class ChatMessageDto
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Chat messages changed and deleted since the cursor, and the next cursor.</summary>
public sealed class ChatSyncResponse
{
    public List<ChatMessageDto> Upserts { get; set; } = new();
    public List<string> DeletedIds { get; set; } = new();
    public DateTimeOffset ServerTime { get; set; }
}

/// <summary>The stored user message and the assistant's reply.</summary>
public sealed class PostChatMessageResponse
{
    /// <summary>
    /// These default to empty messages, so they are never null when the body leaves them out.
    /// </summary>
    public ChatMessageDto UserMessage { get; set; } = new();
    public ChatMessageDto AssistantMessage { get; set; } = new();
}

/// <summary>The account's AI provider settings; the key only ever comes back masked.</summary>
public sealed class AiSettingsDto
{
    public string? BaseUrl { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// This can be null while HasApiKey is true; SettingsWindow then shows "key set". HasApiKey
    /// alone decides whether a key exists.
    /// </summary>
    public string? ApiKeyMasked { get; set; }
    public bool HasApiKey { get; set; }
}

/// <summary>The account's note preferences.</summary>
public sealed class PreferencesDto
{
    public string? Theme { get; set; }
    /// <summary>
    /// Null means the server holds no value, and SettingsWindow then keeps the local setting.
    /// </summary>
    public bool? ConfirmBeforeDelete { get; set; }
}
