using System;
using System.Text.Json;
using System.Windows.Media;
using System.Xml;

namespace StickyNotes.Notes;

/// <summary>
/// A note keyed by a client-generated Guid string. `Id` starts as `local-<guid>` for
/// an unsynced note and is replaced by the server's id after the create sync
/// succeeds. Timestamps are UTC.
/// </summary>
public sealed class NoteModel
{
    /// <summary>
    /// The "local-" prefix marks an unsynced note and is what IsLocalOnly tests, so the two must
    /// stay in step.
    /// </summary>
    public string Id { get; set; } = $"local-{Guid.NewGuid()}";
    public string Text { get; set; } = "";
    public string ColorKey { get; set; } = NoteColors.DefaultKey;
    public double Left { get; set; } = 200;
    public double Top { get; set; } = 200;
    public double Width { get; set; } = 240;
    public double Height { get; set; } = 220;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Creation time (UTC). Local-only sort key; not part of the sync wire contract.</summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Server-assigned row version. Null for a note that hasn't been synced yet
    /// (PendingCreate) or for legacy data predating this column.
    /// </summary>
    public long? Version { get; set; }

    /// <summary>
    /// Every new note starts as PendingCreate. Delete drops such a note outright, and a debounced
    /// edit keeps it PendingCreate rather than PendingUpdate.
    /// </summary>
    public NoteSyncState SyncState { get; set; } = NoteSyncState.PendingCreate;

    /// <summary>Whether this note's window should be showing right now.</summary>
    public bool IsOpen { get; set; } = true;

    /// <summary>Whether this note's window is kept always-on-top even when the app deactivates. Local only.</summary>
    public bool IsPinned { get; set; }

    /// <summary>True for notes that never reached the server: still "local-<uuid>".</summary>
    public bool IsLocalOnly => Id.StartsWith("local-", StringComparison.Ordinal);
}

/// <summary>Note color palette, resolved per theme mode.</summary>
public static class NoteColors
{
    public const string DefaultKey = "Yellow";

    /// <summary>
    /// Accepts "#RRGGBB" or "#AARRGGBB". A malformed string throws from the static initializers,
    /// which makes the whole type unusable.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static readonly Color LightText = C("#3A3A3A");          // black-ish grey, not pure black

    private static readonly Color LightToolbar = C("#14000000");     // ~8% black
    /// <summary>
    /// Alpha 0x22 is 34/255, roughly 13% black.
    /// </summary>
    private static readonly Color LightDivider = C("#22000000");

    private static readonly Color DarkBody = C("#2B2B2B");
    private static readonly Color DarkBorder = C("#1F1F1F");
    private static readonly Color DarkText = C("#F5F5F5");
    private static readonly Color DarkToolbar = C("#262626");
    private static readonly Color DarkDivider = C("#3F3F3F");

    /// <summary>Builds one swatch's light/dark theme from its accent colors.</summary>
    private static NoteColorTheme Make(string lightHeader, string lightBody, string lightBorder,
                                       string darkHeader)
        => new(
            Light: new NoteColorVariant(
                HeaderColor: C(lightHeader),
                BodyColor: C(lightBody),
                BorderColor: C(lightBorder),
                TextColor: LightText,
                ToolbarColor: LightToolbar,
                DividerColor: LightDivider),
            Dark: new NoteColorVariant(
                HeaderColor: C(darkHeader),
                BodyColor: DarkBody,
                BorderColor: DarkBorder,
                TextColor: DarkText,
                ToolbarColor: DarkToolbar,
                DividerColor: DarkDivider));

    /// <summary>
    /// Lookups ignore case, so "yellow" finds the Yellow swatch. DefaultKey must stay in this
    /// table, or Resolve's fallback throws KeyNotFoundException.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, NoteColorTheme> Palette =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["Yellow"] = Make("#FFE66E", "#FDF4A1", "#E6D876", "#E6B800"),
        ["Orange"] = Make("#FFAF6E", "#FFD7A8", "#E6B87E", "#F28C33"),
        ["Green"] = Make("#9BD98A", "#C6E6C1", "#A3C99C", "#5FBF6E"),
        ["Blue"] = Make("#7FC8F0", "#B8DFF0", "#8FC3DB", "#3D9BD9"),
        ["Pink"] = Make("#F0A0C6", "#F5C4D8", "#DE9DBC", "#E667A0"),
        ["Purple"] = Make("#C5A3E8", "#D9C9EE", "#B99FD4", "#9B72D9"),
        ["Grey"] = Make("#C9C9C9", "#D6D6D6", "#B0B0B0", "#767676"),
    };

    /// <summary>
    /// Gives a fixed swatch order, which Dictionary enumeration does not promise. Keep it listing
    /// the same keys as Palette.
    /// </summary>
    public static readonly string[] OrderedKeys =
        ["Yellow", "Orange", "Green", "Blue", "Pink", "Purple", "Grey"];

    public static NoteColorVariant Resolve(string? key, NoteThemeMode mode)
    {
        // A null or unknown key, such as one from synced data, falls back to the default swatch
        // instead of throwing.
        NoteColorTheme theme = key is not null && Palette.TryGetValue(key, out NoteColorTheme? match)
            ? match
            : Palette[DefaultKey];
        // Any mode other than Dark resolves to the light variant.
        return mode == NoteThemeMode.Dark ? theme.Dark : theme.Light;
    }
}

/// <summary>Extracts a readable plain-text preview from stored note content.</summary>
public static class NoteContentHelper
{
    /// <summary>
    /// The property name is the wire format. Reads ignore case, so both "Xaml" and "xaml" are
    /// picked up.
    /// </summary>
    private sealed class Envelope
    {
        public string? Xaml { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns plain text from a stored 'content' value. Handles the JSON-envelope
    /// RichTextBox format ({ "Xaml": "..." }) — XAML text nodes/paragraph breaks — and
    /// falls back to the raw value for plain text.
    /// </summary>
    public static string ExtractPlainText(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";

        string? xaml = ReadXaml(raw);
        // Content that is not an envelope is returned verbatim, line breaks included.
        if (xaml is null) return raw;

        try
        {
            var sb = new System.Text.StringBuilder();
            // With DTDs prohibited, a DOCTYPE throws XmlException, and the catch below returns the
            // raw value.
            using var reader = XmlReader.Create(new System.IO.StringReader(xaml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Text:
                        sb.Append(reader.Value);
                        break;
                    // Paragraph and ListItem ends each add a newline. For example, paragraphs "a"
                    // and "b" give "a\nb\n", and TrimEnd turns that into "a\nb".
                    case XmlNodeType.EndElement when reader.Name == "Paragraph" || reader.Name == "ListItem":
                        sb.Append('\n');
                        break;
                }
            }
            return sb.ToString().TrimEnd();
        }
        catch (XmlException)
        {
            // Malformed XAML gives back the whole stored value, not just the XAML.
            return raw;
        }
    }

    /// <summary>The RichTextBox XAML inside a stored JSON envelope, or null when the value is plain text.</summary>
    public static string? ReadXaml(string raw)
    {
        Envelope? envelope = null;
        try
        {
            // Non-JSON text such as "hello" throws JsonException. A JSON object without Xaml
            // deserializes to an envelope whose Xaml is null.
            envelope = JsonSerializer.Deserialize<Envelope>(raw, JsonOpts);
        }
        catch (JsonException)
        {
            // Not JSON; treat as plain text.
        }

        // An empty Xaml is treated the same as no envelope at all.
        if (envelope is null || string.IsNullOrEmpty(envelope.Xaml)) return null;
        return envelope.Xaml;
    }

    /// <summary>Wraps RichTextBox XAML in the JSON envelope that is stored and synced.</summary>
    public static string WrapXaml(string xaml) => JsonSerializer.Serialize(new Envelope { Xaml = xaml });

    /// <summary>Up to maxLines non-empty, trimmed lines of the given plain text.</summary>
    public static string FirstLines(string plain, int maxLines = 4)
    {
        var lines = new System.Collections.Generic.List<string>();
        foreach (string line in plain.Split('\n'))
        {
            // Removes the '\r' of "\r\n" endings and surrounding whitespace. Lines that are blank
            // after trimming are skipped.
            string trimmed = line.TrimEnd('\r').Trim();
            if (trimmed.Length == 0) continue;
            lines.Add(trimmed);
            // The limit is checked after adding, so a maxLines of zero or less still yields one
            // line.
            if (lines.Count >= maxLines) break;
        }
        return string.Join("\n", lines);
    }
}
