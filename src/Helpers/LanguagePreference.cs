/*
 * Maps a stored language choice to one of three names and installs the matching culture.
 */
using System;
using System.Globalization;

namespace ZenbeVo.Desktop.Helpers;

public static class LanguagePreference
{
    public const string SystemDefault="System Default";
    public const string English="English", French="French";

    /// <summary>
    /// Compares case-insensitively. Null or any other text gives SystemDefault.
    /// </summary>
    public static string Normalize(string? value)=>
        string.Equals(value,English,StringComparison.OrdinalIgnoreCase)?English:
        string.Equals(value,French,StringComparison.OrdinalIgnoreCase)?French:SystemDefault;

    // ISO 639-1 code of the current UI culture.
    public static string PdfLanguage()=>CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>
    /// The defaults apply to threads that haven't set their own culture, and the Current pair
    /// updates the calling thread. After Apply("French"), PdfLanguage returns "fr".
    /// </summary>
    public static void Apply(string? language)
    {
        var culture=Normalize(language) switch
        {
            English=>CultureInfo.GetCultureInfo("en"),
            French=>CultureInfo.GetCultureInfo("fr-FR"),
            _=>CultureInfo.InstalledUICulture
        };
        CultureInfo.DefaultThreadCurrentCulture=culture;
        CultureInfo.DefaultThreadCurrentUICulture=culture;
        CultureInfo.CurrentCulture=culture;
        CultureInfo.CurrentUICulture=culture;
    }
}
