/*
 * Holds one locked program: its identity when added, its lock policy and an optional weekly
 * schedule.
 */
namespace FreeAppLock.App.Models;

public sealed class ProtectedApplication
{
    /// <summary>
    /// Each new instance gets its own random Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long FileLength { get; set; }
    public DateTime FileLastWriteUtc { get; set; }
    // A newly added application is locked.
    public bool IsEnabled { get; set; } = true;
    public LockPolicy Policy { get; set; }
    public bool VerifyFileIdentity { get; set; }
    public bool ScheduleEnabled { get; set; }
    /// <summary>
    /// Minutes after midnight; in the tests, an end before the start makes an overnight window.
    /// </summary>
    public int ScheduleStartMinutes { get; set; }
    public int ScheduleEndMinutes { get; set; }
    // Bit 0 is Sunday, as in DayOfWeek.
    public int ScheduleDaysMask { get; set; }
}
