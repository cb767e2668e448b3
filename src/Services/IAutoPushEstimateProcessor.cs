namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Adjusts and pushes one finished estimate with no user, as the adjustment window would.
/// </summary>
public interface IAutoPushEstimateProcessor
{
    /// <summary>
    /// Throws <see cref="AutoPushServerUnavailableException"/> when a required server step can't be
    /// done, and another exception when the estimate should be tried again.
    /// </summary>
    Task<AutoPushProcessResult> ProcessAsync(AutoPushFileGroup group, CancellationToken token);
}
