/*
 * Maps a bound value to localized status text: only true gives the locked text, and anything else
 * gives the paused text.
 */
using System.Globalization;
using System.Windows.Data;
using FreeAppLock.App.Services;

namespace FreeAppLock.App.Infrastructure;

public sealed class BooleanToStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? LocalizationService.Get("StatusLocked") : LocalizationService.Get("StatusPaused");

    /// <summary>
    /// One-way only, so the source is never updated.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
