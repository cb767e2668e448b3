namespace ZenbeVo.Desktop.Services;

/// <summary>
/// A row of the latest estimates that auto push skipped.
/// </summary>
public sealed record SkippedEstimate(DateTime Time, string FileName, string Reason);
