/*
 * Covers the settings file and its backup, password and recovery-code checks with lockout, reset
 * after forgotten credentials, and the language tables. Each test has its own TestFolder, and the
 * settings path sits in a state subfolder that does not exist yet, so tests can stage damage, a
 * directory or a link there. SetUp returns a German configuration with a master password and a
 * recovery code.
 */
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;

namespace FreeAppLock.Tests;

public sealed class SettingsTests : IDisposable
{
    private const string Password = "Correct horse battery";
    private readonly TestFolder _folder = new();
    private readonly string _settings;

    public SettingsTests() => _settings = _folder.Combine("state", "settings.dat");

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The plain recovery code comes back through out, because the configuration holds only its
    /// credential.
    /// </summary>
    private static AppConfiguration SetUp(out string recoveryCode)
    {
        recoveryCode = PasswordService.GenerateRecoveryCode();
        return new AppConfiguration
        {
            Language = "de",
            MasterPassword = PasswordService.Create(Password, 10_000),
            RecoveryCode = PasswordService.Create(recoveryCode, 10_000)
        };
    }

    [Fact]
    public void SetupIsSavedAndItsSecretsVerifyAfterLoading()
    {
        // Saved and loaded through separate service instances, so only the file carries the state.
        new ConfigurationService(_settings).Save(SetUp(out var recoveryCode));

        var loaded = new ConfigurationService(_settings).LoadDetailed();
        var authentication = new AuthenticationService(() => loaded.Configuration);

        Assert.Equal(ConfigurationLoadStatus.Loaded, loaded.Status);
        Assert.Equal("de", loaded.Configuration.Language);
        // Four groups of five characters from A–Z and 2–9, joined by hyphens; Verify also accepts
        // the code without hyphens and in lower case.
        Assert.Matches("^[A-Z2-9]{5}(-[A-Z2-9]{5}){3}$", recoveryCode);
        Assert.True(authentication.Verify(Password));
        Assert.True(authentication.Verify(recoveryCode.Replace("-", string.Empty).ToLowerInvariant()));
        Assert.False(authentication.Verify("Correct horse battery!"));
        // Recovery accepts the recovery code only, never the master password.
        Assert.False(authentication.VerifyRecoveryCode(Password));
        Assert.True(authentication.VerifyRecoveryCode(recoveryCode.ToLowerInvariant()));
    }

    [Fact]
    public void NothingSavedLoadsAsFirstRun()
    {
        var result = new ConfigurationService(_settings).LoadDetailed();

        Assert.Equal(ConfigurationLoadStatus.FirstRun, result.Status);
        // Loading with nothing saved creates no folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(_settings)));
    }

    [Fact]
    public void DamagedPrimaryComesBackFromTheBackupAndIsPreserved()
    {
        var service = new ConfigurationService(_settings);
        service.Save(SetUp(out _));
        // The second save leaves the first, in German, as the backup, which recovery returns once
        // the primary is damaged.
        service.Save(new AppConfiguration { Language = "ar" });
        File.WriteAllText(_settings, "damaged-primary");

        var result = service.LoadDetailed();

        Assert.Equal(ConfigurationLoadStatus.RecoveredFromBackup, result.Status);
        Assert.Equal("de", result.Configuration.Language);
        Assert.Equal("damaged-primary", File.ReadAllText(result.PreservedPath!));
        // A fresh service then loads normally, so recovery rewrote the primary.
        Assert.Equal(ConfigurationLoadStatus.Loaded, new ConfigurationService(_settings).LoadDetailed().Status);
    }

    [Fact]
    public void BothCopiesDamagedFailsClosed()
    {
        var service = new ConfigurationService(_settings);
        service.Save(SetUp(out _));
        service.Save(SetUp(out _));
        File.WriteAllText(_settings, "damaged-primary");
        // Two saves make a backup exist; both copies are then damaged.
        File.WriteAllText(_settings + ".bak", "damaged-backup");

        var result = service.LoadDetailed();

        Assert.Equal(ConfigurationLoadStatus.Failed, result.Status);
        // Failure yields a configuration with protection off; Load turns the same failure into
        // InvalidDataException.
        Assert.False(result.Configuration.ProtectionEnabled);
        Assert.Throws<InvalidDataException>(() => service.Load());
    }

    [Fact]
    public void DirectoryInThePrimarysPlaceFailsAndIsLeftAsItWas()
    {
        Directory.CreateDirectory(_settings);
        var sentinel = Path.Combine(_settings, "sentinel.txt");
        File.WriteAllText(sentinel, "must-remain");

        var result = new ConfigurationService(_settings).LoadDetailed();

        Assert.Equal(ConfigurationLoadStatus.Failed, result.Status);
        Assert.Equal("must-remain", File.ReadAllText(sentinel));
        // Saving over the directory throws instead of removing it.
        Assert.Throws<InvalidDataException>(() => new ConfigurationService(_settings).Save(new AppConfiguration()));
    }

    [Fact]
    public void LinkedSettingsDirectoryIsRefused()
    {
        var real = _folder.Combine("real");
        Directory.CreateDirectory(real);
        // state is a directory link to real.
        Directory.CreateSymbolicLink(_folder.Combine("state"), real);

        Assert.ThrowsAny<InvalidDataException>(() => new ConfigurationService(_settings).Save(new AppConfiguration()));
        Assert.Equal(ConfigurationLoadStatus.Failed, new ConfigurationService(_settings).LoadDetailed().Status);
        // Nothing was written through the link.
        Assert.Empty(Directory.GetFileSystemEntries(real));
    }

    [Fact]
    public void ResetForForgottenCredentialsArchivesBothCopiesAndKeepsOnlyTheLanguage()
    {
        var service = new ConfigurationService(_settings);
        var configuration = SetUp(out _);
        configuration.ProtectionEnabled = true;
        service.Save(configuration);
        // Two saves give a primary and a backup, hence two archived files.
        service.Save(configuration);

        var archived = service.ResetForForgottenCredentials("de");

        Assert.Equal(2, archived.Count);
        Assert.All(archived, path => Assert.True(File.Exists(path)));
        var fresh = service.LoadDetailed();
        Assert.Equal(ConfigurationLoadStatus.Loaded, fresh.Status);
        // Only the language passed in survives; both secrets are cleared and protection is off.
        Assert.Equal("de", fresh.Configuration.Language);
        Assert.Null(fresh.Configuration.MasterPassword);
        Assert.Null(fresh.Configuration.RecoveryCode);
        Assert.False(fresh.Configuration.ProtectionEnabled);
        Assert.Throws<InvalidDataException>(() => service.ResetForForgottenCredentials("xx"));
    }

    [Fact]
    public void ThreeWrongSecretsLockOutEvenTheRightOne()
    {
        var configuration = SetUp(out _);
        var authentication = new AuthenticationService(() => configuration);

        Assert.False(authentication.Verify("wrong 1"));
        Assert.False(authentication.Verify("wrong 2"));
        // Two failures do not lock yet.
        Assert.Equal(TimeSpan.Zero, authentication.RetryAfter);
        Assert.False(authentication.Verify("wrong 3"));

        Assert.True(authentication.RetryAfter > TimeSpan.Zero);
        // The third failure starts a wait in which even the right password fails; after the wait
        // plus 50 ms, the password works again.
        Assert.False(authentication.Verify(Password));
        Thread.Sleep(authentication.RetryAfter + TimeSpan.FromMilliseconds(50));
        Assert.True(authentication.Verify(Password));
    }

    [Fact]
    public void MissingOrMalformedCredentialNeverVerifies()
    {
        Assert.False(PasswordService.Verify(Password, null));
        // A salt that is not Base64 gives false instead of an exception.
        Assert.False(PasswordService.Verify(Password, new PasswordCredential { Iterations = 10_000, Salt = "not base64!", Hash = "x" }));
    }

    [Fact]
    public void EveryLanguageHasTheKeysOfEnglishAndArabicIsRightToLeft()
    {
        var english = LocalizationService.Texts["en"].Keys.Order().ToArray();
        foreach (var language in LocalizationService.Languages)
            Assert.Equal(english, LocalizationService.Texts[language.Code].Keys.Order().ToArray());
        // The Arabic retry text keeps its {0} placeholder.
        Assert.Contains("{0}", LocalizationService.Texts["ar"]["TryAgainIn"]);

        var activity = new ActivityRecord { Action = "ActionBlocked", Detail = "free text" };
        try
        {
            LocalizationService.SetLanguage("ar");
            Assert.Equal(System.Windows.FlowDirection.RightToLeft, LocalizationService.FlowDirection);
            // DisplayAction looks Action up as a text key, while Detail is shown unchanged.
            Assert.Equal(LocalizationService.Texts["ar"]["ActionBlocked"], activity.DisplayAction);
            Assert.Equal("free text", activity.DisplayDetail);
            // An unknown code falls back to English and left-to-right.
            LocalizationService.SetLanguage("xx");
            Assert.Equal("en", LocalizationService.CurrentLanguage);
            Assert.Equal(System.Windows.FlowDirection.LeftToRight, LocalizationService.FlowDirection);
        }
        finally
        {
            // The language is static state, so English is restored for the other tests.
            LocalizationService.SetLanguage("en");
        }
    }
}
