using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The auto-push stage with its estimate's file name; Detail holds a skip's reason.
/// </summary>
public sealed record AutoPushStatus(AutoPushStage Stage, string FileName, string? Detail)
{
    /// <summary>The stage as the main window's status line and the tray show it.</summary>
    public string StageText() => Stage switch
    {
        AutoPushStage.Detected => Loc.Format("ms_stealth_detected", "Detected: {0}", FileName),
        AutoPushStage.Processing => Loc.Format("ms_stealth_processing", "Processing: {0}", FileName),
        AutoPushStage.Pushed => Loc.Format("ms_stealth_pushed", "Push finished: {0}", FileName),
        AutoPushStage.Skipped => Loc.Format("ms_stealth_skipped", "Skipped: {0}", FileName),
        AutoPushStage.Retrying => Loc.Format("ms_stealth_retrying", "Waiting to retry: {0}", FileName),
        _ => Loc.Get("ms_stealth_waiting", "Waiting for estimates"),
    };
}
