using System.Globalization;
using System.Windows;

namespace ZenbeVo.Desktop.Helpers;

/// <summary>
/// Looks up message strings in the application's resources, where LocalizationService merges the
/// current language's dictionary. Gives the fallback when the key is not there, including before
/// a dictionary is loaded and when no Application exists.
/// </summary>
public static class Loc
{
    public static string Get(string key, string? fallback = null) =>
        Application.Current?.Resources[key] as string ?? fallback ?? key;

    public static string Format(string key, string fallback, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key, fallback), args);
}
