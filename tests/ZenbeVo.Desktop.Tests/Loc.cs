using System.Globalization;

namespace ZenbeVo.Desktop.Helpers;

/// <summary>
/// The tests' stand-in for the program's Loc, which reads WPF resources: it returns the fallback, formatted.
/// </summary>
public static class Loc
{
    public static string Get(string key, string? fallback = null) => fallback ?? key;

    public static string Format(string key, string fallback, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, fallback, args);
}
