/*
 * Holds short-lived permissions to run particular executables. Grant records a token for a path
 * and TryAllow consumes it. Both work on one dictionary under a single lock, so calls from
 * different threads see consistent counts.
 */
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

public sealed class AllowTokenService
{
    private sealed class AllowToken(DateTimeOffset expiresAt, int? remainingUses)
    {
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public int? RemainingUses { get; set; } = remainingUses;
    }

    /// <summary>
    /// Keys are full paths compared without case, so relative or differently cased spellings of the
    /// same file share one token.
    /// </summary>
    private readonly Dictionary<string, AllowToken> _tokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public void Grant(string path, UnlockDuration duration)
    {
        lock (_sync)
        {
            // A new grant replaces any existing token for the path. Once allows a single use
            // within two minutes, the timed durations allow unlimited uses until expiry, and any
            // other value falls back to one hour.
            _tokens[Path.GetFullPath(path)] = duration switch
            {
                UnlockDuration.Once => new AllowToken(DateTimeOffset.UtcNow.AddMinutes(2), 1),
                UnlockDuration.FiveMinutes => new AllowToken(DateTimeOffset.UtcNow.AddMinutes(5), null),
                UnlockDuration.FifteenMinutes => new AllowToken(DateTimeOffset.UtcNow.AddMinutes(15), null),
                UnlockDuration.ThirtyMinutes => new AllowToken(DateTimeOffset.UtcNow.AddMinutes(30), null),
                _ => new AllowToken(DateTimeOffset.UtcNow.AddHours(1), null)
            };
        }
    }

    public bool TryAllow(string path)
    {
        lock (_sync)
        {
            var full = Path.GetFullPath(path);
            if (!_tokens.TryGetValue(full, out var token)) return false;
            // Expired tokens stay in the dictionary until a lookup of that path or Clear removes
            // them.
            if (token.ExpiresAt <= DateTimeOffset.UtcNow) { _tokens.Remove(full); return false; }
            if (token.RemainingUses is null) return true;
            if (token.RemainingUses <= 0) { _tokens.Remove(full); return false; }

            // For a Once token the count goes from 1 to 0, so the first successful call removes it
            // and a second call returns false.
            token.RemainingUses = token.RemainingUses - 1;
            if (token.RemainingUses == 0) _tokens.Remove(full);
            return true;
        }
    }

    public void Clear()
    {
        lock (_sync) _tokens.Clear();
    }
}
