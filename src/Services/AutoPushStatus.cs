namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The auto-push stage with its estimate's file name; Detail holds a skip's reason.
/// </summary>
public sealed record AutoPushStatus(AutoPushStage Stage, string FileName, string? Detail);
