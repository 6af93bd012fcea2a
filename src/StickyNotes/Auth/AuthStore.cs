/*
 * Keeps one signed-in session on disk for the current Windows user. SaveToken serializes the
 * email, tokens, expiry and guest flag to JSON, encrypts it with DPAPI and overwrites auth.dat.
 * TryLoadToken reverses those steps, and ClearToken deletes the file. Every method swallows its
 * own exceptions, so callers see a failed save as nothing happening and a failed load as null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StickyNotes.Auth;

/// <summary>DPAPI-protected refresh token (and cached access token) persisted in %AppData%.</summary>
public static class AuthStore
{
    /// <summary>
    /// Immutable result returned by TryLoadToken; the settable StoredToken below is the form
    /// written to and read from JSON.
    /// </summary>
    public sealed record LoadedToken(
        string Email,
        string AccessToken,
        string RefreshToken,
        DateTimeOffset? ExpiresAtUtc,
        bool IsGuest);

    private static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StickyNotes");

    private static string TokenPath { get; } = Path.Combine(AppDataDir, "auth.dat");

    private sealed class StoredToken
    {
        public string Email { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public bool IsGuest { get; set; }
    }

    public static void SaveToken(
        string accessToken,
        string refreshToken,
        DateTimeOffset? expiresAtUtc,
        string email,
        bool isGuest = false)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            var stored = new StoredToken
            {
                Email = email,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAtUtc = expiresAtUtc,
                IsGuest = isGuest,
            };
            var json = JsonSerializer.Serialize(stored);
            // With CurrentUser scope, only the same Windows account can unprotect these bytes, so
            // a copy of auth.dat read under another account fails in Unprotect.
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenPath, protectedBytes);
        }
        catch
        {
        }
    }

    public static LoadedToken? TryLoadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;

            var protectedBytes = File.ReadAllBytes(TokenPath);
            var unprotected = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(unprotected);
            var stored = JsonSerializer.Deserialize<StoredToken>(json);
            // A file that decrypts but lacks either token counts as no session, so callers never
            // receive a LoadedToken with an empty access or refresh token.
            if (stored is null || string.IsNullOrEmpty(stored.AccessToken) || string.IsNullOrEmpty(stored.RefreshToken))
                return null;

            return new LoadedToken(
                stored.Email,
                stored.AccessToken,
                stored.RefreshToken,
                stored.ExpiresAtUtc,
                stored.IsGuest);
        }
        catch (CryptographicException)
        {
            // Raised when the file was protected by another user or is damaged; the caller then
            // treats the user as signed out.
            return null;
        }
        catch
        {
            return null;
        }
    }

    public static void ClearToken()
    {
        try
        {
            if (File.Exists(TokenPath)) File.Delete(TokenPath);
        }
        catch
        {
            // ignore
        }
    }
}
