/*
 * Turns launch at sign-in on or off through a value named StickyNotes under the current user's Run
 * registry key, and reports whether that value is present and not blank.
 */
using Microsoft.Win32;

namespace StickyNotes.Startup;

public static class AutostartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "StickyNotes";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        var v = key?.GetValue(ValueName) as string;
        return v != null && !string.IsNullOrWhiteSpace(v);
    }

    public static void SetEnabled(bool enabled)
    {
        // Opens the key for writing and creates it when it is absent. The value written is the
        // quoted executable path followed by --tray.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
        if (key == null) return;
        if (enabled)
        {
            var exePath = System.Environment.ProcessPath ?? AppContext.BaseDirectory;
            key.SetValue(ValueName, "\"" + exePath + "\" --tray");
        }
        else
        {
            try { key.DeleteValue(ValueName, false); } catch { }
        }
    }
}
