using System.Security.Cryptography;

namespace FreeAppLock.App.Services;

/// <summary>
/// Encrypts the settings for the current Windows user through DPAPI.
/// </summary>
public static class DpapiService
{
    private static readonly byte[] Entropy = "FreeAppLock.Configuration.v3"u8.ToArray();

    public static byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Damaged or foreign data becomes InvalidDataException, which ConfigurationService treats as a
    /// damaged file.
    /// </summary>
    public static byte[] Unprotect(byte[] protectedBytes)
    {
        try
        {
            return ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("The protected configuration could not be decrypted.", ex);
        }
    }
}
