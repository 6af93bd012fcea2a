using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using StickyNotes.Settings;

namespace StickyNotes.Notes;

/// <summary>
/// One borderless sticky note. Local edits update the shared <see cref="NoteModel"/> and go
/// to NotesManager through onChanged; the ApplyRemote… methods show the server's values.
/// The note's id is read at each call: NotesManager swaps it once the note has synced.
/// </summary>
public partial class NoteWindow : Window
{
    private readonly NoteModel _note;
    private readonly Action<NoteModel> _onChanged;
    private readonly Action<string> _onRequestHide;
    private readonly Action<string> _onRequestDelete;
    private readonly Action<Point?> _onRequestNew;
    private readonly Action<string, bool> _onPinnedChanged;
    private bool _applyingRemote;
    private bool _hideOnClose = true;

    public NoteWindow(
        NoteModel note,
        Action<NoteModel> onChanged,
        Action<string> onRequestHide,
        Action<string> onRequestDelete,
        Action<Point?> onRequestNew,
        Action<string, bool> onPinnedChanged)
    {
        InitializeComponent();
        _note = note;
        _onChanged = onChanged;
        _onRequestHide = onRequestHide;
        _onRequestDelete = onRequestDelete;
        _onRequestNew = onRequestNew;
        _onPinnedChanged = onPinnedChanged;

        ApplyRemoteBounds(note.Left, note.Top, note.Width, note.Height);
        Topmost = note.IsPinned;
        LoadText(note.Text);
        ApplyColors();

        Body.TextChanged += Body_TextChanged;
        LocationChanged += (_, _) => OnBoundsChanged();
        SizeChanged += (_, _) => OnBoundsChanged();
        NoteThemeManager.Changed += ApplyColors;
    }

    /// <summary>Shows text that came from the server, without reporting it as an edit.</summary>
    public void ApplyRemoteText(string text)
    {
        _applyingRemote = true;
        LoadText(text);
        _applyingRemote = false;
    }

    /// <summary>Moves and sizes the window to the server's values, without reporting an edit.</summary>
    public void ApplyRemoteBounds(double left, double top, double width, double height)
    {
        _applyingRemote = true;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        _applyingRemote = false;
    }

    /// <summary>Shows the server's colour, without reporting an edit.</summary>
    public void ApplyRemoteColor(string colorKey)
    {
        _note.ColorKey = colorKey;
        ApplyColors();
    }

    /// <summary>Closes the window without asking NotesManager to hide the note (it has already dropped it).</summary>
    public void CloseWithoutDeleting()
    {
        _hideOnClose = false;
        Close();
    }

    /// <summary>Plain text is shown as it is; the stored envelope is loaded as rich text.</summary>
    private void LoadText(string text)
    {
        var range = new TextRange(Body.Document.ContentStart, Body.Document.ContentEnd);
        string? xaml = NoteContentHelper.ReadXaml(text);
        if (xaml is null)
        {
            range.Text = text;
            return;
        }
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xaml));
        range.Load(stream, DataFormats.Xaml);
    }

    private void Body_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_applyingRemote) return;
        var range = new TextRange(Body.Document.ContentStart, Body.Document.ContentEnd);
        using var stream = new MemoryStream();
        range.Save(stream, DataFormats.Xaml);
        _note.Text = NoteContentHelper.WrapXaml(Encoding.UTF8.GetString(stream.ToArray()));
        _onChanged(_note);
    }

    /// <summary>Reports a move or resize; showing the model's own bounds (at start or from the server) is not one.</summary>
    private void OnBoundsChanged()
    {
        if (_applyingRemote || WindowState != WindowState.Normal) return;
        if (Left == _note.Left && Top == _note.Top && Width == _note.Width && Height == _note.Height) return;
        _note.Left = Left;
        _note.Top = Top;
        _note.Width = Width;
        _note.Height = Height;
        _onChanged(_note);
    }

    private void ApplyColors()
    {
        NoteColorVariant colors = NoteColors.Resolve(_note.ColorKey, NoteThemeManager.Mode);
        NoteBorder.Background = new SolidColorBrush(colors.BodyColor);
        NoteBorder.BorderBrush = new SolidColorBrush(colors.BorderColor);
        TopStrip.BorderBrush = new SolidColorBrush(colors.HeaderColor);
        TopStrip.Background = new SolidColorBrush(colors.ToolbarColor);
        Divider.Background = new SolidColorBrush(colors.DividerColor);
        var text = new SolidColorBrush(colors.TextColor);
        Body.Foreground = Body.CaretBrush = NewBtn.Foreground = MenuBtn.Foreground = CloseBtn.Foreground = text;
    }

    private void SetColor(string colorKey)
    {
        _note.ColorKey = colorKey;
        ApplyColors();
        _onChanged(_note);
    }

    private void RequestDelete()
    {
        if (SettingsStore.Load().ConfirmBeforeDelete &&
            MessageBox.Show(this, "Delete this note?", "Sticky Notes", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
        {
            return;
        }
        _onRequestDelete(_note.Id);
    }

    private void TopStrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try { DragMove(); } catch { }
    }

    private void NewBtn_Click(object sender, RoutedEventArgs e) => _onRequestNew(new Point(Left + 26, Top + 26));

    private void MenuBtn_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MenuBtn, Placement = PlacementMode.Bottom };
        foreach (string key in NoteColors.OrderedKeys)
        {
            var colorItem = new MenuItem { Header = key };
            colorItem.Click += (_, _) => SetColor(key);
            menu.Items.Add(colorItem);
        }
        menu.Items.Add(new Separator());

        var pinItem = new MenuItem { Header = "Keep on top", IsCheckable = true, IsChecked = _note.IsPinned };
        pinItem.Click += (_, _) =>
        {
            Topmost = pinItem.IsChecked;
            _onPinnedChanged(_note.Id, pinItem.IsChecked);
        };
        menu.Items.Add(pinItem);

        var deleteItem = new MenuItem { Header = "Delete" };
        deleteItem.Click += (_, _) => RequestDelete();
        menu.Items.Add(deleteItem);
        menu.IsOpen = true;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        NoteThemeManager.Changed -= ApplyColors;
        base.OnClosed(e);
        if (_hideOnClose) _onRequestHide(_note.Id);
    }
}
