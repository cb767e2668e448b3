namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Where auto push stands with the estimate it last reported.
/// </summary>
public enum AutoPushStage
{
    Waiting,
    Detected,
    Processing,
    Pushed,
    Skipped,
    Retrying
}
