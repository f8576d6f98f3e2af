/*
 * Runs the main window of an application-locking tool. It loads the configuration, drives
 * first-time setup, starts the protection monitor and keeps the bound application and activity
 * lists in step with the configuration object. Actions that change protection or settings pass
 * through VerifyManagementAction, which shows the unlock dialog, before they change _configuration
 * and save it. The monitor reports blocked launches; these are queued onto the dispatcher and
 * logged, and they may open an unlock prompt that grants a timed allow token. Closing hides the
 * window to a tray icon, and the code paths that end the application set _allowClose before they
 * shut down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FreeAppLock.App.Dialogs;
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace FreeAppLock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handed to the monitor at construction. HandleBlockedAttempt adds a grant for a path and
    /// duration after a successful unlock.
    /// </summary>
    private readonly AllowTokenService _allowTokens = new();
    private readonly ConfigurationService _configurationService;
    private readonly ProtectionMonitor _monitor;
    private readonly AuthenticationService _authentication;
    /// <summary>
    /// Kept for Loaded, which needs the load status (failed or recovered from backup) after the
    /// constructor has already taken its configuration.
    /// </summary>
    private readonly ConfigurationLoadResult _configurationLoadResult;
    private readonly bool _previewMode;
    private readonly bool _backgroundMode;
    private WinForms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Replaced as a whole by the add, import and reset paths. This is why the services read it
    /// through lambdas instead of keeping the instance.
    /// </summary>
    private AppConfiguration _configuration;
    private bool _initialized;
    /// <summary>
    /// Set while code assigns control values, so Language_Changed and Startup_Changed ignore the
    /// change events this raises.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// MainWindow_Closing cancels the close and hides the window unless this is set. Every shutdown
    /// path sets it before calling Application.Current.Shutdown.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Blocks a second unlock prompt while one is open. ShowDialog keeps running dispatcher work,
    /// and that includes queued blocked-attempt handlers.
    /// </summary>
    private bool _unlockPromptOpen;
    /// <summary>
    /// Set when the load failed or a later save throws. Only the successful reset in Loaded clears
    /// it.
    /// </summary>
    private bool _configurationDegraded;
    /// <summary>
    /// Set when the startup registration disagrees with StartWithWindows, or is enabled but
    /// unhealthy. A successful Startup_Changed clears it.
    /// </summary>
    private bool _startupDegraded;
    private string? _degradedMessage;

    /// <summary>
    /// Bound views of the configuration lists that hold the same item instances. A change to one
    /// item's properties shows in both, but adds and removes must be made on both lists.
    /// </summary>
    public ObservableCollection<ProtectedApplication> ProtectedApplications { get; } = new();
    public ObservableCollection<ActivityRecord> ActivityRecords { get; } = new();

    public MainWindow(bool backgroundMode = false, bool previewMode = false)
    {
        _previewMode = previewMode;
        _backgroundMode = backgroundMode;
        _configurationService = new ConfigurationService();
        // Preview mode builds sample data in memory instead of loading. Otherwise the detailed
        // load reports Loaded, RecoveredFromBackup or Failed, together with the configuration to
        // use.
        _configurationLoadResult = previewMode
            ? new ConfigurationLoadResult(ConfigurationLoadStatus.Loaded, CreatePreviewConfiguration())
            : _configurationService.LoadDetailed();
        _configuration = _configurationLoadResult.Configuration;
        _configurationDegraded = _configurationLoadResult.Status == ConfigurationLoadStatus.Failed;
        _degradedMessage = _configurationLoadResult.Diagnostic;
        LocalizationService.SetLanguage(_configuration.Language);
        // Both services get a getter instead of the object, so they see whichever configuration
        // _configuration holds when they call it.
        _authentication = new AuthenticationService(() => _configuration);
        _monitor = new ProtectionMonitor(() => _configuration, _allowTokens);
        _monitor.BlockedAttempt += Monitor_BlockedAttempt;
        // Queued on the window's dispatcher, so RefreshStatus touches controls on the UI thread
        // whatever thread raises the event.
        _monitor.HealthChanged += (_, _) => Dispatcher.BeginInvoke(RefreshStatus);
        // Named elements such as Root exist only after InitializeComponent, so the flow direction
        // and control setup come after it.
        InitializeComponent();
        DataContext = this;
        Root.FlowDirection = LocalizationService.FlowDirection;
        PopulateCollections();
        PopulateLanguageControls();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    public void InitializeInBackground()
    {
        // Showing the window raises Loaded, which runs the startup sequence. In background mode
        // with an existing password, Loaded hides the window again at the end.
        Show();
    }

    public void ApplyPreviewLanguage(string languageCode)
    {
        if (!_previewMode)
        {
            throw new InvalidOperationException("Preview language can only be changed in preview mode.");
        }

        // Changes only the in-memory language. No save follows.
        _configuration.Language = languageCode;
        LocalizationService.SetLanguage(languageCode);
        Root.FlowDirection = LocalizationService.FlowDirection;
        PopulateLanguageControls();
        RefreshStatus();
    }

    public void ApplyPreviewPage(int pageIndex)
    {
        if (!_previewMode)
        {
            throw new InvalidOperationException("Preview pages can only be changed in preview mode.");
        }

        // Index order is 0 dashboard, 1 apps, 2 activity, 3 settings. Any other value throws
        // before anything changes.
        var pages = new UIElement[] { DashboardPage, AppsPage, ActivityPage, SettingsPage };
        if (pageIndex < 0 || pageIndex >= pages.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        ShowPage(pages[pageIndex]);
        // Forces a layout pass at once, so the newly visible page is measured before the caller
        // continues.
        UpdateLayout();
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised more than once for a window. The flag makes the startup sequence
        // run a single time.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // A failed load offers one choice: No exits, and Yes resets the stored data and continues
        // with a default configuration.
        if (!_previewMode && _configurationDegraded)
        {
            var result = MessageBox.Show(
                LocalizationService.Get("ConfigurationFailureBody"),
                LocalizationService.Get("ConfigurationFailureTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);
            if (result != MessageBoxResult.Yes)
            {
                // Set before Shutdown so that MainWindow_Closing lets the window close instead of
                // hiding it.
                _allowClose = true;
                Application.Current.Shutdown();
                return;
            }

            try
            {
                // If the reset itself throws, the message is shown and the application exits
                // instead of continuing.
                _configurationService.ResetAfterFailure();
                _configuration = new AppConfiguration();
                _configurationDegraded = false;
                _degradedMessage = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, LocalizationService.Get("ConfigurationFailureTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                _allowClose = true;
                Application.Current.Shutdown();
                return;
            }
        }
        else if (!_previewMode && _configurationLoadResult.Status == ConfigurationLoadStatus.RecoveredFromBackup)
        {
            MessageBox.Show(
                LocalizationService.Get("ConfigurationRecovered"),
                LocalizationService.Get("AppName"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // With no master password the setup dialog must succeed, or the application exits.
        if (!_previewMode && _configuration.MasterPassword is null)
        {
            var setup = new SetupDialog(changeExisting: false) { Owner = this };
            if (setup.ShowDialog() != true)
            {
                _allowClose = true;
                Application.Current.Shutdown();
                return;
            }
            // On OK the dialog's credentials and chosen language are stored, then an activity
            // entry is logged and everything is saved.
            _configuration.MasterPassword = setup.MasterCredential!;
            _configuration.RecoveryCode = setup.RecoveryCredential!;
            _configuration.Language = setup.SelectedLanguage;
            Root.FlowDirection = LocalizationService.FlowDirection;
            PopulateLanguageControls();
            AddActivity(LocalizationService.Get("AppName"), "ActionSetup", "DetailSetup");
            SaveConfiguration();
        }

        if (!_previewMode)
        {
            // Outside preview the tray icon is created here, which gives a hidden window a way
            // back.
            CreateTrayIcon();
        }

        if (!_previewMode)
        {
            // Compares the real startup registration with StartWithWindows. The result only feeds
            // the degraded banner.
            ReconcileStartupState();
        }

        if (_configuration.ProtectionEnabled && !_previewMode)
        {
            // The monitor starts only when stored protection is on, and never in preview.
            _monitor.Start();
        }

        RefreshStatus();
        // Background launches end hidden, but only once a password exists, so first-time setup
        // stays visible.
        if (_backgroundMode && _configuration.MasterPassword is not null)
        {
            Hide();
        }
    }

    private void PopulateCollections()
    {
        // Rebuilds both views from the configuration. Applications are sorted by name and activity
        // is shown newest first, so records logged at 10:00, 9:00 and 11:00 display as 11:00,
        // 10:00, 9:00.
        ProtectedApplications.Clear();
        foreach (var app in _configuration.ProtectedApplications.OrderBy(item => item.Name))
        {
            ProtectedApplications.Add(app);
        }

        ActivityRecords.Clear();
        foreach (var record in _configuration.Activity.OrderByDescending(item => item.Timestamp))
        {
            ActivityRecords.Add(record);
        }
    }

    private void PopulateLanguageControls()
    {
        // Assigning ItemsSource, SelectedItem and IsChecked raises change events. The flag keeps
        // the handlers from treating these as user input.
        _updatingControls = true;
        TopLanguageCombo.ItemsSource = LocalizationService.Languages;
        SettingsLanguageCombo.ItemsSource = LocalizationService.Languages;
        // First throws InvalidOperationException when the stored code matches no entry in
        // LocalizationService.Languages, so Language must hold a listed code.
        var language = LocalizationService.Languages.First(item => item.Code == _configuration.Language);
        TopLanguageCombo.SelectedItem = language;
        SettingsLanguageCombo.SelectedItem = language;
        StartupCheckBox.IsChecked = _configuration.StartWithWindows;
        _updatingControls = false;
    }

    private void RefreshStatus()
    {
        // Counts only enabled entries. With the preview data, two of three are enabled, so the
        // dashboard shows 2.
        var protectedCount = _configuration.ProtectedApplications.Count(item => item.IsEnabled);
        // Counts today's entries by local calendar date. A record matches if it holds the stored
        // blocked action key or its display text equals the current localized blocked label.
        var blockedToday = _configuration.Activity.Count(item =>
            item.Timestamp.LocalDateTime.Date == DateTime.Today &&
            (item.Action == "ActionBlocked" || item.DisplayAction == LocalizationService.Get("ActionBlocked")));
        ProtectedCountText.Text = protectedCount.ToString(CultureInfo.CurrentCulture);
        BlockedTodayText.Text = blockedToday.ToString(CultureInfo.CurrentCulture);
        // Name of the newest entry's application, or a dash when the log is empty.
        LastEventText.Text = _configuration.Activity.OrderByDescending(item => item.Timestamp).FirstOrDefault()?.ApplicationName ?? "—";

        var enabled = _configuration.ProtectionEnabled;
        TopStatusText.Text = LocalizationService.Get(enabled ? "ProtectionActive" : "ProtectionOff");
        ProtectionHeading.Text = TopStatusText.Text;
        ProtectionButton.Content = LocalizationService.Get(enabled ? "TurnOff" : "TurnOn");
        TopStatusDot.Fill = enabled ? (System.Windows.Media.Brush)FindResource("MintBrush") : System.Windows.Media.Brushes.SlateGray;
        HeroLockGlyph.Foreground = enabled ? (System.Windows.Media.Brush)FindResource("MintBrush") : (System.Windows.Media.Brush)FindResource("IndigoBrush");
        // The banner is recomputed on each refresh, so monitor health changes reach it through the
        // HealthChanged handler.
        UpdateDegradedBanner();
        // Re-reads bound items whose properties changed in place, such as an IsEnabled flipped by
        // ToggleApp_Click.
        ApplicationsGrid.Items.Refresh();
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e) => ShowPage(DashboardPage);
    private void Apps_Click(object sender, RoutedEventArgs e) => ShowPage(AppsPage);
    private void Activity_Click(object sender, RoutedEventArgs e) => ShowPage(ActivityPage);
    private void Settings_Click(object sender, RoutedEventArgs e) => ShowPage(SettingsPage);

    private void ShowPage(UIElement page)
    {
        // Collapses all four pages and then shows the requested one, so a single page stays
        // visible.
        DashboardPage.Visibility = AppsPage.Visibility = ActivityPage.Visibility = SettingsPage.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;
    }

    private void AddApplication_Click(object sender, RoutedEventArgs e)
    {
        // Multiselect lets several executables go through AddApplications as one batch behind a
        // single confirmation.
        var dialog = new OpenFileDialog
        {
            Filter = LocalizationService.Get("ExecutableFilter"),
            CheckFileExists = true,
            Multiselect = true,
            Title = LocalizationService.Get("ChooseApplication")
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        AddApplications(dialog.FileNames);
    }

    private void AddApplications(IEnumerable<string> paths)
    {
        var normalizedPaths = new List<string>();
        // Duplicate input is dropped ignoring case. A path that fails normalization shows a
        // message keyed by "TargetError_" plus the error code, and the rest of the batch
        // continues.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!PathSafety.TryNormalizeTarget(path, out var normalized, out var error))
            {
                MessageBox.Show(LocalizationService.Get("TargetError_" + error), LocalizationService.Get("CannotAdd"), MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }
            // Skips paths that are already protected or already queued in this batch. The
            // comparison is made after normalization, so two spellings of one file add a single
            // entry.
            if (_configuration.ProtectedApplications.Any(item => string.Equals(item.Path, normalized, StringComparison.OrdinalIgnoreCase)) ||
                normalizedPaths.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            normalizedPaths.Add(normalized);
        }
        // When nothing new remains, no prompt is shown and nothing is saved.
        if (normalizedPaths.Count == 0)
        {
            return;
        }
        if (MessageBox.Show(
            LocalizationService.Get("AddBoundaryConfirm"),
            LocalizationService.Get("AppName"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The merged configuration is built and saved before it is assigned. A failure in
            // creating, merging or saving leaves _configuration unchanged.
            var additions = normalizedPaths.Select(ApplicationCatalogService.Create).ToArray();
            var updated = PolicyTransferService.CreateMergedConfiguration(_configuration, additions, replaceExisting: false);
            foreach (var app in additions)
            {
                updated.Activity.Add(new ActivityRecord { ApplicationName = app.Name, Action = "ActionAdded", Detail = "DetailAdded" });
            }
            while (updated.Activity.Count > 500) updated.Activity.RemoveAt(0);
            _configurationService.Save(updated);
            _configuration = updated;
            // The whole configuration object was replaced, so both views are rebuilt from it.
            PopulateCollections();
            RefreshStatus();
            ShowPage(AppsPage);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("CannotAdd"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Apps_DragOver(object sender, DragEventArgs e)
    {
        // Offers the copy effect only for file drops and refuses other data.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Apps_Drop(object sender, DragEventArgs e)
    {
        // Only file-drop data that arrives as a string array is used. Anything else is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            AddApplications(paths);
        }
    }

    private void EditPolicy_Click(object sender, RoutedEventArgs e)
    {
        // The selection is checked before the password, so the user is not asked to unlock when
        // nothing is selected.
        var selected = ApplicationsGrid.SelectedItem as ProtectedApplication;
        if (selected is null) { SelectApplicationMessage(); return; }
        if (!VerifyManagementAction()) { return; }
        var dialog = new PolicyEditorDialog(selected) { Owner = this };
        // Only a confirmed dialog logs and saves. Cancelling records nothing.
        if (dialog.ShowDialog() != true) { return; }
        AddActivity(selected.Name, "ActionPolicyChanged", "DetailPolicyChanged");
        SaveConfiguration();
        ApplicationsGrid.Items.Refresh();
    }

    private void RefreshIdentity_Click(object sender, RoutedEventArgs e)
    {
        var selected = ApplicationsGrid.SelectedItem as ProtectedApplication;
        if (selected is null) { SelectApplicationMessage(); return; }
        if (!VerifyManagementAction()) { return; }
        try
        {
            // If re-reading the file's identity throws, the error is shown and nothing is logged
            // or saved.
            ApplicationCatalogService.RefreshIdentity(selected);
            AddActivity(selected.Name, "ActionIdentityRefreshed", "DetailIdentityRefreshed");
            SaveConfiguration();
            ApplicationsGrid.Items.Refresh();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("CannotAdd"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportPolicies_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyManagementAction()) { return; }
        var dialog = new SaveFileDialog
        {
            Filter = "Free App Lock policy (*.falpolicy)|*.falpolicy",
            FileName = "Free-App-Lock-Policies.falpolicy"
        };
        if (dialog.ShowDialog(this) != true) { return; }
        try
        {
            // Writes the current protected-application list to the chosen file. Errors are
            // reported and change no state.
            PolicyTransferService.Export(dialog.FileName, _configuration.ProtectedApplications);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("ExportPolicies"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportPolicies_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyManagementAction()) { return; }
        var dialog = new OpenFileDialog
        {
            Filter = "Free App Lock policy (*.falpolicy)|*.falpolicy",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) { return; }
        try
        {
            // The import, merge and save happen inside the service. The returned configuration
            // replaces the current one only if the call returns.
            var updated = PolicyTransferService.ImportAndPersist(dialog.FileName, _configuration, _configurationService);
            _configuration = updated;
            PopulateCollections();
            RefreshStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("ImportPolicies"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ToggleApp_Click(object sender, RoutedEventArgs e)
    {
        if (ApplicationsGrid.SelectedItem is not ProtectedApplication selected)
        {
            SelectApplicationMessage();
            return;
        }
        if (!VerifyManagementAction()) { return; }
        // Flips the shared instance, so the grid and the configuration both see it. A paused entry
        // becomes enabled and logs ActionLocked with DetailLocked.
        selected.IsEnabled = !selected.IsEnabled;
        AddActivity(selected.Name, selected.IsEnabled ? "ActionLocked" : "ActionPaused", selected.IsEnabled ? "DetailLocked" : "DetailPaused");
        SaveConfiguration();
        RefreshStatus();
    }

    private void RemoveApp_Click(object sender, RoutedEventArgs e)
    {
        if (ApplicationsGrid.SelectedItem is not ProtectedApplication selected)
        {
            SelectApplicationMessage();
            return;
        }
        if (!VerifyManagementAction()) { return; }
        if (MessageBox.Show(LocalizationService.Get("ConfirmRemove"), LocalizationService.Get("Remove"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Removed from the configuration by Id and from the view by reference, because the two
        // lists are separate.
        _configuration.ProtectedApplications.RemoveAll(item => item.Id == selected.Id);
        ProtectedApplications.Remove(selected);
        AddActivity(selected.Name, "ActionRemoved", "DetailRemoved");
        SaveConfiguration();
        RefreshStatus();
    }

    private void SelectApplicationMessage()
    {
        MessageBox.Show(LocalizationService.Get("SelectApplication"), LocalizationService.Get("AppName"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Protection_Click(object sender, RoutedEventArgs e)
    {
        // Verification is needed only to turn protection off. Turning it on proceeds without a
        // prompt.
        if (_configuration.ProtectionEnabled && !VerifyManagementAction())
        {
            return;
        }
        _configuration.ProtectionEnabled = !_configuration.ProtectionEnabled;
        // The monitor follows the new flag before the change is logged and saved.
        if (_configuration.ProtectionEnabled)
        {
            _monitor.Start();
        }
        else
        {
            _monitor.Stop();
        }
        AddActivity(LocalizationService.Get("AppName"), _configuration.ProtectionEnabled ? "ActionProtectionOn" : "ActionProtectionOff", _configuration.ProtectionEnabled ? "DetailProtectionOn" : "DetailProtectionOff");
        SaveConfiguration();
        RefreshStatus();
    }

    private bool VerifyManagementAction()
    {
        // Preview mode skips the prompt and approves every action.
        if (_previewMode)
        {
            return true;
        }
        var dialog = CreateUnlockDialog(applicationName: null, verificationOnly: true);
        var result = dialog.ShowDialog() == true;
        // A local data reset chosen in the dialog runs the new-setup flow and refuses the pending
        // action.
        if (dialog.RecoveryResult == RecoveryAccessResult.LocalDataReset)
        {
            CompleteForgottenCredentialReset();
            return false;
        }

        // A dialog that ended in a password reset also refuses the action, even if it closed with
        // OK. The user then starts the action again.
        return result && dialog.RecoveryResult != RecoveryAccessResult.PasswordReset;
    }

    private void Monitor_BlockedAttempt(object? sender, BlockedAttemptEventArgs e)
    {
        // BeginInvoke queues the handler on the UI thread and returns at once, without waiting for
        // any prompt.
        Dispatcher.BeginInvoke(() => HandleBlockedAttempt(e));
    }

    private void HandleBlockedAttempt(BlockedAttemptEventArgs e)
    {
        // Every report is logged and saved first, whether the launch was ended or not. Only ended
        // launches can lead to a prompt.
        AddActivity(e.Name, e.Terminated ? "ActionBlocked" : "ActionBlockFailed", e.Terminated ? "DetailBlocked" : "DetailBlockFailed");
        SaveConfiguration();
        RefreshStatus();
        // While a prompt is open, further blocked launches are logged but get no second dialog.
        if (!e.Terminated || _unlockPromptOpen)
        {
            return;
        }
        // Matched by path, ignoring case. When no entry matches, neither check below applies and
        // the prompt is shown.
        var matchingApp = _configuration.ProtectedApplications.FirstOrDefault(item =>
            string.Equals(item.Path, e.Path, StringComparison.OrdinalIgnoreCase));
        // No unlock is offered for an entry whose file identity check reports Replaced, or for an
        // entry whose policy is Deny.
        if (matchingApp?.VerifyFileIdentity == true &&
            ApplicationCatalogService.GetHealth(matchingApp) == TargetHealth.Replaced)
        {
            return;
        }
        if (matchingApp?.Policy == LockPolicy.Deny)
        {
            return;
        }
        // Set before the dialog, so handlers that run during the modal loop return early. The
        // finally block clears it whether the dialog path returns early or throws.
        _unlockPromptOpen = true;
        try
        {
            ShowFromTray();
            var dialog = CreateUnlockDialog(e.Name, verificationOnly: false);
            var allowed = dialog.ShowDialog() == true;
            if (dialog.RecoveryResult == RecoveryAccessResult.LocalDataReset)
            {
                CompleteForgottenCredentialReset();
                return;
            }

            if (allowed)
            {
                // Grants a token for the path and the chosen duration. The blocked process was
                // already ended, so the message asks the user to launch it again.
                _allowTokens.Grant(e.Path, dialog.SelectedDuration);
                AddActivity(e.Name, "ActionAllowed", "DetailAllowed");
                SaveConfiguration();
                MessageBox.Show(LocalizationService.Get("ApprovedRepeatLaunch"), LocalizationService.Get("AppName"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally
        {
            _unlockPromptOpen = false;
        }
    }

    private UnlockDialog CreateUnlockDialog(string? applicationName, bool verificationOnly)
    {
        // Both uses pass the two recovery callbacks, so the dialog can commit new credentials or
        // wipe data through this window.
        return new UnlockDialog(
            _authentication,
            applicationName,
            verificationOnly,
            CommitRecoveredCredentials,
            ResetLocalDataForForgottenCredentials)
        { Owner = this };
    }

    private void CommitRecoveredCredentials(PasswordCredential masterCredential, PasswordCredential recoveryCredential)
    {
        // Called by the unlock dialog after recovery. It stores the new credentials with an
        // activity entry and saves. If anything throws, the previous credentials and activity are
        // restored and the exception is rethrown to the dialog.
        var previousMaster = _configuration.MasterPassword;
        var previousRecovery = _configuration.RecoveryCode;
        // ToList copies the list, so the restored log does not contain the record added in the try
        // block.
        var previousActivity = _configuration.Activity.ToList();
        try
        {
            _configuration.MasterPassword = masterCredential;
            _configuration.RecoveryCode = recoveryCredential;
            _configuration.Activity.Add(new ActivityRecord
            {
                ApplicationName = LocalizationService.Get("AppName"),
                Action = "ActionPasswordChanged",
                Detail = "DetailPasswordRecovered"
            });
            while (_configuration.Activity.Count > 500) _configuration.Activity.RemoveAt(0);
            _configurationService.Save(_configuration);
            // The view is rebuilt from the saved log, so it matches the trimmed list including the
            // new entry.
            ActivityRecords.Clear();
            foreach (var record in _configuration.Activity.OrderByDescending(item => item.Timestamp))
                ActivityRecords.Add(record);
        }
        catch
        {
            _configuration.MasterPassword = previousMaster;
            _configuration.RecoveryCode = previousRecovery;
            _configuration.Activity = previousActivity;
            ActivityRecords.Clear();
            foreach (var record in previousActivity.OrderByDescending(item => item.Timestamp))
                ActivityRecords.Add(record);
            throw;
        }
    }

    private void ResetLocalDataForForgottenCredentials()
    {
        // Second recovery callback. It stops the monitor, removes the startup registration if the
        // setting had it on, then resets the stored data. Only the language carries over into the
        // fresh configuration, and both views are emptied.
        var previousConfiguration = _configuration;
        var protectionWasEnabled = previousConfiguration.ProtectionEnabled;
        var startupRegistrationExists = previousConfiguration.StartWithWindows;
        // The monitor is not restarted on success. Callers that see LocalDataReset go on to
        // CompleteForgottenCredentialReset.
        _monitor.Stop();
        try
        {
            if (startupRegistrationExists)
            {
                StartupService.SetEnabled(false);
            }

            _configurationService.ResetForForgottenCredentials(previousConfiguration.Language);
            _configuration = new AppConfiguration { Language = previousConfiguration.Language };
            ProtectedApplications.Clear();
            ActivityRecords.Clear();
            RefreshStatus();
        }
        catch
        {
            // On failure the old configuration, startup registration and monitor state are put
            // back where possible, and the exception is rethrown.
            _configuration = previousConfiguration;
            // A failure to restore the registration is ignored, so the exception rethrown is the
            // original one.
            try
            {
                if (startupRegistrationExists)
                {
                    StartupService.SetEnabled(true);
                }
            }
            catch
            {
            }

            if (protectionWasEnabled)
            {
                _monitor.Start();
            }
            throw;
        }
    }

    private void CompleteForgottenCredentialReset()
    {
        // Runs setup after a data wipe. Cancelling disposes the monitor and tray icon and exits,
        // because no password would exist.
        var setup = new SetupDialog(changeExisting: false) { Owner = this };
        if (setup.ShowDialog() != true)
        {
            // The tray icon exists by now: disposing it removes it from the notification area.
            _monitor.Dispose();
            _trayIcon?.Dispose();
            _trayIcon = null;
            _allowClose = true;
            Application.Current.Shutdown();
            return;
        }

        _configuration.MasterPassword = setup.MasterCredential;
        _configuration.RecoveryCode = setup.RecoveryCredential;
        _configuration.Language = setup.SelectedLanguage;
        // SetLanguage is called before FlowDirection is read, so the layout direction matches the
        // chosen language.
        LocalizationService.SetLanguage(_configuration.Language);
        Root.FlowDirection = LocalizationService.FlowDirection;
        PopulateLanguageControls();
        AddActivity(LocalizationService.Get("AppName"), "ActionSetup", "DetailLocalDataReset");
        // Saves through the service directly, so a failure goes to the caller instead of setting
        // the degraded banner.
        _configurationService.Save(_configuration);
        RefreshStatus();
        MessageBox.Show(
            LocalizationService.Get("ResetLocalDataComplete"),
            LocalizationService.Get("AppName"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void ClearActivity_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyManagementAction())
        {
            return;
        }
        // Empties both the stored log and the view, then saves.
        _configuration.Activity.Clear();
        ActivityRecords.Clear();
        SaveConfiguration();
        RefreshStatus();
    }

    private void ActivitySearch_Changed(object sender, TextChangedEventArgs e) => ApplyActivityFilter();

    private void ApplyActivityFilter()
    {
        // TextChanged can be raised while the XAML is still loading, before the named field is
        // assigned.
        if (ActivitySearchBox is null) return;
        // Rebuilds the view from the full log on each change; an empty term shows everything. The
        // term matches name, action or detail ignoring case in the current culture, so "fin"
        // matches "Finance Workspace".
        var term = ActivitySearchBox.Text.Trim();
        ActivityRecords.Clear();
        foreach (var item in _configuration.Activity.OrderByDescending(record => record.Timestamp))
        {
            if (term.Length == 0 ||
                item.ApplicationName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                item.DisplayAction.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                item.DisplayDetail.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            {
                ActivityRecords.Add(item);
            }
        }
    }

    private void ExportActivity_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyManagementAction()) { return; }
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Free-App-Lock-Activity.csv" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Exports the whole stored log oldest first, whatever the search filter shows. The
            // output is a header row plus one row per record, with the timestamp in UTC round-trip
            // format.
            var lines = new List<string> { "TimestampUtc,Application,Event,Detail" };
            lines.AddRange(_configuration.Activity.OrderBy(item => item.Timestamp).Select(item => string.Join(',', new[]
            {
                Csv(item.Timestamp.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)),
                Csv(item.ApplicationName),
                Csv(item.DisplayAction),
                Csv(item.DisplayDetail)
            })));
            var finalPath = Path.GetFullPath(dialog.FileName);
            // A uniquely named temporary file is written next to the target, so report.csv gets a
            // temp file named report.csv, then 32 hex digits, then .tmp. The target is touched
            // only once that file is complete.
            var temporaryPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Written as UTF-8 with a byte order mark.
            File.WriteAllLines(temporaryPath, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            if (File.Exists(finalPath))
            {
                // File.Replace swaps out an existing target without keeping a backup. File.Move
                // handles a new target, because Replace needs an existing destination.
                File.Replace(temporaryPath, finalPath, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, finalPath);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("ExportActivity"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string Csv(string value)
    {
        // Every field is quoted and embedded quotes are doubled. A value starting with =, +, -, @,
        // tab or carriage return first gets a leading apostrophe, so =1+1 becomes "'=1+1", and say
        // "hi" becomes "say ""hi""".
        if (value.Length > 0 && "=+-@\t\r".Contains(value[0])) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes and the echo from the second combo.
        // PopulateLanguageControls selects the same item in both, and the unchanged code stops the
        // second event here.
        if (_updatingControls || sender is not ComboBox { SelectedItem: LanguageOption language } || language.Code == _configuration.Language)
        {
            return;
        }
        _configuration.Language = language.Code;
        LocalizationService.SetLanguage(language.Code);
        Root.FlowDirection = LocalizationService.FlowDirection;
        PopulateLanguageControls();
        // The tray menu is rebuilt because its item texts are fixed when the menu is created.
        RebuildTrayMenu();
        SaveConfiguration();
        RefreshStatus();
        // Both grids are refreshed so that display texts are read again in the new language.
        ActivityGrid.Items.Refresh();
        ApplicationsGrid.Items.Refresh();
    }

    private void Startup_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored during programmatic updates, before Loaded has finished, and in preview.
        if (_updatingControls || !_initialized || _previewMode)
        {
            return;
        }
        // The requested state is captured before the verification dialog can run.
        var enabled = StartupCheckBox.IsChecked == true;
        if (!VerifyManagementAction())
        {
            // On refusal the box goes back to the stored value under _updatingControls, so this
            // handler does not run again.
            _updatingControls = true;
            StartupCheckBox.IsChecked = _configuration.StartWithWindows;
            _updatingControls = false;
            return;
        }
        try
        {
            StartupService.SetEnabled(enabled);
            // Re-reads the registration after writing it. A mismatch, or enabled but unhealthy,
            // throws into the shared error path, so StartWithWindows is saved only when the system
            // state matches the request.
            var startupState = StartupService.GetState();
            if (startupState.IsEnabled != enabled || (enabled && !startupState.IsHealthy))
            {
                throw new InvalidOperationException(LocalizationService.Get("StartupDegraded"));
            }
            _configuration.StartWithWindows = enabled;
            _startupDegraded = false;
            SaveConfiguration();
            RefreshStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("StartupFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            _updatingControls = true;
            StartupCheckBox.IsChecked = _configuration.StartWithWindows;
            _updatingControls = false;
        }
    }

    private void RepairStartup_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyManagementAction())
        {
            return;
        }
        try
        {
            // Rewrites the registration to match the stored setting, then re-checks it with the
            // same rule ReconcileStartupState uses.
            StartupService.SetEnabled(_configuration.StartWithWindows);
            var startupState = StartupService.GetState();
            _startupDegraded = startupState.IsEnabled != _configuration.StartWithWindows ||
                (startupState.IsEnabled && !startupState.IsHealthy);
            if (_startupDegraded)
            {
                throw new InvalidOperationException(LocalizationService.Get("StartupDegraded"));
            }
            RefreshStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.Get("StartupFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyManagementAction()) { return; }
        // Changing the password needs verification first. Both credentials are then replaced from
        // the dialog.
        var dialog = new SetupDialog(changeExisting: true) { Owner = this };
        if (dialog.ShowDialog() != true) { return; }
        _configuration.MasterPassword = dialog.MasterCredential!;
        _configuration.RecoveryCode = dialog.RecoveryCredential!;
        AddActivity(LocalizationService.Get("AppName"), "ActionPasswordChanged", "DetailPasswordChanged");
        SaveConfiguration();
    }

    private void AddActivity(string applicationName, string action, string detail)
    {
        // Appends to the stored log and trims from the front, and inserts at the top of the view
        // and trims from the end. Both are capped at 500, so a 501st record drops the oldest from
        // each. The view insert ignores the current search term.
        var record = new ActivityRecord { ApplicationName = applicationName, Action = action, Detail = detail };
        _configuration.Activity.Add(record);
        while (_configuration.Activity.Count > 500)
        {
            _configuration.Activity.RemoveAt(0);
        }
        ActivityRecords.Insert(0, record);
        while (ActivityRecords.Count > 500)
        {
            ActivityRecords.RemoveAt(ActivityRecords.Count - 1);
        }
    }

    private void SaveConfiguration()
    {
        // Preview never writes. A failed save does not throw: it marks the configuration degraded
        // and shows the banner and a message, while the in-memory changes stay.
        if (_previewMode)
        {
            return;
        }
        try
        {
            _configurationService.Save(_configuration);
        }
        catch (Exception ex)
        {
            _configurationDegraded = true;
            _degradedMessage = LocalizationService.Get("ConfigurationSaveFailed") + " " + ex.Message;
            UpdateDegradedBanner();
            MessageBox.Show(_degradedMessage, LocalizationService.Get("ConfigurationFailureTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReconcileStartupState()
    {
        try
        {
            var state = StartupService.GetState();
            // Degraded when the registration differs from the setting, or is enabled but
            // unhealthy. For example, a setting of off with a registration present is degraded. A
            // failure to read the state also counts as degraded.
            _startupDegraded = state.IsEnabled != _configuration.StartWithWindows ||
                (state.IsEnabled && !state.IsHealthy);
        }
        catch
        {
            _startupDegraded = true;
        }
    }

    private void UpdateDegradedBanner()
    {
        // Monitor health counts only while protection is on.
        var monitorDegraded = _configuration.ProtectionEnabled && _monitor.Health == MonitorHealth.Degraded;
        if (!_configurationDegraded && !_startupDegraded && !monitorDegraded)
        {
            DegradedBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // One message is shown: configuration problems first, then monitor problems, then startup
        // problems.
        DegradedText.Text = _configurationDegraded
            ? _degradedMessage ?? LocalizationService.Get("ConfigurationSaveFailed")
            : monitorDegraded ? LocalizationService.Get("MonitorDegraded") : LocalizationService.Get("StartupDegraded");
        DegradedBanner.Visibility = Visibility.Visible;
    }

    private void CreateTrayIcon()
    {
        // Created once. Later language changes go through RebuildTrayMenu instead.
        if (_trayIcon is not null)
        {
            return;
        }
        var menu = new WinForms.ContextMenuStrip();
        // Menu clicks and double-clicks run their actions through Dispatcher.Invoke.
        menu.Items.Add(LocalizationService.Get("OpenApplication"), null, (_, _) => Dispatcher.Invoke(ShowFromTray));
        menu.Items.Add(LocalizationService.Get("ExitApplication"), null, (_, _) => Dispatcher.Invoke(RequestExit));
        _trayIcon = new WinForms.NotifyIcon
        {
            Text = LocalizationService.Get("AppName"),
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Visible = true,
            ContextMenuStrip = menu
        };
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
    }

    private void RebuildTrayMenu()
    {
        if (_trayIcon is null)
        {
            return;
        }
        // The old menu is disposed only after the new one is attached.
        var oldMenu = _trayIcon.ContextMenuStrip;
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(LocalizationService.Get("OpenApplication"), null, (_, _) => Dispatcher.Invoke(ShowFromTray));
        menu.Items.Add(LocalizationService.Get("ExitApplication"), null, (_, _) => Dispatcher.Invoke(RequestExit));
        _trayIcon.Text = LocalizationService.Get("AppName");
        _trayIcon.ContextMenuStrip = menu;
        oldMenu?.Dispose();
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it pinned
        // above other windows.
        Topmost = true;
        Topmost = false;
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Preview windows and approved exits close normally. Any other close is cancelled and the
        // window hides, while the monitor is left running.
        if (_allowClose || _previewMode)
        {
            return;
        }
        e.Cancel = true;
        Hide();
        _trayIcon?.ShowBalloonTip(2500, LocalizationService.Get("AppName"), LocalizationService.Get("StillProtecting"), WinForms.ToolTipIcon.Info);
    }

    private void ExitApplication_Click(object sender, RoutedEventArgs e) => RequestExit();

    private void RequestExit()
    {
        // The window is shown first, so the verification dialog has a visible owner.
        ShowFromTray();
        // With no password set, exiting needs no verification.
        if (_configuration.MasterPassword is not null && !VerifyManagementAction())
        {
            return;
        }
        // Protection is stored as off before exit, so Loaded on the next launch will not start the
        // monitor until protection is turned back on.
        _configuration.ProtectionEnabled = false;
        SaveConfiguration();
        _monitor.Dispose();
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        _allowClose = true;
        Application.Current.Shutdown();
    }

    private static AppConfiguration CreatePreviewConfiguration()
    {
        // Timestamps are relative to now, so the today count and the ordering come out the same
        // each run. The six-minute-old entry is the newest and becomes the dashboard's last event.
        var now = DateTimeOffset.Now;
        return new AppConfiguration
        {
            Language = "en",
            ProtectionEnabled = true,
            MasterPassword = PasswordService.Create("Preview-Only-Password", 10_000),
            ProtectedApplications =
            {
                new ProtectedApplication { Name = "Private Journal", Path = @"C:\Program Files\Journal\Journal.exe", Publisher = "Contoso Software", Version = "4.2.1", IsEnabled = true },
                new ProtectedApplication { Name = "Finance Workspace", Path = @"C:\Apps\Finance\Workspace.exe", Publisher = "Northstar Labs", Version = "2.8.0", IsEnabled = true },
                new ProtectedApplication { Name = "Photo Vault", Path = @"C:\Apps\PhotoVault.exe", Publisher = "Independent developer", Version = "1.6.3", IsEnabled = false }
            },
            Activity =
            {
                new ActivityRecord { Timestamp = now.AddMinutes(-6), ApplicationName = "Private Journal", Action = "Blocked", Detail = "Password required" },
                new ActivityRecord { Timestamp = now.AddHours(-1), ApplicationName = "Finance Workspace", Action = "Allowed", Detail = "Unlocked for 15 minutes" },
                new ActivityRecord { Timestamp = now.AddDays(-1), ApplicationName = "Photo Vault", Action = "Paused", Detail = "Protection paused by owner" }
            }
        };
    }
}
