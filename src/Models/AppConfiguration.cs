namespace FreeAppLock.App.Models;

/// <summary>
/// The whole stored state; it is written as JSON, encrypted, by ConfigurationService.
/// </summary>
public sealed class AppConfiguration
{
    public int SchemaVersion { get; set; } = 3;
    public string Language { get; set; } = "en";
    public bool ProtectionEnabled { get; set; }
    public bool StartWithWindows { get; set; }
    public PasswordCredential? MasterPassword { get; set; }
    public PasswordCredential? RecoveryCode { get; set; }
    public List<ProtectedApplication> ProtectedApplications { get; set; } = [];
    public List<ActivityRecord> Activity { get; set; } = [];
}

/// <summary>
/// A PBKDF2 hash of a secret; Salt and Hash are Base64.
/// </summary>
public sealed class PasswordCredential
{
    public int Iterations { get; set; }
    public string Salt { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
}
