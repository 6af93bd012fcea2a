namespace StickyNotes.Api;

public static class ApiConfig
{
    public const string BaseUrl = "https://service.example/api/v1";
}
