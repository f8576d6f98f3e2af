/*
 * Builds and checks the identity of a protected executable. Create reads version metadata, size,
 * last write time and a SHA-256 hash. GetHealth compares the stored size and hash with the file on
 * disk. RefreshIdentity copies a fresh snapshot onto an existing entry, so later health checks
 * compare against the current file.
 */
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

public static class ApplicationCatalogService
{
    public static ProtectedApplication Create(string normalizedPath)
    {
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(normalizedPath);
        var file = new FileInfo(normalizedPath);
        return new ProtectedApplication
        {
            Name = First(info.ProductName, info.FileDescription, Path.GetFileNameWithoutExtension(normalizedPath)),
            Path = normalizedPath,
            Publisher = First(info.CompanyName, "Unknown publisher"),
            Version = First(info.ProductVersion, info.FileVersion, "—"),
            Sha256 = ComputeSha256(normalizedPath),
            FileLength = file.Length,
            FileLastWriteUtc = file.LastWriteTimeUtc
        };
    }

    public static TargetHealth GetHealth(ProtectedApplication application)
    {
        try
        {
            if (!File.Exists(application.Path)) return TargetHealth.Missing;
            // With identity checking off or no stored hash there is nothing to compare against, so
            // the result is unverified rather than healthy.
            if (!application.VerifyFileIdentity || string.IsNullOrWhiteSpace(application.Sha256))
                return TargetHealth.Unverified;

            var file = new FileInfo(application.Path);
            // The length test short-circuits, so a size change is reported as replaced without
            // hashing. Equal lengths still require matching hex hashes, compared without case.
            if (file.Length != application.FileLength || !string.Equals(ComputeSha256(application.Path), application.Sha256, StringComparison.OrdinalIgnoreCase))
                return TargetHealth.Replaced;

            return TargetHealth.Healthy;
        }
        catch
        {
            // An unreadable target is not proof of tampering; report it as unverified instead of
            // pretending the executable is healthy.
            return TargetHealth.Unverified;
        }
    }

    public static void RefreshIdentity(ProtectedApplication application)
    {
        // Create rereads the file and can throw if it is missing or unreadable; the entry is then
        // left unchanged because no field has been assigned yet.
        var current = Create(application.Path);
        application.Name = current.Name;
        application.Publisher = current.Publisher;
        application.Version = current.Version;
        application.Sha256 = current.Sha256;
        application.FileLength = current.FileLength;
        application.FileLastWriteUtc = current.FileLastWriteUtc;
    }

    /// <summary>
    /// Read sharing lets other readers keep the file open. The result is 64 upper-case hex
    /// characters.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string if all are blank. For
    /// example, (null, " Tool ", "x") gives "Tool".
    /// </summary>
    private static string First(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
