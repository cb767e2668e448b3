/*
 * Stores preferences as string registry values under one key, opening the key again on every call.
 * Reads turn any stored value into text and parse booleans and integers from it, falling back to
 * the caller's default. Writes go through a lock, and TrySetStrings writes a batch that it rolls
 * back on failure.
 */
using System.Globalization;
using System.Security;
using Microsoft.Win32;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Keeps preferences as text values under the key that JavaRegistrationMigrator writes, in the
/// current user's hive or, after ConfigureScope(true), the local machine's.
/// </summary>
public sealed class RegistryPreferencesService : IPreferencesService
{
    private const string KeyPath = JavaRegistrationMigrator.CsharpRegistryPath;

    private readonly object _writeLock = new();
    /// <summary>
    /// Starts as the current user's hive; ConfigureScope swaps it for every later read and write.
    /// </summary>
    private RegistryKey _root = Registry.CurrentUser;

    public void ConfigureScope(bool useLocalMachine) =>
        _root = useLocalMachine ? Registry.LocalMachine : Registry.CurrentUser;

    public string? GetString(string key, string? defaultValue)
    {
        // A missing key or value gives the default. A stored non-string value, such as a DWORD 5,
        // comes back as its text "5".
        using var registryKey = _root.OpenSubKey(KeyPath);
        return registryKey?.GetValue(key)?.ToString() ?? defaultValue;
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding spaces, so "True" reads as true, while "1" or
    /// "yes" gives the default.
    /// </summary>
    public bool GetBoolean(string key, bool defaultValue) =>
        bool.TryParse(GetString(key, null), out var value) ? value : defaultValue;

    /// <summary>
    /// Parsed with the invariant culture. Example: " 42 " gives 42, while "4.2" or an out-of-range
    /// number gives the default.
    /// </summary>
    public int GetInt(string key, int defaultValue) =>
        int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    public void SetString(string key, string value)
    {
        // The lock orders writers against each other; reads don't take it.
        lock (_writeLock)
        {
            // CreateSubKey opens the key or creates it, so the first write also works when the key
            // does not exist yet.
            using var registryKey = _root.CreateSubKey(KeyPath);
            registryKey.SetValue(key, value, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Written as lowercase text, which GetBoolean reads back.
    /// </summary>
    public void SetBoolean(string key, bool value) => SetString(key, value ? "true" : "false");

    public void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    public bool TrySetStrings(IReadOnlyDictionary<string, string> values)
    {
        lock (_writeLock)
        {
            RegistryKey? registryKey = null;
            // Each name is recorded with its old value (null when it had none) before it is
            // written, so a failure can put back everything written so far.
            var replaced = new List<(string Name, object? Value, RegistryValueKind Kind)>();
            try
            {
                registryKey = _root.CreateSubKey(KeyPath);
                foreach (var (name, value) in values)
                {
                    // DoNotExpandEnvironmentNames keeps an expandable value's raw text, so
                    // restoring it with its kind puts back exactly what was there.
                    var old = registryKey.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    replaced.Add((name, old, old is null ? RegistryValueKind.Unknown : registryKey.GetValueKind(name)));
                    // Every value is written as a string, whatever kind it had before.
                    registryKey.SetValue(name, value, RegistryValueKind.String);
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // When CreateSubKey itself failed, nothing was written and there is nothing to
                // restore.
                if (registryKey is not null)
                {
                    Restore(registryKey, replaced);
                }

                return false;
            }
            finally
            {
                registryKey?.Dispose();
            }
        }
    }

    private static void Restore(RegistryKey registryKey, List<(string Name, object? Value, RegistryValueKind Kind)> replaced)
    {
        // Values are undone newest first. Registry value names ignore case, so a name written
        // twice gets its earliest recorded value back last, and that value stays.
        for (var index = replaced.Count - 1; index >= 0; index--)
        {
            var (name, value, kind) = replaced[index];
            try
            {
                if (value is null)
                {
                    // A name that had no value before is removed rather than set.
                    registryKey.DeleteValue(name, throwOnMissingValue: false);
                }
                else
                {
                    registryKey.SetValue(name, value, kind);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // The other values are still put back.
            }
        }
    }
}
