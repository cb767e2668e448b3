using System.Diagnostics.CodeAnalysis;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The program's saved preferences, kept as text values.
/// </summary>
public interface IPreferencesService
{
    /// <summary>Chooses the local machine's hive instead of the current user's.</summary>
    void ConfigureScope(bool useLocalMachine);

    /// <summary>Returns the value, or <paramref name="defaultValue"/> when it is missing.</summary>
    [return: NotNullIfNotNull(nameof(defaultValue))]
    string? GetString(string key, string? defaultValue);

    bool GetBoolean(string key, bool defaultValue);

    int GetInt(string key, int defaultValue);

    void SetString(string key, string value);

    void SetBoolean(string key, bool value);

    void SetInt(string key, int value);

    /// <summary>Writes all the values or none; on a failed write the replaced values are put back and false is returned.</summary>
    bool TrySetStrings(IReadOnlyDictionary<string, string> values);
}
