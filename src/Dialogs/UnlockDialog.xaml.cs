using System.Windows;
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;

namespace FreeAppLock.App.Dialogs;

public partial class UnlockDialog : Window
{
    private readonly AuthenticationService _authentication;
    private readonly Action<PasswordCredential, PasswordCredential> _commitPasswordReset;
    private readonly Action _resetLocalData;
    public RecoveryAccessResult RecoveryResult { get; private set; }
    public UnlockDuration SelectedDuration { get; private set; } = UnlockDuration.Once;

    /// <summary>
    /// With an application name the dialog unlocks that launch for a chosen time; without one it
    /// only confirms the owner. verificationOnly hides the durations.
    /// </summary>
    public UnlockDialog(AuthenticationService authentication,
        string? applicationName,
        bool verificationOnly,
        Action<PasswordCredential, PasswordCredential> commitPasswordReset,
        Action resetLocalData)
    {
        _authentication = authentication;
        _commitPasswordReset = commitPasswordReset;
        _resetLocalData = resetLocalData;
        InitializeComponent();
        FlowDirection = LocalizationService.FlowDirection;
        TitleText.Text = applicationName is null
            ? LocalizationService.Get("VerifyTitle")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.Get("UnlockTitle"), applicationName);
        Title = TitleText.Text;
        UnlockButton.Content = LocalizationService.Get("Unlock");
        DurationCombo.ItemsSource = Enum.GetValues<UnlockDuration>()
            .Select(duration => new KeyValuePair<UnlockDuration, string>(duration, LocalizationService.Get("Duration" + duration)))
            .ToArray();
        DurationCombo.SelectedIndex = 0;
        DurationCombo.Visibility = verificationOnly ? Visibility.Collapsed : Visibility.Visible;
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // Nothing is verified while a lockout is running.
        if (_authentication.RetryAfter > TimeSpan.Zero)
        {
            ErrorText.Text = RecoveryAccessDialog.TryAgainInText(_authentication.RetryAfter);
            return;
        }

        var secret = PasswordInput.Password;
        UnlockButton.IsEnabled = false;
        UnlockButton.Content = LocalizationService.Get("Verifying");
        try
        {
            // Runs off the UI thread so the dialog stays responsive while the hash is computed.
            var valid = await Task.Run(() => _authentication.Verify(secret));
            PasswordInput.Clear();
            // The dialog may have been cancelled while the secret was checked.
            if (!IsVisible) return;
            if (!valid)
            {
                ErrorText.Text = _authentication.RetryAfter > TimeSpan.Zero
                    ? RecoveryAccessDialog.TryAgainInText(_authentication.RetryAfter)
                    : LocalizationService.Get("IncorrectPassword");
                return;
            }

            if (DurationCombo.SelectedItem is KeyValuePair<UnlockDuration, string> selected)
                SelectedDuration = selected.Key;
            DialogResult = true;
            Close();
        }
        finally
        {
            UnlockButton.IsEnabled = true;
            UnlockButton.Content = LocalizationService.Get("Unlock");
        }
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var recovery = new RecoveryAccessDialog(_authentication, _commitPasswordReset, _resetLocalData) { Owner = this };
        recovery.ShowDialog();
        if (recovery.Result == RecoveryAccessResult.None) return;
        // A reset never unlocks by itself: the dialog closes without a DialogResult of true.
        RecoveryResult = recovery.Result;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
