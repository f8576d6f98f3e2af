/*
 * Drives the lock end to end on a real copy of the test target: vetting and merging a path, a live
 * monitor ending launches, schedules, policy export and import, startup registration and file
 * health. xUnit makes a new instance per test, so each test has its own TestFolder and target
 * copy. Protecting builds a guarding configuration, StartMonitor collects blocked-attempt events
 * in a list, and Launch reports how a run ended.
 */
using System.Diagnostics;
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;

namespace FreeAppLock.Tests;

public sealed class ProtectionTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly string _target;

    public ProtectionTests() => _target = _folder.CopyTarget();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Each call builds a new configuration with protection on; change edits the fresh entry before
    /// it is added.
    /// </summary>
    private AppConfiguration Protecting(Action<ProtectedApplication>? change = null)
    {
        var application = ApplicationCatalogService.Create(_target);
        change?.Invoke(application);
        return new AppConfiguration { ProtectionEnabled = true, ProtectedApplications = [application] };
    }

    /// <summary>
    /// Starts the target for the given seconds and waits for its end: its exit code, or null when
    /// it was still running after the timeout.
    /// </summary>
    private int? Launch(string seconds)
    {
        // Without the shell, the process is the target itself, so its exit code can be read; the
        // argument is how many seconds it runs.
        using var process = Process.Start(new ProcessStartInfo(_target, seconds) { UseShellExecute = false })!;
        // Ten seconds exceed every run here; null means the process neither exited nor was ended,
        // and it is then killed so it does not outlive the test.
        if (process.WaitForExit(10_000)) return process.ExitCode;
        process.Kill();
        return null;
    }

    /// <summary>
    /// The event follows the end of the killed process, so the test waits for it.
    /// </summary>
    private static int BlockedCount(List<BlockedAttemptEventArgs> blocked, int expected)
    {
        // SpinUntil gives up after 5000 ms without throwing, so a missing event shows as a wrong
        // count in the caller's assertion; the list is locked because the handler may add from
        // another thread.
        SpinWait.SpinUntil(() => { lock (blocked) return blocked.Count >= expected; }, 5_000);
        lock (blocked) return blocked.Count;
    }

    private static ProtectionMonitor StartMonitor(AppConfiguration configuration, AllowTokenService tokens, List<BlockedAttemptEventArgs> blocked, Func<DateTime>? clock = null)
    {
        // The getter returns the same object every time, so the monitor sees the configuration the
        // test built.
        var monitor = new ProtectionMonitor(() => configuration, tokens, clock);
        monitor.BlockedAttempt += (_, args) => { lock (blocked) blocked.Add(args); };
        monitor.Start();
        return monitor;
    }

    [Fact]
    public void AddedTargetEntersAMergedConfigurationWithItsIdentity()
    {
        var current = new AppConfiguration();

        Assert.True(PathSafety.TryNormalizeTarget(_target, out var normalized, out _));
        var added = ApplicationCatalogService.Create(normalized);
        var merged = PolicyTransferService.CreateMergedConfiguration(current, [added], replaceExisting: false);

        var entry = Assert.Single(merged.ProtectedApplications);
        Assert.Equal(_target, entry.Path);
        Assert.Equal("Target", entry.Name);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_target))), entry.Sha256);
        Assert.True(entry.IsEnabled);
        // The merge builds a new configuration and leaves its input unchanged.
        Assert.Empty(current.ProtectedApplications);

        // A second entry for a path already listed keeps the existing entry object instead of
        // adding another.
        var again = PolicyTransferService.CreateMergedConfiguration(merged, [ApplicationCatalogService.Create(_target)], replaceExisting: false);
        Assert.Same(entry, Assert.Single(again.ProtectedApplications));
    }

    [Fact]
    public void UnsafeTargetsAreRefusedWithTheirCodes()
    {
        var script = _folder.Combine("notes.txt");
        File.WriteAllText(script, "text");
        var link = _folder.Combine("Link.exe");
        File.CreateSymbolicLink(link, _target);

        // Each input trips a different check: the missing .exe passes the extension and link
        // checks and stops at File.Exists, while the link, which points at the existing target,
        // stops at the link check that runs first.
        Assert.False(PathSafety.TryNormalizeTarget(_folder.Combine("Missing.exe"), out _, out var missing));
        Assert.False(PathSafety.TryNormalizeTarget(script, out _, out var notExecutable));
        Assert.False(PathSafety.TryNormalizeTarget(link, out _, out var linked));
        Assert.False(PathSafety.TryNormalizeTarget("Target.exe", out _, out var relative));
        Assert.False(PathSafety.TryNormalizeTarget(" ", out _, out var empty));
        Assert.Equal(["Missing", "NotExecutable", "Link", "InvalidPath", "Empty"], new[] { missing, notExecutable, linked, relative, empty });
        // Each code must have an English text under TargetError_ plus the code.
        Assert.All(new[] { missing, notExecutable, linked, relative, empty },
            code => Assert.True(LocalizationService.Texts["en"].ContainsKey("TargetError_" + code)));
    }

    [Fact]
    public void ProtectedLaunchIsEndedUntilAnUnlockLetsOneThrough()
    {
        var tokens = new AllowTokenService();
        var blocked = new List<BlockedAttemptEventArgs>();
        using var monitor = StartMonitor(Protecting(), tokens, blocked);
        Assert.Equal(MonitorHealth.Running, monitor.Health);

        // A five-second run gives the monitor time to end it, so a non-zero code means it was
        // stopped; allowed runs exit with 0.
        Assert.NotEqual(0, Launch("5"));
        Assert.Equal(1, BlockedCount(blocked, 1));
        var attempt = blocked[0];
        Assert.Equal(_target, attempt.Path);
        Assert.Equal("Target", attempt.Name);
        Assert.True(attempt.Terminated);

        // A Once grant lets exactly the next launch finish with no event; the launch after it is
        // blocked again.
        tokens.Grant(attempt.Path, UnlockDuration.Once);
        Assert.Equal(0, Launch("1"));
        Assert.Single(blocked);

        Assert.NotEqual(0, Launch("5"));
        Assert.Equal(2, BlockedCount(blocked, 2));

        monitor.Stop();
        Assert.Equal(MonitorHealth.Stopped, monitor.Health);
        Assert.Equal(0, Launch("0.5"));
    }

    [Fact]
    public void PausedEntryAndProtectionOffLetTheLaunchThrough()
    {
        var blocked = new List<BlockedAttemptEventArgs>();
        // Both a paused entry and protection switched off let the run exit with 0; the list is
        // shared, so the final Empty covers both runs.
        var paused = Protecting(application => application.IsEnabled = false);
        using (StartMonitor(paused, new AllowTokenService(), blocked))
            Assert.Equal(0, Launch("1"));

        var off = Protecting();
        off.ProtectionEnabled = false;
        using (StartMonitor(off, new AllowTokenService(), blocked))
            Assert.Equal(0, Launch("1"));
        Assert.Empty(blocked);
    }

    [Fact]
    public void MonitorHonoursTheScheduleOfItsClock()
    {
        // Monday to Friday, 09:00 to 17:00.
        var configuration = Protecting(application =>
        {
            application.ScheduleEnabled = true;
            application.ScheduleStartMinutes = 9 * 60;
            application.ScheduleEndMinutes = 17 * 60;
            // 0b0111110 is 62: bits 1 to 5 are set, while Sunday (bit 0) and Saturday (bit 6) are
            // clear.
            application.ScheduleDaysMask = 0b0111110;
        });
        var blocked = new List<BlockedAttemptEventArgs>();

        // The fixed clock reads Monday 18:00, minute 1080, past the end at 1020, so the run
        // completes; at 10:00, minute 600, the next monitor ends it.
        using (StartMonitor(configuration, new AllowTokenService(), blocked, () => new DateTime(2026, 12, 14, 18, 0, 0)))
            Assert.Equal(0, Launch("1"));
        Assert.Empty(blocked);

        using (StartMonitor(configuration, new AllowTokenService(), blocked, () => new DateTime(2026, 12, 14, 10, 0, 0)))
            Assert.NotEqual(0, Launch("5"));
        Assert.Equal(1, BlockedCount(blocked, 1));
    }

    [Theory]
    // 2026-12-14 is a Monday; the window runs 22:00 to 06:00 on Fridays only.
    [InlineData(18, 23, 0, true)]   // Friday night
    [InlineData(19, 5, 59, true)]   // Saturday morning belongs to Friday
    [InlineData(19, 6, 0, false)]   // the end is not inside
    [InlineData(19, 23, 0, false)]  // Saturday night is no Friday
    [InlineData(18, 5, 0, false)]   // Friday morning belongs to Thursday
    public void OvernightWindowBelongsToTheDayItBegan(int day, int hour, int minute, bool expected)
    {
        // The start at 1320 lies after the end at 360, so the window crosses midnight; the mask 1
        // << 5 is 32, Friday only. Saturday 05:59 is minute 359, below 360, so it still counts for
        // Friday.
        var application = new ProtectedApplication
        {
            ScheduleEnabled = true,
            ScheduleStartMinutes = 22 * 60,
            ScheduleEndMinutes = 6 * 60,
            ScheduleDaysMask = 1 << (int)DayOfWeek.Friday
        };

        Assert.Equal(expected, ProtectionMonitor.IsScheduledNow(application, new DateTime(2026, 12, day, hour, minute, 0)));
    }

    [Fact]
    public void EndOfDayWindowCoversTheLastMinute()
    {
        var application = new ProtectedApplication { ScheduleEnabled = true, ScheduleStartMinutes = 0, ScheduleEndMinutes = 1440, ScheduleDaysMask = 1 << (int)DayOfWeek.Sunday };

        // The end of 1440 is 24 × 60; Sunday 23:59 is minute 1439, below it, while the following
        // midnight is Monday, outside mask 1.
        Assert.True(ProtectionMonitor.IsScheduledNow(application, new DateTime(2026, 12, 13, 23, 59, 0)));
        Assert.False(ProtectionMonitor.IsScheduledNow(application, new DateTime(2026, 12, 14, 0, 0, 0)));
    }

    [Fact]
    public void ExportedPoliciesImportIntoAnotherConfiguration()
    {
        var source = Protecting(application =>
        {
            application.Policy = LockPolicy.Deny;
            application.VerifyFileIdentity = true;
            application.ScheduleEnabled = true;
            application.ScheduleStartMinutes = 60;
            application.ScheduleEndMinutes = 120;
            application.ScheduleDaysMask = 1;
        });
        var policyFile = _folder.Combine("policies.falpolicy");
        PolicyTransferService.Export(policyFile, source.ProtectedApplications);
        var service = new ConfigurationService(_folder.Combine("other", "settings.dat"));

        // The receiving configuration keeps its language while the entry comes from the file, and
        // the service's not-yet-existing folder is created on saving.
        var imported = PolicyTransferService.ImportAndPersist(policyFile, new AppConfiguration { Language = "ar" }, service);

        var saved = service.Load();
        Assert.Equal("ar", saved.Language);
        var entry = Assert.Single(saved.ProtectedApplications);
        var original = source.ProtectedApplications[0];
        Assert.Equal((original.Path, original.Sha256, LockPolicy.Deny, true, true, 60, 120, 1),
            (entry.Path, entry.Sha256, entry.Policy, entry.VerifyFileIdentity, entry.ScheduleEnabled, entry.ScheduleStartMinutes, entry.ScheduleEndMinutes, entry.ScheduleDaysMask));
        Assert.Single(imported.ProtectedApplications);
    }

    [Fact]
    public void ImportOverAProtectedPathReplacesItsPolicy()
    {
        var service = new ConfigurationService(_folder.Combine("state", "settings.dat"));
        var current = Protecting();
        service.Save(current);
        var policyFile = _folder.Combine("policies.falpolicy");
        // A separate entry for the same path, set to Deny.
        PolicyTransferService.Export(policyFile, Protecting(application => application.Policy = LockPolicy.Deny).ProtectedApplications);

        var updated = PolicyTransferService.ImportAndPersist(policyFile, current, service);

        var entry = Assert.Single(service.Load().ProtectedApplications);
        Assert.Equal(LockPolicy.Deny, entry.Policy);
        // The saved entry keeps current's Id, so the import changed the policy of the entry
        // already there.
        Assert.Equal(current.ProtectedApplications[0].Id, entry.Id);
        // current itself still holds Allow; the import returned a changed copy.
        Assert.Equal(LockPolicy.Allow, Assert.Single(current.ProtectedApplications).Policy);
        Assert.Equal(LockPolicy.Deny, updated.ProtectedApplications[0].Policy);
    }

    [Fact]
    public void BadPolicyFileThrowsAndLeavesTheSettingsAsTheyWere()
    {
        var service = new ConfigurationService(_folder.Combine("state", "settings.dat"));
        var current = Protecting();
        service.Save(current);
        var malformed = _folder.Combine("malformed.falpolicy");
        File.WriteAllText(malformed, "[{\"Name\": ");
        var missingTarget = _folder.Combine("missing.falpolicy");
        var gone = ApplicationCatalogService.Create(_folder.CopyTarget("Gone.exe"));
        PolicyTransferService.Export(missingTarget, [gone]);
        // This file is well formed, but the path it names is gone.
        File.Delete(gone.Path);

        Assert.Throws<InvalidDataException>(() => PolicyTransferService.ImportAndPersist(malformed, current, service));
        Assert.Throws<InvalidDataException>(() => PolicyTransferService.ImportAndPersist(missingTarget, current, service));

        // The saved entry keeps its Id, so neither failed import wrote the settings.
        Assert.Equal(current.ProtectedApplications[0].Id, Assert.Single(service.Load().ProtectedApplications).Id);
    }

    [Fact]
    public void StartupRegistrationReadsBackItsState()
    {
        StartupService.SetEnabled(true);
        Assert.Equal(new StartupState(true, true), StartupService.GetState());

        // A Run value of the same name pointing at another executable still reads as registered,
        // but the second flag turns false.
        using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
            run.SetValue("FreeAppLock", "\"C:\\Elsewhere\\FreeAppLock.exe\" --background");
        Assert.Equal(new StartupState(true, false), StartupService.GetState());

        // Ends disabled because Registry.CurrentUser keeps its values for the whole test process.
        StartupService.SetEnabled(false);
        Assert.False(StartupService.GetState().IsEnabled);
    }

    [Fact]
    public void ChangedTargetBytesReadAsReplacedOnlyWhenVerified()
    {
        var application = ApplicationCatalogService.Create(_target);
        application.VerifyFileIdentity = true;
        Assert.Equal(TargetHealth.Healthy, ApplicationCatalogService.GetHealth(application));

        var bytes = File.ReadAllBytes(_target);
        // XOR with 0xFF always changes the last byte and keeps the length, so only the content
        // differs.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(_target, bytes);

        Assert.Equal(TargetHealth.Replaced, ApplicationCatalogService.GetHealth(application));
        application.VerifyFileIdentity = false;
        // With identity checking off, the changed file reads as Unverified instead of Replaced.
        Assert.Equal(TargetHealth.Unverified, ApplicationCatalogService.GetHealth(application));
        File.Delete(_target);
        Assert.Equal(TargetHealth.Missing, ApplicationCatalogService.GetHealth(application));
    }
}
