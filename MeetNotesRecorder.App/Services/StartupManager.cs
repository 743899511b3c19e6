using Microsoft.Win32;

namespace MeetNotesRecorder.App.Services;

/// <summary>
/// Starts the app with Windows through the current user's "Run" registry entry for this exe.
/// </summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MeetNotesRecorder";

    /// <summary>
    /// The path is quoted so a folder name with spaces stays one program path. IsRegistered
    /// compares against this same quoted form.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    public static bool IsRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // An entry that points at another copy of the exe does not count as registered. Only
        // letter case is ignored.
        return key?.GetValue(ValueName) is string command && string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
    }

    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        key.SetValue(ValueName, Command);
    }

    public static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A missing key or value is not an error, so unregistering twice does nothing more.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
