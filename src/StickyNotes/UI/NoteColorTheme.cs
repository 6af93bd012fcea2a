using System.Windows.Media;

namespace StickyNotes.Notes;

/// <summary>
/// A set of colours for one variant of a sticky note.
/// </summary>
public sealed record NoteColorVariant(
    Color HeaderColor,
    Color BodyColor,
    Color BorderColor,
    Color TextColor,
    Color ToolbarColor,
    Color DividerColor
);

/// <summary>
/// Holds the light and dark variants of one note colour.
/// </summary>
public sealed record NoteColorTheme(NoteColorVariant Light, NoteColorVariant Dark);
