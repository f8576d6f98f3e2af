// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not run on
// Linux. It encrypts with AES-GCM under a random key of this user's, kept in a file under the
// user's local data folder, and binds the optional entropy as associated data. Damaged or foreign
// data throws CryptographicException, as DPAPI does. Only the current-user scope is offered.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser
}

public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly object Sync = new();
    private static byte[]? _key;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = result.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceBytes + TagBytes), result.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The data is not protected data.");
        var plaintext = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plaintext, optionalEntropy);
        return plaintext;
    }

    /// <summary>
    /// The user's key, made on first use; a key written by another process first is taken as is.
    /// </summary>
    private static byte[] Key()
    {
        lock (Sync)
        {
            if (_key is not null) return _key;
            var folder = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "FreeAppLock.DataProtectionStub");
            IO.Directory.CreateDirectory(folder);
            var path = IO.Path.Combine(folder, "user.key");
            try
            {
                using var stream = new IO.FileStream(path, IO.FileMode.CreateNew, IO.FileAccess.Write, IO.FileShare.None);
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IO.IOException) when (IO.File.Exists(path))
            {
            }
            _key = IO.File.ReadAllBytes(path);
            return _key;
        }
    }
}
