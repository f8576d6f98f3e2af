/*
 * Vets a target path through checks in a fixed order and returns the code of the first check that
 * fails, so each bad path yields exactly one code.
 */
namespace FreeAppLock.App.Services;

public static class PathSafety
{
    /// <summary>
    /// Gives the full path of an existing local .exe file that is no link or reparse point and not
    /// this program. On failure, error holds a short code that the UI shows as "TargetError_" + code.
    /// </summary>
    public static bool TryNormalizeTarget(string? path, out string normalized, out string error)
    {
        // Set first so every false return leaves it empty.
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Empty";
            return false;
        }

        string full;
        try
        {
            // Rejects relative and drive-relative forms before GetFullPath could resolve them
            // against the current directory.
            if (!Path.IsPathFullyQualified(path))
            {
                error = "InvalidPath";
                return false;
            }
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "InvalidPath";
            return false;
        }

        try
        {
            var root = Path.GetPathRoot(full);
            // A leading double backslash catches UNC and device paths; network drives and unknown
            // roots also count as not local.
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || string.IsNullOrEmpty(root) ||
                new DriveInfo(root).DriveType is DriveType.Network or DriveType.NoRootDirectory)
            {
                error = "NotLocal";
                return false;
            }
            if (!string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                error = "NotExecutable";
                return false;
            }
            // Runs before File.Exists, so a link to an existing .exe still gives Link.
            if (StoragePathSafety.IsLinkOrReparsePoint(full))
            {
                error = "Link";
                return false;
            }
            if (!File.Exists(full))
            {
                error = "Missing";
                return false;
            }
            // Compares full paths case-insensitively; when ProcessPath is null, this check is
            // skipped.
            if (Environment.ProcessPath is { } self && string.Equals(Path.GetFullPath(self), full, StringComparison.OrdinalIgnoreCase))
            {
                error = "Self";
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Exceptions from the drive, link or existence checks also end as InvalidPath.
            error = "InvalidPath";
            return false;
        }

        normalized = full;
        error = string.Empty;
        return true;
    }
}
