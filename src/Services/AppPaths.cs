/*
 * Resolves where settings are stored. Normally this is a folder under the user's local application
 * data. After TryConfigureIsolatedSession succeeds, it is a new per-session folder in the temp
 * directory, which CleanupIsolatedSession later deletes. The isolated location lives in static
 * fields, so it redirects DataDirectory and ConfigurationFile for the whole process until cleanup.
 */
namespace FreeAppLock.App.Services;

public static class AppPaths
{
    private static string? _isolatedDataDirectory;

    public static string DataDirectory => _isolatedDataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeAppLock");
    public static string ConfigurationFile => Path.Combine(DataDirectory, "settings.dat");
    public static string? IsolatedSessionId { get; private set; }

    public static bool TryConfigureIsolatedSession(string sessionId)
    {
        // Only a 32-hex-digit GUID without separators is accepted, so the id cannot add path
        // segments.
        if (!Guid.TryParseExact(sessionId, "N", out var guid)) return false;
        var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "FreeAppLock.VisibleQA"));
        var owned = Path.GetFullPath(Path.Combine(tempRoot, guid.ToString("N")));
        // Confirms the session folder sits directly under the temp root.
        if (!string.Equals(Path.GetDirectoryName(owned), tempRoot, StringComparison.OrdinalIgnoreCase)) return false;
        // Refuses a name that already exists, so an existing folder is never adopted and later
        // deleted recursively.
        if (Directory.Exists(owned) || File.Exists(owned)) return false;
        Directory.CreateDirectory(owned);
        // Cleanup looks for this marker file before it deletes anything.
        File.WriteAllText(Path.Combine(owned, ".free-app-lock-isolated-session"), "owned isolated UI test profile");
        _isolatedDataDirectory = Path.Combine(owned, "state");
        IsolatedSessionId = guid.ToString("N");
        return true;
    }

    public static void CleanupIsolatedSession()
    {
        if (IsolatedSessionId is null || _isolatedDataDirectory is null) return;
        var owned = Directory.GetParent(_isolatedDataDirectory)?.FullName;
        var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "FreeAppLock.VisibleQA"));
        try
        {
            // Deletes only a folder directly under the temp root that still carries the marker.
            if (owned is not null && string.Equals(Path.GetDirectoryName(owned), tempRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(owned, ".free-app-lock-isolated-session")))
                Directory.Delete(owned, recursive: true);
        }
        catch
        {
            // Cleanup failures are ignored; production data resolution is unaffected either way.
        }
        finally
        {
            // Resetting in finally returns DataDirectory to the normal location even when deletion
            // throws.
            _isolatedDataDirectory = null;
            IsolatedSessionId = null;
        }
    }
}
