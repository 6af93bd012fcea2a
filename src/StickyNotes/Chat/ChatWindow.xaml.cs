/*
 * Shows the chat transcript as bubbles and sends new messages through the API client. The
 * constructor restores saved bounds and fills the list from ChatHistoryStore. SendAsync shows the
 * user's bubble at once, posts the text, then reloads the cache, appends the outcome and saves it.
 * RefreshFromSync replaces the list with a given set of messages, and each move or resize writes
 * the bounds to SettingsStore.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StickyNotes.Api;
using StickyNotes.Settings;

namespace StickyNotes.Chat;

public sealed class ChatBubbleViewModel
{
    public string Content { get; init; } = "";
    public string TimeLabel { get; init; } = "";
    public HorizontalAlignment Alignment { get; init; }
    public Brush Background { get; init; } = Brushes.Transparent;
    public Brush Foreground { get; init; } = Brushes.White;

    public static ChatBubbleViewModel From(ChatMessage m)
    {
        // Roles are matched as exact strings: "user" is drawn on the right in the accent color,
        // "system-error" or any IsError message gets red styling, and every other role becomes a
        // left-aligned assistant bubble.
        var isUser = m.Role == "user";
        var isError = m.Role == "system-error" || m.IsError;

        var bg = isError
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3D2020")!)
            : isUser
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7C5CFF")!)
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#242A3D")!);

        return new ChatBubbleViewModel
        {
            Content = m.Content,
            TimeLabel = m.TimestampUtc.ToLocalTime().ToString("t"),
            Alignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = bg,
            Foreground = isError
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8A8A")!)
                : Brushes.White,
        };
    }
}

public partial class ChatWindow : Window
{
    private readonly AppSettings _settings;
    private readonly StickyNotesApiClient _api;
    private readonly ObservableCollection<ChatBubbleViewModel> _bubbles = new();
    /// <summary>
    /// Set for the whole of SendAsync, so Enter and the Send button cannot start a second post
    /// while one is awaiting.
    /// </summary>
    private bool _sending;

    public ChatWindow(AppSettings settings, StickyNotesApiClient api)
    {
        InitializeComponent();

        _settings = settings;
        _api = api;

        MessagesList.ItemsSource = _bubbles;
        // A stored size of zero or less keeps the size from the XAML; the position is applied as
        // stored.
        Width = _settings.ChatWidth > 0 ? _settings.ChatWidth : Width;
        Height = _settings.ChatHeight > 0 ? _settings.ChatHeight : Height;
        Left = _settings.ChatLeft;
        Top = _settings.ChatTop;

        LoadHistory();

        LocationChanged += (_, _) => SaveBounds();
        SizeChanged += (_, _) => SaveBounds();
    }

    private void LoadHistory()
    {
        var cache = ChatHistoryStore.Load();
        _bubbles.Clear();
        foreach (var m in cache.Messages.OrderBy(m => m.TimestampUtc))
            _bubbles.Add(ChatBubbleViewModel.From(m));
        ScrollToBottom();
    }

    public void RefreshFromSync(List<ChatMessage> messages)
    {
        // Dispatcher.Invoke lets a background sync thread call this method; the list is rebuilt on
        // the UI thread while the caller waits.
        Dispatcher.Invoke(() =>
        {
            _bubbles.Clear();
            foreach (var m in messages.OrderBy(m => m.TimestampUtc))
                _bubbles.Add(ChatBubbleViewModel.From(m));
            ScrollToBottom();
        });
    }

    private void SaveBounds()
    {
        // Skipping the maximized and minimized states keeps the stored bounds those of the normal
        // window, so a reopen does not start at the maximized size.
        if (WindowState != WindowState.Normal) return;
        _settings.ChatLeft = Left;
        _settings.ChatTop = Top;
        _settings.ChatWidth = Width;
        _settings.ChatHeight = Height;
        SettingsStore.Save(_settings);
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends the message and is marked handled; Shift+Enter is left to the input
        // box.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            _ = SendAsync();
        }
    }

    private void SendButton_Click(object sender, RoutedEventArgs e) => _ = SendAsync();

    private async Task SendAsync()
    {
        if (_sending) return;
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;

        _sending = true;
        InputBox.IsEnabled = false;
        SendButton.IsEnabled = false;
        TypingIndicator.Visibility = Visibility.Visible;

        // This message is shown before the request completes and has no server Id yet. On success,
        // the same object gets the server Id, times and Synced state before it is cached.
        var localUserMessage = new ChatMessage
        {
            Role = "user",
            Content = text,
            SyncState = ChatSyncState.PendingCreate,
        };
        _bubbles.Add(ChatBubbleViewModel.From(localUserMessage));
        InputBox.Clear();
        ScrollToBottom();

        try
        {
            var result = await _api.PostChatMessageAsync(text);
            // The cache is read after the await, so anything written to disk while the request was
            // in flight is kept when this save replaces the file.
            var cache = ChatHistoryStore.Load();

            if (!result.Success || result.Data is null)
            {
                var err = new ChatMessage
                {
                    Role = "system-error",
                    Content = result.ErrorMessage ?? "Could not send. Please try again.",
                };
                _bubbles.Add(ChatBubbleViewModel.From(err));
                // The user message is cached as PendingCreate, so LoadHistory shows it again
                // later; the error bubble is only displayed, not stored.
                cache.Messages.Add(localUserMessage);
                ChatHistoryStore.SaveAll(cache);
            }
            else
            {
                localUserMessage.Id = result.Data.UserMessage.Id;
                localUserMessage.SyncState = ChatSyncState.Synced;
                localUserMessage.UpdatedAt = result.Data.UserMessage.UpdatedAt;
                localUserMessage.TimestampUtc = result.Data.UserMessage.CreatedAt;

                var reply = new ChatMessage
                {
                    Id = result.Data.AssistantMessage.Id,
                    Role = result.Data.AssistantMessage.Role,
                    Content = result.Data.AssistantMessage.Content,
                    IsError = result.Data.AssistantMessage.IsError,
                    TimestampUtc = result.Data.AssistantMessage.CreatedAt,
                    UpdatedAt = result.Data.AssistantMessage.UpdatedAt,
                    SyncState = ChatSyncState.Synced,
                };

                cache.Messages.Add(localUserMessage);
                cache.Messages.Add(reply);
                ChatHistoryStore.SaveAll(cache);

                _bubbles.Add(ChatBubbleViewModel.From(reply));
            }
        }
        finally
        {
            // Runs even if the post throws, so the input is re-enabled and _sending reset; the
            // exception still ends up in the discarded task.
            ScrollToBottom();
            InputBox.IsEnabled = true;
            SendButton.IsEnabled = true;
            TypingIndicator.Visibility = Visibility.Collapsed;
            _sending = false;
            InputBox.Focus();
        }
    }

    private void ScrollToBottom() => MessagesScroll.ScrollToEnd();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the left button is no longer pressed when it runs; that case is
        // ignored.
        try { DragMove(); } catch { }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        SaveBounds();
        // Hiding instead of closing keeps this instance and its bubbles, so the same window can be
        // shown again.
        Hide();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        SaveBounds();
        base.OnClosing(e);
    }
}
