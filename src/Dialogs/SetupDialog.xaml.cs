/*
 * Collects a master password for first setup or a change and hashes it with a freshly generated
 * recovery code, then shows that code in a second step. The caller reads MasterCredential and
 * RecoveryCredential after closing, and both stay null until Create succeeds. The language picker
 * switches the app language live. A flag keeps the constructor's own selection from triggering
 * that switch.
 */
using System.Windows;
using System.Windows.Controls;
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;

namespace FreeAppLock.App.Dialogs;

public partial class SetupDialog : Window
{
    private string _recoveryCode = string.Empty;
    /// <summary>
    /// True while the constructor fills and selects the combo, so Language_Changed ignores that
    /// programmatic selection.
    /// </summary>
    private bool _changingLanguage;
    private System.Windows.Threading.DispatcherTimer? _clipboardTimer;
    public PasswordCredential? MasterCredential { get; private set; }
    public PasswordCredential? RecoveryCredential { get; private set; }
    public string SelectedLanguage { get; private set; } = "en";

    /// <summary>
    /// changeExisting only swaps the title text, and the flow is otherwise the same.
    /// </summary>
    public SetupDialog(bool changeExisting = false)
    {
        InitializeComponent();
        FlowDirection = LocalizationService.FlowDirection;
        _changingLanguage = true;
        SetupLanguageCombo.ItemsSource = LocalizationService.Languages;
        SelectedLanguage = LocalizationService.CurrentLanguage;
        // First throws if the current language code is missing from Languages.
        SetupLanguageCombo.SelectedItem = LocalizationService.Languages.First(item => item.Code == SelectedLanguage);
        _changingLanguage = false;
        if (changeExisting) TitleText.Text = LocalizationService.Get("NewPasswordTitle");
    }

    /// <summary>
    /// Switches straight to the recovery step with a fixed code string. No credentials are created,
    /// so both credential properties stay as they were.
    /// </summary>
    public void ApplyPreviewRecoveryStep()
    {
        _recoveryCode = "ABCDE-FGHJK-LMNPQ-RSTUV";
        RecoveryCodeText.Text = _recoveryCode;
        PasswordStep.Visibility = Visibility.Collapsed;
        RecoveryStep.Visibility = Visibility.Visible;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        var password = PasswordInput.Password;
        // The same ten-character minimum and exact ordinal match apply as in the recovery dialog's
        // reset.
        if (password.Length < 10)
        {
            ErrorText.Text = LocalizationService.Get("PasswordTooShort");
            return;
        }
        if (!string.Equals(password, ConfirmInput.Password, StringComparison.Ordinal))
        {
            ErrorText.Text = LocalizationService.Get("PasswordsMismatch");
            return;
        }

        CreateButton.IsEnabled = false;
        CreateButton.Content = LocalizationService.Get("Working");
        try
        {
            _recoveryCode = PasswordService.GenerateRecoveryCode();
            // Both hashes run in one background task, and the properties are assigned only after
            // both finish.
            var credentials = await Task.Run(() => (
                Master: PasswordService.Create(password),
                Recovery: PasswordService.Create(_recoveryCode)));
            MasterCredential = credentials.Master;
            RecoveryCredential = credentials.Recovery;
            RecoveryCodeText.Text = _recoveryCode;
            // The inputs are cleared only after the credentials exist, and then the view moves to
            // the recovery step.
            PasswordInput.Clear();
            ConfirmInput.Clear();
            PasswordStep.Visibility = Visibility.Collapsed;
            RecoveryStep.Visibility = Visibility.Visible;
        }
        finally
        {
            CreateButton.IsEnabled = true;
            CreateButton.Content = LocalizationService.Get("CreatePassword");
        }
    }

    private void CopyRecovery_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_recoveryCode)) return;
        System.Windows.Clipboard.SetText(_recoveryCode);
        // Only the latest copy schedules a clear one minute later.
        _clipboardTimer?.Stop();
        _clipboardTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _clipboardTimer.Tick += (_, _) =>
        {
            _clipboardTimer?.Stop();
            // The clipboard is cleared only if it still holds this code. Access errors are
            // ignored.
            try { if (System.Windows.Clipboard.ContainsText()
                    && string.Equals(System.Windows.Clipboard.GetText(), _recoveryCode, StringComparison.Ordinal))
                    System.Windows.Clipboard.Clear(); } catch { }
        };
        _clipboardTimer.Start();
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-LanguageOption selection is ignored as well.
        if (_changingLanguage || SetupLanguageCombo.SelectedItem is not LanguageOption option) return;
        SelectedLanguage = option.Code;
        LocalizationService.SetLanguage(option.Code);
        // Flow direction is reapplied because the chosen language may read in the other direction.
        FlowDirection = LocalizationService.FlowDirection;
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
