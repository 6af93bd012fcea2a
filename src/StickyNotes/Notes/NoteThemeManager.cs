using System;
using Microsoft.Win32;

namespace StickyNotes.Notes;

public static class NoteThemeManager
{
    public static NoteThemeMode Mode { get; private set; }

    public static NoteThemePreference Preference { get; private set; }

    private static bool _systemHooked;

    /// <summary>Raised whenever the effective mode actually changes value.</summary>
    public static event Action? Changed;

    /// <summary>"Light" | "Dark" | "System" (case-sensitive) → preference.</summary>
    public static NoteThemePreference Parse(string? value) => value switch
    {
        "Dark" => NoteThemePreference.Dark,
        "System" => NoteThemePreference.System,
        _ => NoteThemePreference.Light,
    };

    public static void SetPreference(NoteThemePreference preference)
    {
        Preference = preference;

        // The _systemHooked flag keeps subscribe and unsubscribe balanced. Repeated calls with
        // System never attach a second handler to the static SystemEvents.
        if (preference == NoteThemePreference.System && !_systemHooked)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _systemHooked = true;
        }
        else if (preference != NoteThemePreference.System && _systemHooked)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _systemHooked = false;
        }

        ApplyEffectiveMode();
    }

    /// <summary>Detaches from SystemEvents so no system-preference callback fires against torn-down state mid-teardown.</summary>
    public static void Shutdown()
    {
        if (_systemHooked)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _systemHooked = false;
        }
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Theme switches arrive under the General category. Every other category is ignored.
        if (e.Category != UserPreferenceCategory.General) return;
        // SystemEvents may raise this on another thread — defer the work onto the app's own Dispatcher.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(ApplyEffectiveMode);
    }

    private static void ApplyEffectiveMode()
    {
        NoteThemeMode next = Preference switch
        {
            NoteThemePreference.Dark => NoteThemeMode.Dark,
            NoteThemePreference.System => ReadSystemMode(),
            _ => NoteThemeMode.Light,
        };
        // Changed fires only on a real change. Setting the same preference twice raises nothing.
        if (next == Mode) return;

        Mode = next;
        Changed?.Invoke();
    }

    /// <summary>
    /// HKCU\...\Personalize\AppsUseLightTheme: 0 = Dark, non-zero (or the key's
    /// normal value, 1, or absent) = Light.
    /// </summary>
    private static NoteThemeMode ReadSystemMode()
    {
        try
        {
            object? value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                defaultValue: 1);
            // The value is a DWORD, which comes back as int. A missing key, a missing value or any
            // other type all resolve to Light.
            if (value is int appsUseLightTheme && appsUseLightTheme == 0) return NoteThemeMode.Dark;
        }
        catch
        {
            // Registry unreadable — fall back to Light rather than guessing Dark.
        }
        return NoteThemeMode.Light;
    }
}
