/*
 * A language code, used as the Texts key, paired with its name in that language.
 */
namespace FreeAppLock.App.Models;

public sealed record LanguageOption(string Code, string NativeName);
