namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The outcome of processing one estimate in auto push: pushed, or skipped with its reason.
/// </summary>
public sealed record AutoPushProcessResult(bool Pushed, string? SkipReason);
