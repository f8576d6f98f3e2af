/*
 * Checks a typed secret against the configured master password or recovery code, reading the
 * configuration through the delegate on every attempt. Both verify methods share one failure
 * count. From the third consecutive failure, a growing lockout makes further attempts fail without
 * checking.
 */
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

public sealed class AuthenticationService(Func<AppConfiguration> configProvider)
{
    private int _failures;
    private DateTimeOffset _retryAfter;

    /// <summary>
    /// Zero once the lockout time has passed.
    /// </summary>
    public TimeSpan RetryAfter => _retryAfter <= DateTimeOffset.UtcNow ? TimeSpan.Zero : _retryAfter - DateTimeOffset.UtcNow;

    public bool Verify(string secret)
    {
        // Attempts made during a lockout return false and are not counted as failures.
        if (RetryAfter > TimeSpan.Zero) return false;
        var config = configProvider();
        // The same input is tried as the password and, after normalization, as the recovery code.
        return RecordResult(PasswordService.Verify(secret, config.MasterPassword) || PasswordService.Verify(NormalizeRecovery(secret), config.RecoveryCode));
    }

    public bool VerifyRecoveryCode(string recoveryCode)
    {
        if (RetryAfter > TimeSpan.Zero) return false;
        var config = configProvider();
        return RecordResult(PasswordService.Verify(NormalizeRecovery(recoveryCode), config.RecoveryCode));
    }

    private bool RecordResult(bool valid)
    {
        if (valid)
        {
            _failures = 0;
            _retryAfter = default;
            return true;
        }

        // The delay doubles with each failure: the third waits 2 s, the fourth 4 s, the fifth 8 s.
        // It is capped at 60 s from the eighth failure on, where 2^6 = 64.
        _failures++;
        if (_failures >= 3)
        {
            // Keeps routine mistakes fast while making rapid guessing progressively expensive.
            var seconds = Math.Min(60, Math.Pow(2, _failures - 2));
            _retryAfter = DateTimeOffset.UtcNow.AddSeconds(seconds);
        }
        return false;
    }

    private static string NormalizeRecovery(string value)
    {
        // Accept the one-time code with or without separators and in any letter case.
        var compact = new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // Input that is not exactly 20 letters or digits is only trimmed and upper-cased. A
        // 20-character code such as abcde12345abcde12345 becomes ABCDE-12345-ABCDE-12345.
        if (compact.Length != 20) return value.Trim().ToUpperInvariant();
        return string.Join('-', Enumerable.Range(0, 4).Select(index => compact.Substring(index * 5, 5)));
    }
}
