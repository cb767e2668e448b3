namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Watches the export folders and processes completed estimates in auto-push mode.
/// </summary>
public interface IAutoPushMonitor
{
    Task ConfigureAsync(bool enabled, IEnumerable<string> exportPaths, CancellationToken applicationLifetime);

    Task StopAsync();

    /// <summary>Finishes the estimates of the timestamp being processed, then stops.</summary>
    Task FinishCurrentAndStopAsync();
}
