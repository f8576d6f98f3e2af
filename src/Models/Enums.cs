namespace FreeAppLock.App.Models;

public enum ConfigurationLoadStatus { Loaded, FirstRun, RecoveredFromBackup, Failed }

/// <summary>
/// Allow offers the unlock prompt for a blocked launch; Deny blocks it with no prompt.
/// </summary>
public enum LockPolicy { Allow, Deny }

public enum TargetHealth { Healthy, Unverified, Replaced, Missing }

public enum UnlockDuration { Once, FiveMinutes, FifteenMinutes, ThirtyMinutes, OneHour }

public enum MonitorHealth { Stopped, Running, Degraded }

public enum RecoveryAccessResult { None, PasswordReset, LocalDataReset }
