/*
 * Runs an end-to-end check of the protection services against a copied system executable in a
 * scratch folder under the temp directory, then writes a JSON report of named pass/fail results.
 * RunAsync first saves and reloads a configuration and authenticates. It then launches the
 * protected copy while a ProtectionMonitor runs, once expecting a block and once after a one-time
 * grant. Finally it damages the saved state to test backup recovery and places directories where
 * state files belong. Each Check call appends a result and counts failures, and exceptions become
 * failed checks. The run folder is removed only if it carries the owner marker, and the report is
 * written last. The exit code is 64 for a refused report path, 0 when all checks pass and 2
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

internal static class ServiceIntegrationVerifier
{
    /// <summary>
    /// DeleteOwnedRunFolder requires this file to be present, so only folders created by
    /// CreateOwnedRunFolder are removed.
    /// </summary>
    private const string OwnerMarkerName = ".free-app-lock-product-qa";

    private static string QaRoot => Path.GetFullPath(Path.Combine(Path.GetTempPath(), "FreeAppLock.ProductQA"));

    /// <summary>
    /// The report must be a new .json file directly inside QaRoot, not in a subfolder. Any
    /// exception while resolving the path yields false.
    /// </summary>
    public static bool IsPermittedReportPath(string candidate)
    {
        try
        {
            string full = Path.GetFullPath(candidate);
            return string.Equals(Path.GetDirectoryName(full), QaRoot, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetExtension(full), ".json", StringComparison.OrdinalIgnoreCase)
                && !File.Exists(full);
        }
        catch
        {
            return false;
        }
    }

    public static async Task<int> RunAsync(string reportPath)
    {
        // The method returns before anything is created, so a refused path leaves no folder and no
        // report.
        if (!IsPermittedReportPath(reportPath)) return 64;
        string runRoot = CreateOwnedRunFolder();
        var results = new List<object>(); int failures = 0;
        try
        {
            string statePath = Path.Combine(runRoot, "state", "settings.dat");
            string target = Path.Combine(runRoot, "FreeAppLock-Product-E2E.exe");
            // The copy is a real executable at a per-run unique path, so the monitor sees a target
            // that no earlier run registered.
            File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ping.exe"), target);
            string phrase = "Product QA phrase 123";
            // The master password is built from the same phrase that the authentication check
            // verifies later.
            var configuration = new AppConfiguration
            {
                ProtectionEnabled = true,
                MasterPassword = PasswordService.Create(phrase, 20_000),
                RecoveryCode = PasswordService.Create("ABCDE-FGHJK-LMNPQ-RSTUV", 20_000)
            };
            var application = ApplicationCatalogService.Create(target);
            application.Name = "Product QA target";
            configuration.ProtectedApplications.Add(application);
            var configurationService = new ConfigurationService(statePath);
            configurationService.Save(configuration);
            var loaded = configurationService.LoadDetailed();
            Check("setup-saved-and-loaded", loaded.Status == ConfigurationLoadStatus.Loaded &&
                loaded.Configuration.ProtectedApplications.Count == 1, loaded.Status.ToString());
            // The authentication service and the monitor read the reloaded configuration, so they
            // exercise what was persisted rather than the object built above.
            var authentication = new AuthenticationService(() => loaded.Configuration);
            Check("owner-authentication", authentication.Verify(phrase),
                "master password verified through product authentication service");
            // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises
            // BlockedAttempt.
            var tokens = new AllowTokenService(); var blockedSource = new TaskCompletionSource<BlockedAttemptEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            int blockedCount = 0;
            using var monitor = new ProtectionMonitor(() => loaded.Configuration, tokens, null);
            monitor.BlockedAttempt += (_, args) => { Interlocked.Increment(ref blockedCount); blockedSource.TrySetResult(args); };
            // The 600 ms pause gives the monitor time to start before Health is read.
            monitor.Start(); await Task.Delay(600).ConfigureAwait(false);
            Check("monitor-healthy", monitor.Health == MonitorHealth.Running, monitor.Health.ToString());
            Process? denied = null; Process? approved = null;
            try
            {
                // Thirty pings run long enough that an exit within the 3 s wait below points to
                // termination, not normal completion.
                denied = Process.Start(new ProcessStartInfo(target, "-n 30 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runRoot });
                // If no block arrives within 8 s, WaitAsync throws a TimeoutException, which the
                // outer catch records as a failed check.
                BlockedAttemptEventArgs blocked = await blockedSource.Task.WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
                Check("new-target-observed", string.Equals(blocked.Path, target, StringComparison.OrdinalIgnoreCase), blocked.Path);
                Check("denied-process-terminated", blocked.Terminated && denied is not null && denied.WaitForExit(3_000), $"terminated={blocked.Terminated}");
                // The one-time grant should let the next launch of the same path run to a normal
                // exit code of 0.
                tokens.Grant(target, UnlockDuration.Once);
                approved = Process.Start(new ProcessStartInfo(target, "-n 2 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runRoot });
                bool approvedExited = approved is not null && approved.WaitForExit(8_000);
                Check("approved-original-activation-completes", approvedExited && approved!.ExitCode == 0,
                    approvedExited ? $"exit={approved!.ExitCode}; args and working directory supplied by original owner launch" : "timeout");
                // The pause lets any late block event arrive. Exactly one event, plus TryAllow
                // returning false, shows that the approved launch used the grant.
                await Task.Delay(500).ConfigureAwait(false);
                Check("one-launch-token-consumed", Volatile.Read(ref blockedCount) == 1 && !tokens.TryAllow(target), $"blockedEvents={Volatile.Read(ref blockedCount)}");
            }
            finally
            {
                // Kill(true) also ends child processes, so a check failure never leaves a running
                // ping behind.
                if (denied is not null && !denied.HasExited) denied.Kill(true);
                if (approved is not null && !approved.HasExited) approved.Kill(true);
                denied?.Dispose(); approved?.Dispose();
            }
            // After a different configuration is saved and the primary file is overwritten with
            // junk, the check expects recovery to return the earlier one-application
            // configuration, not the just-saved empty one.
            configurationService.Save(new AppConfiguration { Language = "de" });
            File.WriteAllBytes(statePath, System.Text.Encoding.UTF8.GetBytes("damaged-primary"));
            var recovered = configurationService.LoadDetailed();
            Check("validated-backup-recovery", recovered.Status == ConfigurationLoadStatus.RecoveredFromBackup &&
                recovered.Configuration.ProtectedApplications.Count == 1 && recovered.PreservedPath is not null, recovered.Status.ToString());
            // The empty suffix puts a directory at settings.dat itself, and ".bak" puts one at
            // settings.dat.bak. Each case expects Failed with the sentinel file left intact.
            foreach (string occupied in new[] { string.Empty, ".bak" })
            {
                string occupiedPath = Path.Combine(runRoot, "occupied-" + (occupied.Length == 0 ? "primary" : "backup"), "settings.dat");
                Directory.CreateDirectory(Path.GetDirectoryName(occupiedPath)!);
                // For the backup pass this gives …\occupied-backup\settings.dat.bak as a
                // directory.
                string root = occupiedPath + occupied;
                Directory.CreateDirectory(root); string sentinel = Path.Combine(root, "external-sentinel.txt"); File.WriteAllText(sentinel, "must-remain");
                var result = new ConfigurationService(occupiedPath).LoadDetailed();
                Check("directory-occupant-fails-closed-" + (occupied.Length == 0 ? "primary" : "backup"), result.Status == ConfigurationLoadStatus.Failed && File.ReadAllText(sentinel) == "must-remain", result.Status.ToString());
            }
        }
        catch (Exception error) { Check("unhandled-service-integration-exception", false, error.ToString()); }
        finally
        {
            try
            {
                // A cleanup failure becomes a check result, so the report is still written.
                DeleteOwnedRunFolder(runRoot);
            }
            catch (Exception error) { Check("owned-qa-cleanup", false, error.Message); }
        }
        await WriteReportAsync(reportPath, "service-integration", results, failures).ConfigureAwait(false);
        return failures == 0 ? 0 : 2;
        // The local function captures results and failures, so the catch blocks can record checks
        // too.
        void Check(string name, bool passed, string detail) { results.Add(new { Name = name, Passed = passed, Detail = detail }); if (!passed) failures++; }
    }

    /// <summary>
    /// Creates a new run folder under QaRoot, owned through its marker file.
    /// </summary>
    internal static string CreateOwnedRunFolder()
    {
        Directory.CreateDirectory(QaRoot);
        // The "N" format gives 32 hex digits with no hyphens, so each run gets a distinct folder.
        string runRoot = Path.Combine(QaRoot, "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runRoot);
        string ownerMarker = Path.Combine(runRoot, OwnerMarkerName);
        File.WriteAllText(ownerMarker, "owned product QA workspace");
        return runRoot;
    }

    internal static void DeleteOwnedRunFolder(string runRoot)
    {
        string ownerMarker = Path.Combine(runRoot, OwnerMarkerName);
        // The trailing separator means neither QaRoot itself nor a sibling such as
        // FreeAppLock.ProductQA2 passes the prefix test.
        string full = Path.GetFullPath(runRoot); string prefix = QaRoot + Path.DirectorySeparatorChar;
        // If either condition fails, nothing is deleted and no error is raised.
        if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && File.Exists(ownerMarker)) Directory.Delete(full, true);
    }

    internal static async Task WriteReportAsync(string reportPath, string harness, List<object> results, int failures)
    {
        var report = new { Product = "Free App Lock", Version = "8.0.0", Harness = harness, Checks = results.Count, Failures = failures, Passed = failures == 0, Utc = DateTimeOffset.UtcNow, Results = results };
        // The report is first written to a uniquely named staging file beside it and then moved
        // into place. Move without overwrite throws if the report path exists by then.
        string staging = reportPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(staging, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8).ConfigureAwait(false);
        File.Move(staging, reportPath);
    }
}
