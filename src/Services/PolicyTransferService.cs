using System.Text.Json;
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

public static class PolicyTransferService
{
    private const int MaximumPolicyBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Builds a new configuration with current's settings and copies of its lists, then adds the
    /// applications. One whose path is already protected replaces that entry, keeping its id, when
    /// replaceExisting is set and is skipped otherwise. The current configuration is not changed.
    /// </summary>
    public static AppConfiguration CreateMergedConfiguration(AppConfiguration current, IEnumerable<ProtectedApplication> applications, bool replaceExisting)
    {
        var merged = new AppConfiguration
        {
            SchemaVersion = current.SchemaVersion,
            Language = current.Language,
            ProtectionEnabled = current.ProtectionEnabled,
            StartWithWindows = current.StartWithWindows,
            MasterPassword = current.MasterPassword,
            RecoveryCode = current.RecoveryCode,
            ProtectedApplications = current.ProtectedApplications.ToList(),
            Activity = current.Activity.ToList()
        };

        foreach (var application in applications)
        {
            var index = merged.ProtectedApplications.FindIndex(item => string.Equals(item.Path, application.Path, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                if (!replaceExisting) continue;
                application.Id = merged.ProtectedApplications[index].Id;
                merged.ProtectedApplications[index] = application;
                continue;
            }
            // An imported id that another entry already uses gets a new one.
            if (merged.ProtectedApplications.Any(item => item.Id == application.Id))
                application.Id = Guid.NewGuid();
            merged.ProtectedApplications.Add(application);
        }

        ProtectedApplicationPolicyValidator.ValidateCollection(merged.ProtectedApplications, requireExistingTargets: false, context: "The merged policy");
        return merged;
    }

    /// <summary>
    /// Writes the applications as JSON to a temporary sibling file, then swaps it into place.
    /// </summary>
    public static void Export(string path, IEnumerable<ProtectedApplication> applications)
    {
        var finalPath = Path.GetFullPath(path);
        var temporaryPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(applications.ToList(), JsonOptions));
            if (File.Exists(finalPath))
                File.Replace(temporaryPath, finalPath, null, ignoreMetadataErrors: true);
            else
                File.Move(temporaryPath, finalPath);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Reads and validates a policy file, merges it over current and saves the result, which is
    /// returned. A bad file throws InvalidDataException and nothing is saved.
    /// </summary>
    public static AppConfiguration ImportAndPersist(string path, AppConfiguration current, ConfigurationService configurationService)
    {
        List<ProtectedApplication> imported;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (stream.Length > MaximumPolicyBytes)
                throw new InvalidDataException("The policy file is larger than the supported limit.");
            try
            {
                imported = JsonSerializer.Deserialize<List<ProtectedApplication>>(stream, JsonOptions)
                           ?? throw new InvalidDataException("The policy file contains no applications.");
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("The policy file is not a valid Free App Lock policy.", ex);
            }
        }

        ProtectedApplicationPolicyValidator.ValidateCollection(imported, requireExistingTargets: true, context: "The policy file");
        var merged = CreateMergedConfiguration(current, imported, replaceExisting: true);
        configurationService.Save(merged);
        return merged;
    }
}
