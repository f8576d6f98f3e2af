/*
 * Lets a user who lost the master password either reset it with a recovery code or, after a
 * warning, wipe local data. The reset path checks the lockout first, then validates the new
 * password and verifies the code off the UI thread. It then hashes the new password and a fresh
 * recovery code and passes both to the caller's commit callback before showing the new code.
 * Result tells the caller which action happened.
 */
using System.Windows;
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;

namespace FreeAppLock.App.Dialogs;

public partial class RecoveryAccessDialog : Window
{
    private readonly AuthenticationService _authentication;
    /// <summary>
    /// Receives the new password credential first and the new recovery credential second.
    /// </summary>
    private readonly Action<PasswordCredential, PasswordCredential> _commitPasswordReset;
    private readonly Action _resetLocalData;
    private System.Windows.Threading.DispatcherTimer? _clipboardTimer;
    /// <summary>
    /// Holds the code generated after a successful verification. While it is empty, copying does
    /// nothing.
    /// </summary>
    private string _newRecoveryCode = string.Empty;
    public RecoveryAccessResult Result { get; private set; }

    public RecoveryAccessDialog(AuthenticationService authentication,
        Action<PasswordCredential, PasswordCredential> commitPasswordReset,
        Action resetLocalData)
    {
        _authentication = authentication;
        _commitPasswordReset = commitPasswordReset;
        _resetLocalData = resetLocalData;
        InitializeComponent();
        FlowDirection = LocalizationService.FlowDirection;
        Loaded += (_, _) => RecoveryInput.Focus();
    }

    /// <summary>
    /// The lockout message, shared with UnlockDialog. The seconds are rounded up, so 0.2 s left
    /// shows as 1.
    /// </summary>
    internal static string TryAgainInText(TimeSpan retryAfter) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.Get("TryAgainIn"), Math.Ceiling(retryAfter.TotalSeconds));

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // Checked before any input validation, so nothing is verified while a lockout is running.
        if (_authentication.RetryAfter > TimeSpan.Zero)
        {
            ErrorText.Text = TryAgainInText(_authentication.RetryAfter);
            return;
        }

        var recoveryCode = RecoveryInput.Password;
        var password = NewPasswordInput.Password;
        // Ten characters is the minimum, so a nine-character password stops here and a
        // ten-character one goes on.
        if (password.Length < 10)
        {
            ErrorText.Text = LocalizationService.Get("PasswordTooShort");
            return;
        }
        if (!string.Equals(password, ConfirmPasswordInput.Password, StringComparison.Ordinal))
        {
            ErrorText.Text = LocalizationService.Get("PasswordsMismatch");
            return;
        }

        // Disabling the button keeps a second click from starting another verification while this
        // one awaits. The finally block restores it on every exit path.
        ResetPasswordButton.IsEnabled = false;
        ResetPasswordButton.Content = LocalizationService.Get("Verifying");
        try
        {
            // Verification runs on a thread-pool thread with the captured string, so the window
            // stays responsive.
            var valid = await Task.Run(() => _authentication.VerifyRecoveryCode(recoveryCode));
            // The field is cleared whether or not the code matched, so every attempt must be
            // retyped.
            RecoveryInput.Clear();
            if (!valid)
            {
                // A failed attempt can itself start a lockout, and then the wait is shown instead
                // of the generic error.
                ErrorText.Text = _authentication.RetryAfter > TimeSpan.Zero
                    ? TryAgainInText(_authentication.RetryAfter)
                    : LocalizationService.Get("InvalidRecoveryCode");
                return;
            }

            // The used code is replaced by a new one, and both the code and the password are
            // hashed in one background task.
            _newRecoveryCode = PasswordService.GenerateRecoveryCode();
            var replacements = await Task.Run(() => (
                Password: PasswordService.Create(password),
                Recovery: PasswordService.Create(_newRecoveryCode)));
            // The callback runs on the UI thread. If it throws, the catch shows the message and
            // the view stays on the reset step.
            _commitPasswordReset(replacements.Password, replacements.Recovery);
            NewPasswordInput.Clear();
            ConfirmPasswordInput.Clear();
            RecoveryCodeText.Text = _newRecoveryCode;
            // Result is set before the view switches, so the caller sees PasswordReset however the
            // dialog is later closed.
            Result = RecoveryAccessResult.PasswordReset;
            ResetStep.Visibility = Visibility.Collapsed;
            RecoveryStep.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            ResetPasswordButton.IsEnabled = true;
            ResetPasswordButton.Content = LocalizationService.Get("ResetMasterPassword");
        }
    }

    private void ResetLocalData_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, and anything other than Yes leaves the data untouched.
        if (System.Windows.MessageBox.Show(
                LocalizationService.Get("ResetLocalDataWarning"),
                LocalizationService.Get("ResetLocalDataTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            _resetLocalData();
            Result = RecoveryAccessResult.LocalDataReset;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure Result is left unchanged and the dialog stays open.
            ErrorText.Text = ex.Message;
        }
    }

    private void CopyRecovery_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_newRecoveryCode)) return;
        System.Windows.Clipboard.SetText(_newRecoveryCode);
        // Stopping any earlier timer means only the latest copy schedules a clear.
        _clipboardTimer?.Stop();
        _clipboardTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _clipboardTimer.Tick += (_, _) =>
        {
            _clipboardTimer?.Stop();
            // The clipboard is cleared only if it still holds this code, so text copied meanwhile
            // survives. Clipboard access errors are ignored.
            try { if (System.Windows.Clipboard.ContainsText()
                    && string.Equals(System.Windows.Clipboard.GetText(), _newRecoveryCode, StringComparison.Ordinal))
                    System.Windows.Clipboard.Clear(); } catch { }
        };
        _clipboardTimer.Start();
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
