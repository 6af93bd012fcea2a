// Stands in for the StickyNotes server: the routes under /api/v1 that the client calls, doing the work in memory.
// The AI provider behind chat is not rebuilt: its reply is a plain stand-in made from the user's text.
using System.Text.RegularExpressions;

namespace StickyNotesServer;

internal sealed record Credentials(string? Email, string? Password);
internal sealed record TokenBody(string? RefreshToken);
internal sealed record NoteBody(string? Text, string? Color, double? PositionX, double? PositionY, double? Width, double? Height);
internal sealed record ChatBody(string? Content);
internal sealed record AiBody(string? BaseUrl, string? Model, string? ApiKey);
internal sealed record PreferencesBody(string? Theme, bool? ConfirmBeforeDelete);

/// <summary>Builds the stand-in server; <c>--urls</c> in the arguments sets where it listens.</summary>
public static class StubServer
{
    private static readonly string[] Themes = ["Light", "Dark", "System"];

    /// <summary>The server with every route mapped, not yet started.</summary>
    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateSlimBuilder(args).Build();
        var store = new ServerStore();
        RouteGroupBuilder api = app.MapGroup("/api/v1");

        api.MapPost("/auth/register", (Credentials body) =>
        {
            lock (store)
            {
                if (CheckCredentials(store, body) is { } refused) return refused;
                Account account = store.NewAccount();
                account.Email = body.Email;
                account.PasswordHash = ServerStore.Hash(body.Password!);
                return Results.Ok(store.IssueTokens(account));
            }
        });

        api.MapPost("/auth/login", (Credentials body) =>
        {
            lock (store)
            {
                Account? account = body.Email is null ? null : store.FindByEmail(body.Email);
                if (account is null || account.PasswordHash != ServerStore.Hash(body.Password ?? ""))
                    return Error(401, "Incorrect email or password.");
                return Results.Ok(store.IssueTokens(account));
            }
        });

        api.MapPost("/auth/guest", () =>
        {
            lock (store) return Results.Ok(store.IssueTokens(store.NewAccount()));
        });

        api.MapPost("/auth/refresh", (TokenBody body) =>
        {
            lock (store)
            {
                Account? account = store.RevokeRefreshToken(body.RefreshToken);
                return account is null ? Error(401, "Session expired.") : Results.Ok(store.IssueTokens(account));
            }
        });

        api.MapPost("/auth/logout", (TokenBody body) =>
        {
            lock (store) store.RevokeRefreshToken(body.RefreshToken);
            return Results.NoContent();
        });

        // Every route below needs a live access token and sees only its own account.
        RouteGroupBuilder my = api.MapGroup("");
        my.AddEndpointFilter(async (context, next) =>
        {
            Account? account;
            lock (store) account = store.Authenticate(context.HttpContext.Request.Headers.Authorization);
            if (account is null) return Error(401, "Session expired.");
            context.HttpContext.Items[typeof(Account)] = account;
            return await next(context);
        });

        my.MapPost("/auth/claim", (HttpContext http, Credentials body) =>
        {
            lock (store)
            {
                Account account = Me(http);
                if (!account.IsGuest) return Error(400, "This account already has an email.");
                if (CheckCredentials(store, body) is { } refused) return refused;
                account.Email = body.Email;
                account.PasswordHash = ServerStore.Hash(body.Password!);
                return Results.Ok(new { account.Email, UserId = account.Id, account.IsGuest });
            }
        });

        my.MapGet("/notes/sync", (HttpContext http, DateTimeOffset? since) =>
        {
            lock (store) return Results.Ok(store.Sync(Me(http).Notes.Values, since));
        });

        my.MapPost("/notes", (HttpContext http, NoteBody body) =>
        {
            lock (store)
            {
                var note = new Note();
                Me(http).Notes[note.Id] = note;
                return Apply(note, body, store, replace: false);
            }
        });

        my.MapPut("/notes/{id}", (HttpContext http, string id, NoteBody body) => ChangeNote(http, store, id,
            note => Apply(note, body, store, replace: true)));

        my.MapPatch("/notes/{id}", (HttpContext http, string id, NoteBody body) => ChangeNote(http, store, id,
            note => Apply(note, body, store, replace: false)));

        my.MapDelete("/notes/{id}", (HttpContext http, string id) => ChangeNote(http, store, id, note =>
        {
            note.DeletedAt = store.Tick();
            return Results.NoContent();
        }));

        my.MapGet("/chat/sync", (HttpContext http, DateTimeOffset? since) =>
        {
            lock (store) return Results.Ok(store.Sync(Me(http).Chat.Values, since));
        });

        my.MapPost("/chat/messages", (HttpContext http, ChatBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Content)) return Error(400, "Type a message first.");
            lock (store)
            {
                Account account = Me(http);
                ChatEntry user = AddChat(account, store, "user", body.Content, isError: false);
                ChatEntry reply = account.AiApiKey is null
                    ? AddChat(account, store, "assistant", "No AI provider key is set. Add an API key in Settings to chat.", isError: true)
                    : AddChat(account, store, "assistant", $"[{account.AiModel ?? "default model"}] You said: {body.Content}", isError: false);
                return Results.Ok(new { UserMessage = user, AssistantMessage = reply });
            }
        });

        my.MapDelete("/chat/messages/{id}", (HttpContext http, string id) =>
        {
            lock (store)
            {
                if (!Me(http).Chat.TryGetValue(id, out ChatEntry? entry) || entry.DeletedAt is not null)
                    return Error(404, "Message not found.");
                entry.DeletedAt = store.Tick();
                return Results.NoContent();
            }
        });

        my.MapDelete("/chat/messages", (HttpContext http) =>
        {
            lock (store)
            {
                foreach (ChatEntry entry in Me(http).Chat.Values.Where(e => e.DeletedAt is null))
                    entry.DeletedAt = store.Tick();
                return Results.NoContent();
            }
        });

        my.MapGet("/settings/ai", (HttpContext http) =>
        {
            lock (store) return Results.Ok(AiSettings(Me(http)));
        });

        my.MapPut("/settings/ai", (HttpContext http, AiBody body) =>
        {
            lock (store)
            {
                Account account = Me(http);
                account.AiBaseUrl = body.BaseUrl;
                account.AiModel = body.Model;
                account.AiApiKey = body.ApiKey ?? account.AiApiKey;
                return Results.Ok(AiSettings(account));
            }
        });

        my.MapDelete("/settings/ai/key", (HttpContext http) =>
        {
            lock (store)
            {
                Account account = Me(http);
                account.AiApiKey = null;
                return Results.Ok(AiSettings(account));
            }
        });

        my.MapGet("/settings/preferences", (HttpContext http) =>
        {
            lock (store) return Results.Ok(Preferences(Me(http)));
        });

        my.MapPut("/settings/preferences", (HttpContext http, PreferencesBody body) =>
        {
            if (body.Theme is not null && !Themes.Contains(body.Theme)) return Error(400, "Theme must be Light, Dark or System.");
            lock (store)
            {
                Account account = Me(http);
                account.Theme = body.Theme ?? account.Theme;
                account.ConfirmBeforeDelete = body.ConfirmBeforeDelete ?? account.ConfirmBeforeDelete;
                return Results.Ok(Preferences(account));
            }
        });

        return app;
    }

    private static Account Me(HttpContext http) => (Account)http.Items[typeof(Account)]!;

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    /// <summary>The register/claim rules: a real email, a password of 8 or more, an email nobody has.</summary>
    private static IResult? CheckCredentials(ServerStore store, Credentials body)
    {
        if (body.Email is null || !Regex.IsMatch(body.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return Error(400, "Enter a valid email address.");
        if (body.Password is null || body.Password.Length < 8)
            return Error(400, "Password must be at least 8 characters.");
        if (store.FindByEmail(body.Email) is not null)
            return Error(409, "That email is already registered.");
        return null;
    }

    /// <summary>Runs <paramref name="change"/> on a live note of the caller's, or answers 404.</summary>
    private static IResult ChangeNote(HttpContext http, ServerStore store, string id, Func<Note, IResult> change)
    {
        lock (store)
        {
            return Me(http).Notes.TryGetValue(id, out Note? note) && note.DeletedAt is null
                ? change(note)
                : Error(404, "Note not found.");
        }
    }

    /// <summary>Sets the fields that are sent (after clearing all of them when <paramref name="replace"/>), then stamps a new version.</summary>
    private static IResult Apply(Note note, NoteBody body, ServerStore store, bool replace)
    {
        if (replace)
        {
            note.Text = note.Color = "";
            note.PositionX = note.PositionY = note.Width = note.Height = null;
        }
        note.Text = body.Text ?? note.Text;
        note.Color = body.Color ?? note.Color;
        note.PositionX = body.PositionX ?? note.PositionX;
        note.PositionY = body.PositionY ?? note.PositionY;
        note.Width = body.Width ?? note.Width;
        note.Height = body.Height ?? note.Height;
        note.Version++;
        note.UpdatedAt = store.Tick();
        return Results.Ok(note);
    }

    private static ChatEntry AddChat(Account account, ServerStore store, string role, string content, bool isError)
    {
        DateTimeOffset now = store.Tick();
        var entry = new ChatEntry { Role = role, Content = content, IsError = isError, CreatedAt = now, UpdatedAt = now };
        account.Chat[entry.Id] = entry;
        return entry;
    }

    private static object AiSettings(Account account) => new
    {
        BaseUrl = account.AiBaseUrl,
        Model = account.AiModel,
        ApiKeyMasked = account.AiApiKey is null ? null : "****" + account.AiApiKey[Math.Max(0, account.AiApiKey.Length - 4)..],
        HasApiKey = account.AiApiKey is not null,
    };

    private static object Preferences(Account account) => new { account.Theme, account.ConfirmBeforeDelete };
}
