/*
 * Settings that SettingsStore saves to and loads from JSON. A property missing from the file keeps
 * the default set here.
 */
namespace StickyNotes.Settings;

public sealed class AppSettings
{
    public bool StartWithWindows { get; set; }

    public string? NoteTheme { get; set; }
    /// <summary>
    /// Load uses this to choose NoteTheme when the file has none.
    /// </summary>
    public bool DarkNotes { get; set; }

    public string? AiBaseUrl { get; set; }
    public string? AiModel { get; set; }
    public string? AiApiKeyMasked { get; set; }
    public bool AiHasApiKey { get; set; }

    public double ChatLeft { get; set; } = 260;
    public double ChatTop { get; set; } = 160;
    public double ChatWidth { get; set; } = 420;
    public double ChatHeight { get; set; } = 560;

    public double ListLeft { get; set; } = 120;
    public double ListTop { get; set; } = 120;
    public double ListWidth { get; set; } = 340;
    public double ListHeight { get; set; } = 540;

    public bool ConfirmBeforeDelete { get; set; } = true;
}
