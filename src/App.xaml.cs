/*
 * Routes WPF startup by command-line arguments. The two verification flags each run a verifier to
 * completion and exit with its result code, while rejected argument shapes exit with code 64.
 * Otherwise a named mutex, scoped per isolated session, allows one running instance before the
 * main window is created visible or hidden. OnExit releases that mutex and cleans up
 * isolated-session state.
 */
using System.Windows;
using FreeAppLock.App.Services;

namespace FreeAppLock.App;

public partial class App : System.Windows.Application
{
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length > 0 && e.Args[0].Equals("--verify-core-p1", StringComparison.OrdinalIgnoreCase))
        {
            // Exactly one argument must follow the flag and pass the verifier's path check, or the
            // run is skipped with code 64. The async run is blocked on synchronously so its result
            // becomes the exit code.
            int verificationExitCode = e.Args.Length == 2 && CoreIntegrationVerifier.IsPermittedReportPath(e.Args[1])
                ? CoreIntegrationVerifier.RunAsync(e.Args[1]).GetAwaiter().GetResult()
                : 64;
            Shutdown(verificationExitCode);
            return;
        }

        if (e.Args.Length > 0 && e.Args[0].Equals("--verify-service-integration", StringComparison.OrdinalIgnoreCase))
        {
            int verificationExitCode = e.Args.Length == 2 && ServiceIntegrationVerifier.IsPermittedReportPath(e.Args[1])
                ? ServiceIntegrationVerifier.RunAsync(e.Args[1]).GetAwaiter().GetResult()
                : 64;
            Shutdown(verificationExitCode);
            return;
        }

        if (e.Args.Any(arg => arg.Equals("--verify-product-e2e", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(64);
            return;
        }

        // The isolated-session flag is honoured only as the first of exactly two arguments, the
        // second being the session id.
        bool isolatedUiSession = e.Args.Length == 2 && e.Args[0].Equals("--isolated-ui-session", StringComparison.OrdinalIgnoreCase);
        if (isolatedUiSession && !AppPaths.TryConfigureIsolatedSession(e.Args[1]))
        {
            Shutdown(64);
            return;
        }

        // The flag anywhere else, for example after "--background", is rejected rather than
        // ignored.
        if (!isolatedUiSession && e.Args.Any(arg => arg.Equals("--isolated-ui-session", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(64);
            return;
        }

        // A session id "abc" yields a mutex name ending ".abc", so isolated sessions never block
        // the normal instance or each other.
        string instanceSuffix = AppPaths.IsolatedSessionId is null
            ? string.Empty
            : "." + AppPaths.IsolatedSessionId;
        _singleInstance = new Mutex(
            initiallyOwned: true,
            name: @"Local\FreeAppLock.UserMode.Instance" + instanceSuffix,
            createdNew: out bool createdNew);

        if (!createdNew)
        {
            // The mutex is not owned here, so it is nulled to keep OnExit from calling
            // ReleaseMutex, which throws on an unowned mutex.
            _singleInstance.Dispose();
            _singleInstance = null;
            System.Windows.MessageBox.Show(
                LocalizationService.Get("AlreadyRunning"),
                LocalizationService.Get("AppName"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        bool startHidden = e.Args.Any(arg => arg.Equals("--background", StringComparison.OrdinalIgnoreCase));
        var window = new MainWindow(startHidden);
        MainWindow = window;
        if (startHidden)
        {
            window.InitializeInBackground();
        }
        else
        {
            window.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        AppPaths.CleanupIsolatedSession();
        base.OnExit(e);
    }
}
