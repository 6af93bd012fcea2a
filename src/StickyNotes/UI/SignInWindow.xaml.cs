using System.Windows;
using System.Windows.Input;
using StickyNotes.Api;
using StickyNotes.Auth;

namespace StickyNotes.UI;

/// <summary>
/// Sign in, create an account or continue as a guest. A success saves the token and closes
/// the dialog with <see cref="Result"/> set; a failure shows the server's message and stays open.
/// </summary>
public partial class SignInWindow : Window
{
    private readonly StickyNotesApiClient _api;

    /// <summary>The successful sign-in, once there is one.</summary>
    public AuthResult? Result { get; private set; }

    public SignInWindow(StickyNotesApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    private void SignInButton_Click(object sender, RoutedEventArgs e) =>
        _ = SubmitAsync(() => _api.LoginAsync(EmailText.Text.Trim(), PasswordBox.Password));

    private void CreateAccountButton_Click(object sender, RoutedEventArgs e) =>
        _ = SubmitAsync(() => _api.RegisterAsync(EmailText.Text.Trim(), PasswordBox.Password));

    private void GuestButton_Click(object sender, RoutedEventArgs e) => _ = SubmitAsync(_api.GuestAsync);

    private async Task SubmitAsync(Func<Task<AuthResult>> signIn)
    {
        ButtonsPanel.IsEnabled = false;
        StatusLabel.Text = "";
        AuthResult r = await signIn();
        ButtonsPanel.IsEnabled = true;
        if (!r.Success)
        {
            StatusLabel.Text = r.ErrorMessage;
            return;
        }

        AuthStore.SaveToken(r.AccessToken, r.RefreshToken, r.ExpiresAt, r.Email ?? "", r.IsGuest);
        Result = r;
        DialogResult = true;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try { DragMove(); } catch { }
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
