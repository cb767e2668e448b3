using Microsoft.Win32;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Keeps runtime values in the current user's hive, whatever scope the main preferences use, so
/// they stay writable when those live in the local machine's hive.
/// </summary>
public sealed class RegistryRuntimePreferencesService : IRuntimePreferencesService
{
    public string GetString(string key, string defaultValue)
    {
        using var registryKey = Registry.CurrentUser.OpenSubKey(JavaRegistrationMigrator.CsharpRegistryPath);
        return registryKey?.GetValue(key)?.ToString() ?? defaultValue;
    }

    public void SetString(string key, string value)
    {
        using var registryKey = Registry.CurrentUser.CreateSubKey(JavaRegistrationMigrator.CsharpRegistryPath);
        registryKey.SetValue(key, value, RegistryValueKind.String);
    }
}
