namespace StickyNotes.Api;

/// <summary>
/// An empty variable counts as unset, so the hosted address applies.
/// </summary>
public static class ApiConfig
{
    /// <summary>The server's base address: <c>STICKYNOTES_API_URL</c> when set, else the hosted service.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("STICKYNOTES_API_URL") is { Length: > 0 } url ? url : "https://service.example/api/v1";
}
