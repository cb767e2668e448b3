using Microsoft.Extensions.Logging;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Closes the program once: shows the closing progress, runs the cleanup, dismisses the progress
/// and always calls shutdown last. Failures are logged and never thrown, because App does not
/// await the task and runs with OnExplicitShutdown, so a lost shutdown call would leave the process
/// running.
/// </summary>
public sealed class ShutdownCoordinator(
    IClosingProgress progress,
    Func<Task> cleanup,
    Action<int> shutdown,
    ILogger<ShutdownCoordinator> logger)
{
    private readonly IClosingProgress _progress = progress;
    private readonly Func<Task> _cleanup = cleanup;
    private readonly Action<int> _shutdown = shutdown;
    private readonly ILogger<ShutdownCoordinator> _logger = logger;
    private Task? _shutdownTask;

    /// <summary>Starts the shutdown on the first call; later calls get the same task.</summary>
    public Task ShutdownAsync(int exitCode) => _shutdownTask ??= RunAsync(exitCode);

    private async Task RunAsync(int exitCode)
    {
        try
        {
            await _progress.ShowAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Showing the closing progress failed");
        }

        try
        {
            await _cleanup();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cleanup before shutdown failed");
        }

        try
        {
            _progress.Dismiss();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dismissing the closing progress failed");
        }

        try
        {
            _shutdown(exitCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Shutdown with exit code {ExitCode} failed", exitCode);
        }
    }
}
