/*
 * An in-memory IPreferencesService for tests. Every typed value is stored as its string form in
 * Values, and typed reads parse that string back.
 */
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Tests;

/// <summary>Preferences kept in a dictionary.</summary>
internal sealed class TestPreferences : IPreferencesService
{
    public Dictionary<string, string> Values { get; } = [];

    /// <summary>When set, TrySetStrings fails and writes nothing.</summary>
    public bool FailWrites { get; set; }

    /// <summary>
    /// Scope has no meaning for a dictionary, so the choice is ignored.
    /// </summary>
    public void ConfigureScope(bool useLocalMachine) { }

    public string? GetString(string key, string? defaultValue) => Values.GetValueOrDefault(key, defaultValue!);

    /// <summary>
    /// bool.Parse and int.Parse throw on a stored string that is not in their format. A value of
    /// the wrong type under a key therefore fails rather than giving the default.
    /// </summary>
    public bool GetBoolean(string key, bool defaultValue) => Values.TryGetValue(key, out var value) ? bool.Parse(value) : defaultValue;

    public int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var value) ? int.Parse(value) : defaultValue;

    public void SetString(string key, string value) => Values[key] = value;

    /// <summary>
    /// bool.ToString gives True or False, which bool.Parse reads back.
    /// </summary>
    public void SetBoolean(string key, bool value) => Values[key] = value.ToString();

    public void SetInt(string key, int value) => Values[key] = value.ToString();

    /// <summary>
    /// All or nothing: either every pair is written or, with FailWrites set, none is.
    /// </summary>
    public bool TrySetStrings(IReadOnlyDictionary<string, string> values)
    {
        if (FailWrites) return false;
        foreach (var (key, value) in values) Values[key] = value;
        return true;
    }
}
