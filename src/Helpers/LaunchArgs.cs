/*
 * Reads "key=value" command-line arguments and parses their values.
 */
using System;

namespace ZenbeVo.Desktop.Helpers;

public static class LaunchArgs
{
    /// <summary>
    /// The first match wins, compared case-insensitively: ["Mode=Test","mode=x"] with "mode" gives
    /// "Test", and "Mode=" gives "".
    /// </summary>
    public static string? FindParameter(string[]? args, string key)
    {
        if (args is null || string.IsNullOrEmpty(key))
        {
            return null;
        }

        var prefix = key + "=";
        foreach (var arg in args)
        {
            if (arg is not null && arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return arg[prefix.Length..];
            }
        }
        return null;
    }

    public static bool ParseBoolean(string? value)
        => bool.TryParse(value, out var result) && result;

    /// <summary>
    /// "007" gives "7". "0", "-3" or null give null.
    /// </summary>
    public static string? ParseClientGroupId(string? value)
        => int.TryParse(value, out var clientGroupId) && clientGroupId > 0
            ? clientGroupId.ToString()
            : null;
}
