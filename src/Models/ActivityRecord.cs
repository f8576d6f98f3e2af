using System.Text.Json.Serialization;
using FreeAppLock.App.Services;

namespace FreeAppLock.App.Models;

/// <summary>
/// Action and Detail hold localization keys, so the log follows a language switch; text that is no
/// key is shown as it is.
/// </summary>
public sealed class ActivityRecord
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string ApplicationName { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;

    [JsonIgnore]
    public string DisplayAction => LocalizationService.Get(Action);

    [JsonIgnore]
    public string DisplayDetail => LocalizationService.Get(Detail);
}
