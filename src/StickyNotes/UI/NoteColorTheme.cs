using System.Windows.Media;

namespace StickyNotes.Notes;

/// <summary>
/// A set of colours for one variant of a sticky note.
/// </summary>
public sealed record NoteColorVariant(
    Color Header,
    Color Body,
    Color Border,
    Color Text,
    Color Toolbar,
    Color Divider
);

public sealed record NoteColorTheme(NoteColorVariant Light, NoteColorVariant Dark);
