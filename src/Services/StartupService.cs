using Microsoft.Win32;

namespace FreeAppLock.App.Services;

/// <summary>
/// Enabled: the Run value exists. Healthy: it holds exactly the command of this executable.
/// </summary>
public sealed record StartupState(bool IsEnabled, bool IsHealthy);

/// <summary>
/// Start with Windows through a value under the current user's Run key that starts this executable
/// in the background.
/// </summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FreeAppLock";

    private static string Command => "\"" + Environment.ProcessPath + "\" --background";

    public static StartupState GetState()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var value = key?.GetValue(ValueName);
        return new StartupState(value is not null, value is string command && string.Equals(command, Command, StringComparison.Ordinal));
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
            key.SetValue(ValueName, Command);
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
