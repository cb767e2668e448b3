namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Values written during ordinary runs, kept where the user can always write them.
/// </summary>
public interface IRuntimePreferencesService
{
    string GetString(string key, string defaultValue);

    void SetString(string key, string value);
}
