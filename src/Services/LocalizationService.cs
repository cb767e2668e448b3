/*
 * Keeps the application's string resources in step with the language preference. Both entry points
 * normalize the language and go through ApplyInternal. ApplyInternal applies the language through
 * LanguagePreference, records it, optionally saves it under the LANGUAGE key, swaps the strings
 * dictionary and raises LanguageChanged. Only the startup path skips saving, since its value came
 * from the preferences.
 */
using System.Globalization;
using System.Windows;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Application localization: resolves the saved language preference to a
/// string-resource dictionary, swaps it into the application, and exposes the resolved
/// value to imperative code.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    /// <summary>
    /// This key is planted in each inserted dictionary so the next swap can find and remove it.
    /// </summary>
    private const string StringsDictionaryMarker = "ZenbeVo.Strings";

    private ResourceDictionary? _activeStrings;

    public string CurrentLanguage { get; private set; } = "System Default";

    public event EventHandler? LanguageChanged;

    public void ApplySavedLanguage(IPreferencesService preferences)
    {
        var language = LanguagePreference.Normalize(preferences.GetString("LANGUAGE", "System Default"));
        ApplyInternal(language, persist: false, preferences);
    }

    public void SetLanguage(string language, IPreferencesService preferences)
    {
        var normalized = LanguagePreference.Normalize(language);
        // Skipped only when the language matches and a dictionary was installed. If no application
        // existed at an earlier apply, _activeStrings stays null and the apply runs again.
        if (string.Equals(CurrentLanguage, normalized, StringComparison.Ordinal) && _activeStrings is not null)
        {
            return;
        }

        ApplyInternal(normalized, persist: true, preferences);
    }

    public string GetString(string key, string? fallback = null)
        => Loc.Get(key, fallback);

    private void ApplyInternal(string language, bool persist, IPreferencesService preferences)
    {
        LanguagePreference.Apply(language);
        CurrentLanguage = language;

        if (persist)
        {
            preferences.SetString("LANGUAGE", language);
        }

        SwapStringDictionary(ResolveDictionaryUri(language));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private static Uri ResolveDictionaryUri(string language)
    {
        var fileName = string.Equals(language, "French", StringComparison.Ordinal)
            ? "Strings.fr.xaml"
            : "Strings.en.xaml";

        if (string.Equals(language, "System Default", StringComparison.Ordinal))
        {
            // System Default follows the installed UI culture: fr-CA gives "fr" and French
            // strings, while de-DE gives English. Any explicit value other than French also gets
            // English.
            fileName = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("fr", StringComparison.OrdinalIgnoreCase)
                ? "Strings.fr.xaml"
                : "Strings.en.xaml";
        }

        return new Uri($"pack://application:,,,/Localization/{fileName}", UriKind.Absolute);
    }

    private void SwapStringDictionary(Uri source)
    {
        var merged = Application.Current?.Resources.MergedDictionaries;
        if (merged is null)
        {
            return;
        }

        // The loop runs backwards so RemoveAt does not shift entries not yet visited. Dictionaries
        // match by the marker or by a Localization/Strings. source, so ones merged in XAML without
        // the marker are removed too.
        for (var index = merged.Count - 1; index >= 0; index--)
        {
            var candidate = merged[index];
            if (candidate.Contains(StringsDictionaryMarker)
                || (candidate.Source is not null
                    && candidate.Source.OriginalString.Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase)))
            {
                merged.RemoveAt(index);
            }
        }

        var dictionary = new ResourceDictionary { Source = source };
        dictionary[StringsDictionaryMarker] = true;
        // The dictionary is inserted first, so a same key in any later merged dictionary takes
        // precedence, since WPF searches merged dictionaries from last to first.
        merged.Insert(0, dictionary);
        _activeStrings = dictionary;
    }
}
