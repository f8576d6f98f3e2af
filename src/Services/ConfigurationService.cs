/*
 * Keeps the application configuration as an encrypted JSON file in its own directory, with a
 * ".bak" sibling holding the previous primary. Loading opens a verified directory chain, then
 * reads, decrypts, migrates and validates the primary. If that fails, it moves the damaged primary
 * aside, falls back to the backup and rewrites the primary through Save. Saving writes a uniquely
 * named temporary file, reads it back to check it, then swaps it in with File.Replace (or
 * File.Move when there is no primary). Before and after every move or replace, file identities are
 * compared, so a file swapped in between steps aborts the operation instead of being trusted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services
{
    /// <summary>
    /// An instance holds only the two resolved paths. Every public operation reopens and verifies
    /// the directory chain itself, so no file handle or identity is carried from one call to the
    /// next.
    /// </summary>
    public sealed class ConfigurationService
    {
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes. The same cap limits what Save may write and what
        /// ReadAndValidate will read, so anything Save accepts can also be loaded.
        /// </summary>
        private const int MaximumEncryptedBytes = 4 * 1024 * 1024;
        /// <summary>
        /// One options instance is used for both serialization and deserialization, so both
        /// directions see the same settings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
        private readonly string _path;
        private readonly string _directory;

        public ConfigurationService(string? path = null)
        {
            // GetFullPath makes a relative or null-defaulted path absolute, so the
            // parent-directory check and every later EnsureDirectChild compare absolute paths.
            _path = Path.GetFullPath(path ?? AppPaths.ConfigurationFile);
            // A root path such as "C:\" has no parent and is rejected here rather than failing
            // later during a save.
            _directory = Path.GetDirectoryName(_path) ?? throw new InvalidDataException(
                "The configuration path has no parent directory.");
            StoragePathSafety.EnsureDirectChild(_directory, _path);
        }

        /// <summary>
        /// Only the Failed status becomes an exception; for FirstRun and RecoveredFromBackup the
        /// diagnostic and preserved path are dropped and just the configuration is returned.
        /// </summary>
        public AppConfiguration Load()
        {
            var result = LoadDetailed();
            if (result.Status == ConfigurationLoadStatus.Failed)
                throw new InvalidDataException(
                    result.Diagnostic ?? "The protected configuration could not be loaded.");
            return result.Configuration;
        }

        /// <summary>
        /// Reports outcomes as a status instead of throwing for the exception types listed in
        /// IsExpectedStorageFailure. Any other exception type still escapes to the caller.
        /// </summary>
        public ConfigurationLoadResult LoadDetailed()
        {
            try
            {
                // OpenExistingDirectoryChain does not create anything, so a missing directory is
                // reported as a first run and loading leaves the disk untouched. The chain stays
                // open for the whole load so each file open is checked against its
                // FinalTargetPath.
                using var chain = StoragePathSafety.OpenExistingDirectoryChain(_directory);
                if (!chain.TargetDirectoryExists)
                    return new ConfigurationLoadResult(
                        ConfigurationLoadStatus.FirstRun, new AppConfiguration(), null, null);

                var backup = _path + ".bak";
                StoragePathSafety.EnsureDirectChild(_directory, backup);
                // These checks run before the File.Exists tests below because File.Exists is false
                // for a directory, which would otherwise make an occupied path look like a first
                // run.
                RejectNonFileOccupant(_path, "primary configuration");
                RejectNonFileOccupant(backup, "configuration backup");

                // No primary but a backup exists: the backup is read and validated, then Save
                // writes a fresh primary from it.
                if (!System.IO.File.Exists(_path))
                {
                    if (!System.IO.File.Exists(backup))
                        return new ConfigurationLoadResult(
                            ConfigurationLoadStatus.FirstRun, new AppConfiguration(), null, null);

                    try
                    {
                        var recovered = ReadAndValidate(backup, chain);
                        // In Save the primary is absent, so the temporary file is moved into place
                        // and VerifyBackupState only confirms the backup is still the same file.
                        RestorePrimaryFromBackup(recovered);
                        return new ConfigurationLoadResult(
                            ConfigurationLoadStatus.RecoveredFromBackup,
                            recovered,
                            "The primary configuration was missing and was restored from its encrypted " +
                            "backup.",
                            null);
                    }
                    catch (Exception ex) when (IsExpectedStorageFailure(ex))
                    {
                        // A failure during the restoring Save, not only during reading the backup,
                        // also ends here, even though the backup itself was readable.
                        return Failure(
                            "The primary configuration is missing and its encrypted backup is not usable. " +
                            ex.Message);
                    }
                }

                try
                {
                    // Normal path: the primary decrypts, migrates and validates, and no diagnostic
                    // is attached.
                    return new ConfigurationLoadResult(
                        ConfigurationLoadStatus.Loaded, ReadAndValidate(_path, chain), null, null);
                }
                catch (Exception primaryFailure) when (IsExpectedStorageFailure(primaryFailure))
                {
                    // Preserve the damaged file privately for forensic recovery, then try the known-good
                    // backup. The damaged file is never deleted automatically.
                    var preserved = PreserveDamagedPrimary(chain);
                    // PreserveDamagedPrimary has normally moved the primary away by now, so
                    // restoring writes a new primary without overwriting the backup.
                    if (System.IO.File.Exists(backup))
                    {
                        try
                        {
                            var recovered = ReadAndValidate(backup, chain);
                            RestorePrimaryFromBackup(recovered);
                            return new ConfigurationLoadResult(
                                ConfigurationLoadStatus.RecoveredFromBackup,
                                recovered,
                                "The configuration failed integrity checks and was restored from its " +
                                "encrypted backup.",
                                preserved);
                        }
                        catch (Exception backupFailure) when (IsExpectedStorageFailure(backupFailure))
                        {
                            // The preserved path is still returned so the caller can point at the
                            // moved damaged copy even when nothing could be recovered.
                            return Failure(
                                "Both protected configuration copies failed integrity checks. Primary: " +
                                primaryFailure.Message + " Backup: " + backupFailure.Message,
                                preserved);
                        }
                    }

                    return Failure(
                        "The protected configuration failed integrity checks and no valid encrypted backup " +
                        "is available. " + primaryFailure.Message,
                        preserved);
                }
            }
            catch (Exception ex) when (IsExpectedStorageFailure(ex))
            {
                // Covers failures outside the inner handlers, such as opening the directory chain
                // or finding a directory or other non-file at the primary or backup path.
                return Failure("The protected configuration storage path could not be verified. " + ex.Message);
            }
        }

        /// <summary>
        /// Validation runs before anything is serialized or written, so an invalid model never
        /// reaches the disk. The size check also comes before any filesystem work.
        /// </summary>
        public void Save(AppConfiguration configuration)
        {
            Validate(configuration);
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(configuration, JsonOptions);
            var encrypted = DpapiService.Protect(plaintext);
            if (encrypted.Length > MaximumEncryptedBytes)
                throw new InvalidDataException("The protected configuration is larger than the supported limit.");

            // A plain file sitting where the directory should be is refused before
            // OpenOrCreateDirectoryChain tries to use that path.
            if (System.IO.File.Exists(_directory))
                throw new IOException("The configuration directory is occupied by a file.");

            using var chain = StoragePathSafety.OpenOrCreateDirectoryChain(_directory);
            var backupPath = _path + ".bak";
            RejectNonFileOccupant(_path, "primary configuration");
            RejectNonFileOccupant(backupPath, "configuration backup");
            // The "N" format gives 32 hex digits, so concurrent saves use different temporary
            // names and FileMode.CreateNew does not collide with a leftover file.
            var tempPath = $"{_path}.{Guid.NewGuid():N}.tmp";
            StoragePathSafety.EnsureDirectChild(_directory, _path);
            StoragePathSafety.EnsureDirectChild(_directory, backupPath);
            StoragePathSafety.EnsureDirectChild(_directory, tempPath);

            // Identities are captured before writing; the checks after each later step compare
            // against these snapshots to detect a primary or backup replaced mid-save.
            StorageFileIdentity? originalPrimary = System.IO.File.Exists(_path)
                ? VerifyExistingFile(_path, chain)
                : null;
            StorageFileIdentity? originalBackup = System.IO.File.Exists(backupPath)
                ? VerifyExistingFile(backupPath, chain)
                : null;

            try
            {
                // CreateNew refuses an existing file, FileShare.None keeps other openers out while
                // writing, and WriteThrough together with Flush(true) pushes the bytes to disk
                // before the swap.
                using (var stream = new FileStream(
                    tempPath,
                    new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        Share = FileShare.None,
                        Options = FileOptions.WriteThrough
                    }))
                {
                    stream.Write(encrypted);
                    stream.Flush(true);
                }

                // The temporary file is decrypted and validated exactly as a load would be, and
                // tied to the identity just taken, so only a loadable file of this save's own
                // making becomes the primary.
                var tempIdentity = VerifyExistingFile(tempPath, chain);
                ReadAndValidate(tempPath, chain, tempIdentity);

                // File.Replace turns the temporary file into the primary and the old primary into
                // the backup, discarding the previous backup. Example: primary A, backup B, temp T
                // become primary T and backup A, and B is gone. The two checks afterwards confirm
                // exactly that mapping.
                if (originalPrimary.HasValue)
                {
                    VerifyExistingFile(_path, chain, originalPrimary.Value);
                    VerifyBackupState(backupPath, chain, originalBackup);
                    VerifyExistingFile(tempPath, chain, tempIdentity);
                    System.IO.File.Replace(tempPath, _path, backupPath, ignoreMetadataErrors: true);
                    VerifyExistingFile(_path, chain, tempIdentity);
                    VerifyExistingFile(backupPath, chain, originalPrimary.Value);
                }
                else
                {
                    // There was no primary at the start, so one appearing now means another writer
                    // intervened; the save stops instead of overwriting it.
                    if (System.IO.File.Exists(_path))
                        throw new IOException("The configuration changed during save.");
                    VerifyBackupState(backupPath, chain, originalBackup);
                    VerifyExistingFile(tempPath, chain, tempIdentity);
                    System.IO.File.Move(tempPath, _path);
                    VerifyExistingFile(_path, chain, tempIdentity);
                }
            }
            finally
            {
                // The temporary file survives only if a step before the move or replace failed. It
                // is verified as a direct-child file in the chain before it is deleted.
                try
                {
                    if (System.IO.File.Exists(tempPath))
                    {
                        VerifyExistingFile(tempPath, chain);
                        System.IO.File.Delete(tempPath);
                    }
                }
                catch
                {
                    // A failed cleanup of this uniquely named private temporary file must not present a
                    // saved configuration as unsafe.
                }
            }
        }

        /// <summary>
        /// Moves the primary to a uniquely named ".reset-" copy without validating its content. It
        /// leaves any backup in place and then saves a default configuration, which takes Save's
        /// no-primary branch.
        /// </summary>
        public void ResetAfterFailure()
        {
            using (var chain = StoragePathSafety.OpenOrCreateDirectoryChain(_directory))
            {
                if (System.IO.File.Exists(_path))
                {
                    var identity = VerifyExistingFile(_path, chain);
                    // The name is a UTC timestamp to the millisecond plus 32 hex digits, so
                    // repeated resets never reuse an archive name.
                    var backup = _path + ".reset-" +
                                 $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
                    StoragePathSafety.EnsureDirectChild(_directory, backup);
                    VerifyExistingFile(_path, chain, identity);
                    System.IO.File.Move(_path, backup);
                    VerifyExistingFile(backup, chain, identity);
                }
            }

            Save(new AppConfiguration());
        }

        /// <summary>
        /// Preserves primary/backup configuration as uniquely named private copies, then writes a fresh
        /// empty protected configuration. Existing files are never reused as evidence names, so concurrent
        /// operations cannot be collapsed into one another.
        /// </summary>
        public IReadOnlyList<string> ResetForForgottenCredentials(string language)
        {
            // The language is checked before any file is moved, so an unsupported code fails
            // without leaving archives behind and no fresh configuration.
            if (!LocalizationService.Languages.Any(item => item.Code.Equals(
                    language, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The reset language is not supported.");

            var backup = _path + ".bak";
            // One run id is shared by both archives, so the primary and backup copies from the
            // same reset end in the same suffix and can be paired.
            var runId = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
            var occupants = new[] { _path, backup };
            var moves = new List<(string Source, string Destination, StorageFileIdentity Identity)>();

            using (var chain = StoragePathSafety.OpenOrCreateDirectoryChain(_directory))
            {
                RejectNonFileOccupant(_path, "primary configuration");
                RejectNonFileOccupant(backup, "configuration backup");
                // First pass only plans: every existing source is verified and every destination
                // checked as free before any file moves, so an occupied destination aborts with
                // nothing moved.
                foreach (var occupant in occupants)
                {
                    if (!System.IO.File.Exists(occupant))
                        continue;

                    var identity = VerifyExistingFile(occupant, chain);
                    var destination = occupant + ".forgotten-" + runId;
                    StoragePathSafety.EnsureDirectChild(_directory, destination);
                    if (System.IO.File.Exists(destination) || Directory.Exists(destination))
                        throw new IOException("The recovery archive destination is already occupied.");
                    moves.Add((occupant, destination, identity));
                }

                // Second pass moves the primary first, then the backup. The identity is checked on
                // both sides of each move so the archive holds the same file that was verified.
                foreach (var move in moves)
                {
                    VerifyExistingFile(move.Source, chain, move.Identity);
                    System.IO.File.Move(move.Source, move.Destination);
                    VerifyExistingFile(move.Destination, chain, move.Identity);
                }
            }

            try
            {
                Save(new AppConfiguration { Language = language });
                // The returned list holds only the archive paths actually created; it is empty
                // when neither file existed.
                return moves.Select(move => move.Destination).ToArray();
            }
            catch
            {
                // Restore the encrypted evidence when the fresh configuration cannot be made durable. Confirm
                // the original private directory has not been replaced through a link or reparse point.
                try
                {
                    using var chain = StoragePathSafety.OpenOrCreateDirectoryChain(_directory);
                    // Moves are undone in reverse order. A move is skipped when its original name
                    // is now occupied (for example, by a primary that Save managed to create) or
                    // its archive is gone.
                    foreach (var move in moves.AsEnumerable().Reverse())
                    {
                        if (!System.IO.File.Exists(move.Source) && System.IO.File.Exists(move.Destination))
                        {
                            VerifyExistingFile(move.Destination, chain, move.Identity);
                            System.IO.File.Move(move.Destination, move.Source);
                            VerifyExistingFile(move.Source, chain, move.Identity);
                        }
                    }
                }
                catch
                {
                    // Preserve the original exception for diagnostics.
                }
                // The bare throw rethrows the Save failure with its original stack, not any
                // failure from the restore attempt.
                throw;
            }
        }

        /// <summary>
        /// Pipeline shared by loading and by Save's read-back: confirm the path is a direct child,
        /// open it through the verified chain, optionally match its identity, read at most
        /// MaximumEncryptedBytes, decrypt, deserialize, migrate and validate.
        /// </summary>
        private AppConfiguration ReadAndValidate(
            string path,
            VerifiedStorageDirectoryChain chain,
            StorageFileIdentity? expected = null)
        {
            StoragePathSafety.EnsureDirectChild(_directory, path);
            using var lease = StoragePathSafety.OpenVerifiedFile(path, chain.FinalTargetPath);
            if (expected.HasValue)
                EnsureSameIdentity(path, lease.Identity, expected.Value);
            var encrypted = lease.ReadAllBytes(MaximumEncryptedBytes);
            var plaintext = DpapiService.Unprotect(encrypted);
            // A file whose plaintext is the JSON literal null deserializes to null and is rejected
            // here rather than treated as an empty configuration.
            var configuration = JsonSerializer.Deserialize<AppConfiguration>(plaintext, JsonOptions)
                                ?? throw new InvalidDataException(
                                    "The protected configuration contains JSON null.");
            Migrate(configuration);
            Validate(configuration);
            return configuration;
        }

        /// <summary>
        /// Called from LoadDetailed only with a model already read and validated from the backup.
        /// </summary>
        private void RestorePrimaryFromBackup(AppConfiguration recovered)
        {
            // Save() reserializes the recovered model and replaces the primary durably while preserving the
            // previously verified backup. This avoids an in-place backup-to-primary file copy.
            Save(recovered);
        }

        /// <summary>
        /// Moves rather than copies the primary, so on success the primary path is left empty for
        /// the restore. It returns the new ".corrupt-" path, or null when any expected storage
        /// failure stops the move.
        /// </summary>
        private string? PreserveDamagedPrimary(VerifiedStorageDirectoryChain chain)
        {
            try
            {
                var identity = VerifyExistingFile(_path, chain);
                var corrupt = _path + ".corrupt-" +
                              $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
                StoragePathSafety.EnsureDirectChild(_directory, corrupt);
                VerifyExistingFile(_path, chain, identity);
                System.IO.File.Move(_path, corrupt);
                VerifyExistingFile(corrupt, chain, identity);
                return corrupt;
            }
            catch (Exception ex) when (IsExpectedStorageFailure(ex))
            {
                // Preserving the evidence must never mask the more important protected-configuration
                // diagnostic; the caller still reports the failure.
                return null;
            }
        }

        /// <summary>
        /// Opens and immediately releases a verified lease just to read the file's identity. With
        /// no expected value it takes a snapshot; with one, it throws on any mismatch.
        /// </summary>
        private StorageFileIdentity VerifyExistingFile(
            string path,
            VerifiedStorageDirectoryChain chain,
            StorageFileIdentity? expected = null)
        {
            StoragePathSafety.EnsureDirectChild(_directory, path);
            using var lease = StoragePathSafety.OpenVerifiedFile(path, chain.FinalTargetPath);
            if (expected.HasValue)
                EnsureSameIdentity(path, lease.Identity, expected.Value);
            return lease.Identity;
        }

        /// <summary>
        /// A null snapshot means no backup existed when the save began, so one existing now is a
        /// change. Otherwise the backup must still be the same file.
        /// </summary>
        private static void VerifyBackupState(
            string backupPath,
            VerifiedStorageDirectoryChain chain,
            StorageFileIdentity? original)
        {
            if (!original.HasValue)
            {
                if (System.IO.File.Exists(backupPath))
                    throw new IOException("The configuration backup changed during save.");
                return;
            }

            using var lease = StoragePathSafety.OpenVerifiedFile(backupPath, chain.FinalTargetPath);
            EnsureSameIdentity(backupPath, lease.Identity, original.Value);
        }

        /// <summary>
        /// Volume serial, file id and hard-link count must all match. Adding a hard link to the
        /// same file between steps therefore also counts as a change.
        /// </summary>
        private static void EnsureSameIdentity(
            string path,
            StorageFileIdentity actual,
            StorageFileIdentity expected)
        {
            if (actual.VolumeSerialNumber != expected.VolumeSerialNumber ||
                actual.FileId != expected.FileId ||
                actual.HardLinkCount != expected.HardLinkCount)
            {
                throw new IOException(Path.GetFileName(path) + " changed identity during the storage operation.");
            }
        }

        /// <summary>
        /// Schemas 1 and 2 are accepted by only stamping version 3, with no field changes. Any
        /// other value is rejected: version 4 yields "Unsupported configuration schema 4."
        /// </summary>
        private static void Migrate(AppConfiguration configuration)
        {
            if (configuration.SchemaVersion is 1 or 2)
                configuration.SchemaVersion = 3;
            if (configuration.SchemaVersion != 3)
                throw new InvalidDataException(
                    $"Unsupported configuration schema {configuration.SchemaVersion}.");
        }

        /// <summary>
        /// Used both before saving and after loading, so any file written by Save passes the same
        /// checks on the next load.
        /// </summary>
        private static void Validate(AppConfiguration configuration)
        {
            if (!LocalizationService.Languages.Any(item => item.Code.Equals(
                configuration.Language, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The configuration contains an unsupported language code.");

            if (configuration.ProtectedApplications is null || configuration.Activity is null)
                throw new InvalidDataException("The configuration contains a null collection.");
            // Activity allows up to 500 entries, so 501 is rejected; the application limit comes
            // from ProtectedApplicationPolicyValidator.
            if (configuration.ProtectedApplications.Count > ProtectedApplicationPolicyValidator.MaximumApplications ||
                configuration.Activity.Count > 500)
                throw new InvalidDataException("The configuration exceeds the supported item limit.");

            if (configuration.MasterPassword is not null)
                ValidateCredential(configuration.MasterPassword, "master password");
            if (configuration.RecoveryCode is not null)
                ValidateCredential(configuration.RecoveryCode, "recovery code");
            // requireExistingTargets is false, so the stored entries are checked for policy only
            // and not for whether their targets still exist.
            ProtectedApplicationPolicyValidator.ValidateCollection(
                configuration.ProtectedApplications,
                requireExistingTargets: false,
                context: "The protected configuration");
        }

        /// <summary>
        /// Iterations must lie in 10,000 to 5,000,000 inclusive. The salt must decode to at least
        /// 16 bytes and the hash to at least 32; for example, a 16-byte salt is 24 base64
        /// characters and a 32-byte hash is 44.
        /// </summary>
        private static void ValidateCredential(PasswordCredential credential, string name)
        {
            if (credential.Iterations is < 10_000 or > 5_000_000 ||
                string.IsNullOrWhiteSpace(credential.Salt) ||
                string.IsNullOrWhiteSpace(credential.Hash))
                throw new InvalidDataException("The " + name + " credential record is malformed.");
            try
            {
                if (Convert.FromBase64String(credential.Salt).Length < 16 ||
                    Convert.FromBase64String(credential.Hash).Length < 32)
                    throw new InvalidDataException("The " + name + " credential record is malformed.");
            }
            catch (FormatException ex)
            {
                // FormatException is not in IsExpectedStorageFailure, so invalid base64 is wrapped
                // as InvalidDataException to be reported as a load failure instead of escaping.
                throw new InvalidDataException(
                    "The " + name + " credential record is malformed.", ex);
            }
        }

        /// <summary>
        /// The configuration returned with a failure has protection and start-with-Windows switched
        /// off, so a caller that uses it anyway does not act on those settings.
        /// </summary>
        private static ConfigurationLoadResult Failure(
            string diagnostic,
            string? preservedPath = null) => new(
                ConfigurationLoadStatus.Failed,
                new AppConfiguration
                {
                    ProtectionEnabled = false,
                    StartWithWindows = false
                },
                diagnostic,
                preservedPath);

        /// <summary>
        /// A directory is rejected and a regular file passes. If File.Exists is false yet
        /// GetAttributes still finds an entry, the path holds something else and is rejected.
        /// Not-found exceptions mean the path is free; other exceptions propagate.
        /// </summary>
        private static void RejectNonFileOccupant(string path, string label)
        {
            if (Directory.Exists(path))
                throw new InvalidDataException("The " + label + " path is occupied by a directory.");
            if (System.IO.File.Exists(path))
                return;

            try
            {
                _ = System.IO.File.GetAttributes(path);
                throw new InvalidDataException("The " + label + " path is not a regular file.");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Subclasses match too, for example ArgumentNullException through ArgumentException. Any
        /// other exception type bypasses every filter in this class and reaches the caller.
        /// </summary>
        private static bool IsExpectedStorageFailure(Exception ex) => ex is
            IOException or UnauthorizedAccessException or JsonException or Win32Exception or
            InvalidDataException or InvalidOperationException or SecurityException or
            NotSupportedException or ArgumentException;
    }
}
