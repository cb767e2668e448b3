/*
 * Filters keys for import. Blank keys and the two skip keys, compared case-insensitively after
 * trimming, are refused; every other key passes through trimmed.
 */
using System;
using System.Collections.Generic;

namespace ZenbeVo.Desktop.Helpers;

internal static class JavaPreferenceMap
{
    private static readonly HashSet<string> SkipKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "InstallPath",
        "migration_completed"
    };

    internal static bool TryMap(string? javaKey, out string csharpKey)
    {
        csharpKey = string.Empty;

        if (string.IsNullOrWhiteSpace(javaKey) || SkipKeys.Contains(javaKey.Trim()))
        {
            return false;
        }

        csharpKey = javaKey.Trim();
        return true;
    }
}
