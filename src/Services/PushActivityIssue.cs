namespace ZenbeVo.Desktop.Services;

/// <summary>
/// A problem that blocks auto push: the key it is cleared by and the text shown.
/// </summary>
public sealed record PushActivityIssue(string Key, string Display);
