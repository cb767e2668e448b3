/*
 * Declares the display-language service: reading and changing the language, saving it through
 * preferences, and looking up strings with a fallback.
 */
namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The program's display language.
/// </summary>
public interface ILocalizationService
{
    string CurrentLanguage { get; }

    event EventHandler? LanguageChanged;

    void ApplySavedLanguage(IPreferencesService preferences);

    void SetLanguage(string language, IPreferencesService preferences);

    string GetString(string key, string? fallback = null);
}
