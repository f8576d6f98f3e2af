using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FreeAppLock.App.Services;

/// <summary>
/// The volume, file id and link count of an open file, from GetFileInformationByHandle; two
/// handles with the same identity refer to the same file.
/// </summary>
public readonly record struct StorageFileIdentity(uint VolumeSerialNumber, ulong FileId, uint HardLinkCount);

/// <summary>
/// Keeps the settings inside one private directory that is reached through real directories only,
/// never through a link or reparse point.
/// </summary>
public static class StoragePathSafety
{
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeReparsePoint = 0x400;

    /// <summary>
    /// Throws unless the parent of path is exactly directory.
    /// </summary>
    public static void EnsureDirectChild(string directory, string path)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (parent is null || Path.GetFileName(path).Length == 0 ||
            !string.Equals(TrimmedFullPath(parent), TrimmedFullPath(directory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The storage path is not directly inside the storage directory.");
    }

    /// <summary>
    /// Verifies each existing part of the directory from the root down; a missing part ends the
    /// walk with TargetDirectoryExists false.
    /// </summary>
    public static VerifiedStorageDirectoryChain OpenExistingDirectoryChain(string directory) => OpenChain(directory, create: false);

    /// <summary>
    /// Verifies each existing part of the directory from the root down and creates the missing ones.
    /// </summary>
    public static VerifiedStorageDirectoryChain OpenOrCreateDirectoryChain(string directory) => OpenChain(directory, create: true);

    /// <summary>
    /// Opens a regular file inside directory for reading, sharing reads only. Links, reparse points,
    /// hard-linked files and anything that is not a file are refused.
    /// </summary>
    public static VerifiedStorageFileLease OpenVerifiedFile(string path, string directory)
    {
        EnsureDirectChild(directory, path);
        var full = Path.GetFullPath(path);
        RejectLink(full);
        var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!NativeMethods.GetFileInformationByHandle(stream.SafeFileHandle, out var information))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if ((information.FileAttributes & (FileAttributeDirectory | FileAttributeReparsePoint)) != 0 ||
                information.NumberOfLinks != 1)
                throw new InvalidDataException(Path.GetFileName(full) + " is not a private regular file.");
            // Checked again once the file is open, so a link swapped in before the open is refused.
            RejectLink(full);
            var fileId = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow;
            return new VerifiedStorageFileLease(stream, new StorageFileIdentity(
                information.VolumeSerialNumber, fileId, information.NumberOfLinks));
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static VerifiedStorageDirectoryChain OpenChain(string directory, bool create)
    {
        var full = TrimmedFullPath(directory);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root))
            throw new InvalidDataException("The storage directory has no root.");

        var current = root;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if (!Directory.Exists(current))
            {
                if (File.Exists(current) || new DirectoryInfo(current).LinkTarget is not null)
                    throw new IOException("A part of the storage path is not a directory.");
                if (!create)
                    return new VerifiedStorageDirectoryChain(full, targetDirectoryExists: false);
                Directory.CreateDirectory(current);
            }
            RejectLink(current);
        }
        return new VerifiedStorageDirectoryChain(full, targetDirectoryExists: true);
    }

    private static void RejectLink(string path)
    {
        if (IsLinkOrReparsePoint(path))
            throw new InvalidDataException(Path.GetFileName(path) + " is a link or reparse point.");
    }

    /// <summary>
    /// True for a symbolic link (dangling or not) and for an existing file or directory that is a
    /// reparse point.
    /// </summary>
    internal static bool IsLinkOrReparsePoint(string path)
    {
        var info = new FileInfo(path);
        return info.LinkTarget is not null || (info.Exists || Directory.Exists(path)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    private static string TrimmedFullPath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

/// <summary>
/// The storage directory as verified by StoragePathSafety, for the length of one operation.
/// </summary>
public sealed class VerifiedStorageDirectoryChain(string finalTargetPath, bool targetDirectoryExists) : IDisposable
{
    private bool _disposed;

    public bool TargetDirectoryExists { get; } = targetDirectoryExists;

    public string FinalTargetPath
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return finalTargetPath;
        }
    }

    public void Dispose() => _disposed = true;
}

/// <summary>
/// An open, verified storage file; the handle stays open, and so the file in place, until disposal.
/// </summary>
public sealed class VerifiedStorageFileLease(FileStream stream, StorageFileIdentity identity) : IDisposable
{
    public StorageFileIdentity Identity { get; } = identity;

    /// <summary>
    /// Reads the whole file and throws InvalidDataException once it passes maximum bytes.
    /// </summary>
    public byte[] ReadAllBytes(int maximum)
    {
        stream.Position = 0;
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > maximum)
                throw new InvalidDataException(Path.GetFileName(stream.Name) + " is larger than the supported limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    public void Dispose() => stream.Dispose();
}
