/*
 * Edits a ProtectedApplication's lock policy, file identity check and weekly schedule in a modal
 * window. The constructor copies the application's values into the controls and builds one
 * checkbox per weekday. Save_Click parses and validates the input, and only then writes it back
 * and sets DialogResult. Times are held as minutes since midnight, and 24:00 (1440) is allowed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FreeAppLock.App.Models;
using FreeAppLock.App.Services;

namespace FreeAppLock.App.Dialogs;

public partial class PolicyEditorDialog : Window
{
    private readonly ProtectedApplication _application;
    /// <summary>
    /// Index i of this list matches bit i of ScheduleDaysMask, and Save_Click rebuilds the mask in
    /// this same order.
    /// </summary>
    private readonly List<CheckBox> _dayChecks = [];

    public PolicyEditorDialog(ProtectedApplication application)
    {
        _application = application;
        InitializeComponent();
        FlowDirection = LocalizationService.FlowDirection;
        // Combo index 1 means Deny, and any other policy shows as index 0, which is Allow.
        PolicyCombo.SelectedIndex = application.Policy == LockPolicy.Deny ? 1 : 0;
        VerifyIdentityCheck.IsChecked = application.VerifyFileIdentity;
        ScheduleCheck.IsChecked = application.ScheduleEnabled;
        StartText.Text = FormatMinutes(application.ScheduleStartMinutes);
        EndText.Text = FormatMinutes(application.ScheduleEndMinutes);
        for (var day = 0; day < 7; day++)
        {
            var check = new CheckBox
            {
                Content = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[day],
                IsChecked = (application.ScheduleDaysMask & (1 << day)) != 0,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _dayChecks.Add(check);
            DaysPanel.Children.Add(check);
        }
        UpdateScheduleState();
    }

    private void Schedule_Changed(object sender, RoutedEventArgs e) => UpdateScheduleState();

    private void UpdateScheduleState()
    {
        // The handler can run before the SchedulePanel field is assigned, so a null panel is
        // skipped. The constructor's final call sets the state once all controls exist.
        if (SchedulePanel is not null)
            SchedulePanel.IsEnabled = ScheduleCheck.IsChecked == true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Both times must parse before anything else is checked; e.g. "25:00" or "9" shows the
        // time error.
        if (!TryParseMinutes(StartText.Text, out var start) || !TryParseMinutes(EndText.Text, out var end))
        {
            ErrorText.Text = LocalizationService.Get("ScheduleTimeError");
            return;
        }

        var days = 0;
        for (var i = 0; i < _dayChecks.Count; i++)
            if (_dayChecks[i].IsChecked == true)
                days |= 1 << i;

        var enabled = ScheduleCheck.IsChecked == true;
        if (!ProtectedApplicationPolicyValidator.IsRepresentableSchedule(enabled, start, end, days))
        {
            // The days message appears only when the schedule is on with no days ticked. Every
            // other rejection is reported as a time problem.
            ErrorText.Text = enabled && days == 0
                ? LocalizationService.Get("ScheduleDaysError")
                : LocalizationService.Get("ScheduleTimeError");
            return;
        }

        // Fields are written only after every check passes, so a rejected save leaves the
        // application unchanged.
        _application.Policy = PolicyCombo.SelectedIndex == 1 ? LockPolicy.Deny : LockPolicy.Allow;
        _application.VerifyFileIdentity = VerifyIdentityCheck.IsChecked == true;
        _application.ScheduleEnabled = enabled;
        _application.ScheduleStartMinutes = start;
        _application.ScheduleEndMinutes = end;
        _application.ScheduleDaysMask = days;
        DialogResult = true;
    }

    private static string FormatMinutes(int minutes) => minutes == 24 * 60
        ? "24:00"
        : $"{minutes / 60:00}:{minutes % 60:00}";

    private static bool TryParseMinutes(string text, out int minutes)
    {
        minutes = 0;
        var parts = text.Trim().Split(':');
        // Hours must be 0–24 and minutes 0–59, with 24 allowed only as 24:00; e.g. "7:30" gives
        // 450 and "24:01" fails.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var hour) || !int.TryParse(parts[1], out var minute) || hour is < 0 or > 24 || minute is < 0 or > 59 || (hour == 24 && minute != 0))
            return false;
        minutes = hour * 60 + minute;
        return true;
    }
}
