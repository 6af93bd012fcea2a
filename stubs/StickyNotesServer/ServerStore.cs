// Stands in for the StickyNotes server: the accounts, tokens, notes, chat and settings it keeps, in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace StickyNotesServer;

/// <summary>A row that sync lists while it lives and, once deleted, by id.</summary>
internal interface ISynced
{
    string Id { get; }
    DateTimeOffset UpdatedAt { get; }
    DateTimeOffset? DeletedAt { get; }
}

internal sealed class Note : ISynced
{
    public string Id { get; init; } = NewId();
    public string Text { get; set; } = "";
    public string Color { get; set; } = "";
    public double? PositionX { get; set; }
    public double? PositionY { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
    [JsonIgnore] public DateTimeOffset? DeletedAt { get; set; }

    internal static string NewId() => Guid.NewGuid().ToString("N");
}

internal sealed class ChatEntry : ISynced
{
    public string Id { get; init; } = Note.NewId();
    public string Role { get; init; } = "";
    public string Content { get; init; } = "";
    public bool IsError { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    [JsonIgnore] public DateTimeOffset? DeletedAt { get; set; }
}

internal sealed class Account
{
    public string Id { get; } = Note.NewId();
    public string? Email { get; set; }
    public string? PasswordHash { get; set; }
    public bool IsGuest => Email is null;
    public Dictionary<string, Note> Notes { get; } = new();
    public Dictionary<string, ChatEntry> Chat { get; } = new();
    public string? AiBaseUrl { get; set; }
    public string? AiModel { get; set; }
    public string? AiApiKey { get; set; }
    public string? Theme { get; set; }
    public bool? ConfirmBeforeDelete { get; set; }
}

/// <summary>All state; callers hold its lock for every read and change.</summary>
internal sealed class ServerStore
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);

    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, (Account Account, DateTimeOffset ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, Account> _refreshTokens = new();
    private DateTimeOffset _lastTick;

    /// <summary>A strictly increasing clock, so no change shares a stamp with a sync's serverTime.</summary>
    public DateTimeOffset Tick()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        _lastTick = now > _lastTick ? now : _lastTick.AddTicks(1);
        return _lastTick;
    }

    public Account NewAccount()
    {
        var account = new Account();
        _accounts.Add(account);
        return account;
    }

    public Account? FindByEmail(string email) =>
        _accounts.Find(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    /// <summary>Issues a new token pair: the auth response every sign-in and refresh answers with.</summary>
    public object IssueTokens(Account account)
    {
        string access = NewToken();
        string refresh = NewToken();
        DateTimeOffset expiresAt = DateTimeOffset.UtcNow + AccessTokenLifetime;
        _accessTokens[access] = (account, expiresAt);
        _refreshTokens[refresh] = account;
        return new
        {
            UserId = account.Id,
            account.Email,
            AccessToken = access,
            RefreshToken = refresh,
            ExpiresAt = expiresAt,
            account.IsGuest,
        };
    }

    /// <summary>Takes a refresh token out of use; the account it belonged to, or null when it was unknown or used.</summary>
    public Account? RevokeRefreshToken(string? refreshToken) =>
        refreshToken is not null && _refreshTokens.Remove(refreshToken, out Account? account) ? account : null;

    /// <summary>The account behind a live "Bearer" header, or null.</summary>
    public Account? Authenticate(string? authorization)
    {
        const string prefix = "Bearer ";
        if (authorization is null || !authorization.StartsWith(prefix, StringComparison.Ordinal)) return null;
        return _accessTokens.TryGetValue(authorization[prefix.Length..], out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow
            ? entry.Account
            : null;
    }

    /// <summary>Rows changed after <paramref name="since"/> (live ones) and ids deleted after it, up to a fresh serverTime.</summary>
    public object Sync<T>(IEnumerable<T> rows, DateTimeOffset? since) where T : ISynced
    {
        DateTimeOffset from = since ?? DateTimeOffset.MinValue;
        return new
        {
            Upserts = rows.Where(r => r.DeletedAt is null && r.UpdatedAt > from).ToList(),
            DeletedIds = rows.Where(r => r.DeletedAt > from).Select(r => r.Id).ToList(),
            ServerTime = Tick(),
        };
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
