using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

/// <summary>
/// Checks the core without launching processes: setup, authentication, lockout, allow tokens,
/// policy transfer and backup recovery, in an owned run folder under the same QA root and with the
/// same report rules as ServiceIntegrationVerifier.
/// </summary>
internal static class CoreIntegrationVerifier
{
    public static bool IsPermittedReportPath(string candidate) => ServiceIntegrationVerifier.IsPermittedReportPath(candidate);

    /// <summary>
    /// Returns 64 for a rejected report path, 2 if any check failed, and 0 if all passed.
    /// </summary>
    public static async Task<int> RunAsync(string reportPath)
    {
        if (!IsPermittedReportPath(reportPath)) return 64;
        string runRoot = ServiceIntegrationVerifier.CreateOwnedRunFolder();
        var results = new List<object>(); int failures = 0;
        try
        {
            string statePath = Path.Combine(runRoot, "state", "settings.dat");
            string phrase = "Core QA phrase 123";
            string recoveryCode = PasswordService.GenerateRecoveryCode();
            var configuration = new AppConfiguration
            {
                MasterPassword = PasswordService.Create(phrase, 20_000),
                RecoveryCode = PasswordService.Create(recoveryCode, 20_000)
            };
            var configurationService = new ConfigurationService(statePath);
            configurationService.Save(configuration);
            // A fresh service reads the file back, as the next start of the program would.
            var loaded = new ConfigurationService(statePath).LoadDetailed();
            Check("setup-saved-and-loaded", loaded.Status == ConfigurationLoadStatus.Loaded &&
                loaded.Configuration.MasterPassword is not null && loaded.Configuration.RecoveryCode is not null, loaded.Status.ToString());

            var authentication = new AuthenticationService(() => loaded.Configuration);
            Check("password-accepted", authentication.Verify(phrase), "master password");
            Check("recovery-code-accepted", authentication.Verify(recoveryCode.Replace("-", string.Empty).ToLowerInvariant()),
                "recovery code without dashes in lower case");

            var guarded = new AuthenticationService(() => loaded.Configuration);
            for (int attempt = 1; attempt <= 3; attempt++) guarded.Verify("wrong secret " + attempt);
            Check("lockout-after-three-failures", guarded.RetryAfter > TimeSpan.Zero && !guarded.Verify(phrase),
                $"retryAfter={guarded.RetryAfter.TotalSeconds:0.0}s");

            // A copy of this program gives the policy checks an executable at a new, unique path.
            string target = Path.Combine(runRoot, "FreeAppLock-Core.exe");
            File.Copy(Environment.ProcessPath!, target);
            var tokens = new AllowTokenService();
            tokens.Grant(target, UnlockDuration.Once);
            Check("once-token-allows-one-launch", tokens.TryAllow(target) && !tokens.TryAllow(target), "one launch, then spent");

            var application = ApplicationCatalogService.Create(target);
            application.Policy = LockPolicy.Deny;
            application.ScheduleEnabled = true;
            application.ScheduleStartMinutes = 22 * 60;
            application.ScheduleEndMinutes = 6 * 60;
            application.ScheduleDaysMask = 0b0111110;
            string policyPath = Path.Combine(runRoot, "policies.falpolicy");
            PolicyTransferService.Export(policyPath, [application]);
            var importService = new ConfigurationService(Path.Combine(runRoot, "import", "settings.dat"));
            PolicyTransferService.ImportAndPersist(policyPath, new AppConfiguration(), importService);
            var imported = importService.Load().ProtectedApplications;
            Check("policy-export-import", imported.Count == 1 &&
                string.Equals(imported[0].Path, target, StringComparison.OrdinalIgnoreCase) &&
                imported[0].Policy == LockPolicy.Deny && imported[0].ScheduleEnabled &&
                imported[0].ScheduleStartMinutes == application.ScheduleStartMinutes &&
                imported[0].ScheduleEndMinutes == application.ScheduleEndMinutes &&
                imported[0].ScheduleDaysMask == application.ScheduleDaysMask, $"imported={imported.Count}");

            // A second save leaves the first copy as the backup; then the primary is damaged.
            configurationService.Save(loaded.Configuration);
            File.WriteAllBytes(statePath, System.Text.Encoding.UTF8.GetBytes("damaged-primary"));
            var recovered = configurationService.LoadDetailed();
            Check("damaged-primary-recovered", recovered.Status == ConfigurationLoadStatus.RecoveredFromBackup &&
                recovered.Configuration.MasterPassword is not null && recovered.PreservedPath is not null, recovered.Status.ToString());
        }
        catch (Exception error) { Check("unhandled-core-exception", false, error.ToString()); }
        finally
        {
            try
            {
                ServiceIntegrationVerifier.DeleteOwnedRunFolder(runRoot);
            }
            catch (Exception error) { Check("owned-qa-cleanup", false, error.Message); }
        }
        await ServiceIntegrationVerifier.WriteReportAsync(reportPath, "core-p1", results, failures).ConfigureAwait(false);
        return failures == 0 ? 0 : 2;
        // Every check is recorded, and each failure raises the count that decides the exit code.
        void Check(string name, bool passed, string detail) { results.Add(new { Name = name, Passed = passed, Detail = detail }); if (!passed) failures++; }
    }
}
