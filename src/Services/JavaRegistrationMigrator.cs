/*
 * Copies a registration, CLIENT and STATION plus any other mapped settings, from Java Preferences
 * registry keys into this application's own registry key. TryMigrate first reads the target key
 * and, unless overwrite is set, stops when both values are already present. Otherwise it searches
 * the Java reg paths under LocalMachine and then CurrentUser. At the first path that holds both
 * values, it copies the mapped reg values, then fills gaps from the sibling db key, decoding names
 * and values through JavaPrefsCodec.
 */
using Microsoft.Win32;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Copied is true only when a Java source was found. SourcePath is the target path when existing
/// values were kept, the Java reg path when values were copied, and empty when nothing was found.
/// </summary>
internal readonly record struct JavaRegistrationMigrationResult(
    bool Copied,
    string Client,
    string Station,
    string SourcePath);

internal static class JavaRegistrationMigrator
{
    internal const string CsharpRegistryPath = @"Software\ZenbeVo\Desktop";

    internal static readonly string[] JavaRegPaths =
    [
        @"Software\JavaSoft\Prefs\zenbevoui\reg",
        @"Software\WOW6432Node\JavaSoft\Prefs\zenbevoui\reg",
    ];

    /// <summary>
    /// This overload maps true to LocalMachine and false to CurrentUser. The other overload accepts
    /// any selector, so different roots can be passed in.
    /// </summary>
    internal static JavaRegistrationMigrationResult TryMigrate(bool targetLocalMachine, bool overwrite)
        => TryMigrate(
            useLocalMachine => useLocalMachine ? Registry.LocalMachine : Registry.CurrentUser,
            targetLocalMachine,
            overwrite,
            CsharpRegistryPath,
            null,
            null);

    internal static JavaRegistrationMigrationResult TryMigrate(
        Func<bool, RegistryKey> rootSelector,
        bool targetLocalMachine,
        bool overwrite,
        string csharpPath = CsharpRegistryPath,
        string[]? javaRegPaths = null,
        string[]? javaDbPaths = null)
    {
        javaRegPaths ??= JavaRegPaths;
        var csharpRoot = rootSelector(targetLocalMachine);
        using (var existing = csharpRoot.OpenSubKey(csharpPath))
        {
            var client = existing?.GetValue("CLIENT") as string ?? string.Empty;
            var station = existing?.GetValue("STATION") as string ?? string.Empty;
            // Both values must be non-blank to count as already registered, so a single blank
            // value is enough to trigger a search.
            if (!overwrite && !string.IsNullOrWhiteSpace(client) && !string.IsNullOrWhiteSpace(station))
            {
                return new JavaRegistrationMigrationResult(false, client, station, csharpPath);
            }
        }

        // Machine-wide keys are searched before per-user keys, so a LocalMachine registration wins
        // over a CurrentUser one.
        foreach (var fromLocalMachine in new[] { true, false })
        {
            var javaRoot = rootSelector(fromLocalMachine);
            for (var index = 0; index < javaRegPaths.Length; index++)
            {
                var javaRegPath = javaRegPaths[index];
                if (!TryReadJavaRegistration(javaRoot, javaRegPath, out var javaClient, out var javaStation))
                    continue;

                // This runs before the db copy. Swapping the two would let db values claim names
                // first.
                CopyDecodedValues(javaRoot, javaRegPath, csharpRoot, csharpPath, overwrite);

                // javaDbPaths pairs with javaRegPaths by index. When it is absent or too short,
                // the db path is derived from the reg path instead.
                var javaDbPath = javaDbPaths is not null && index < javaDbPaths.Length
                    ? javaDbPaths[index]
                    : ToDbPath(javaRegPath);
                if (!string.IsNullOrWhiteSpace(javaDbPath))
                    CopyDecodedValues(javaRoot, javaDbPath, csharpRoot, csharpPath, false);

                // The result reports the values read from the Java key, even when overwrite was
                // off and the target kept different ones.
                return new JavaRegistrationMigrationResult(true, javaClient, javaStation, javaRegPath);
            }
        }

        return new JavaRegistrationMigrationResult(false, string.Empty, string.Empty, string.Empty);
    }

    internal static bool TryReadJavaRegistration(
        RegistryKey root,
        string javaRegPath,
        out string client,
        out string station)
    {
        client = string.Empty;
        station = string.Empty;
        using var javaReg = root.OpenSubKey(javaRegPath);
        if (javaReg is null)
            return false;

        client = ReadJavaValue(javaReg, "CLIENT");
        station = ReadJavaValue(javaReg, "STATION");
        return !string.IsNullOrWhiteSpace(client) && !string.IsNullOrWhiteSpace(station);
    }

    private static string ReadJavaValue(RegistryKey javaReg, string key)
    {
        // The encoded value name is tried first and the plain name second, and whichever is found
        // is decoded either way.
        var encoded = javaReg.GetValue(JavaPrefsCodec.Encode(key));
        var raw = encoded ?? javaReg.GetValue(key);
        if (raw is not null)
            return JavaPrefsCodec.Decode(raw.ToString() ?? string.Empty);

        return string.Empty;
    }

    private static void CopyDecodedValues(
        RegistryKey sourceRoot,
        string sourcePath,
        RegistryKey targetRoot,
        string csharpPath,
        bool overwrite)
    {
        using var source = sourceRoot.OpenSubKey(sourcePath);
        if (source is null)
            return;

        using var target = targetRoot.CreateSubKey(csharpPath);
        foreach (var rawName in source.GetValueNames())
        {
            var key = JavaPrefsCodec.Decode(rawName);
            if (!JavaPreferenceMap.TryMap(key, out var mapped))
                continue;
            // Values already present in the target are replaced only by the reg copy with
            // overwrite set, so the reg copy takes priority over the db copy.
            if (!overwrite && target.GetValue(mapped) is not null)
                continue;

            var raw = source.GetValue(rawName);
            if (raw is null)
                continue;

            var value = JavaPrefsCodec.Decode(raw.ToString() ?? string.Empty);
            // Values that decode to blank are skipped, so an empty source value never writes an
            // empty value into the target.
            if (string.IsNullOrWhiteSpace(value))
                continue;

            target.SetValue(mapped, value, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// For example "...\zenbevoui\reg" becomes "...\zenbevoui\db". A path without a reg ending
    /// yields empty and the db copy is skipped.
    /// </summary>
    private static string ToDbPath(string javaRegPath)
    {
        if (javaRegPath.EndsWith(@"\reg", StringComparison.OrdinalIgnoreCase))
            return javaRegPath[..^3] + "db";

        return javaRegPath.Equals("reg", StringComparison.OrdinalIgnoreCase)
            ? "db"
            : string.Empty;
    }
}
