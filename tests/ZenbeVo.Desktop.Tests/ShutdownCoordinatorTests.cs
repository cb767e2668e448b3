/*
 * Checks ShutdownCoordinator, which shows closing progress, runs the cleanup, dismisses the
 * progress and then shuts down with an exit code. Both tests record every step in one list, so the
 * order of the steps is asserted as well as their presence.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Tests;

public class ShutdownCoordinatorTests
{
    [Fact]
    public async Task ShutdownAsync_RunsOnce_RepeatedCallGetsSameTask()
    {
        var steps = new List<string>();
        var cleanup = new TaskCompletionSource();
        var coordinator = Create(steps, () =>
        {
            steps.Add("cleanup");
            return cleanup.Task;
        });

        // The second call arrives while cleanup is still pending. It must get the same task, and
        // its exit code 5 is ignored.
        var first = coordinator.ShutdownAsync(3);
        var second = coordinator.ShutdownAsync(5);
        // Cleanup is completed only after both calls, so the first call cannot finish before the
        // second one starts.
        cleanup.SetResult();
        await first;

        Assert.Same(first, second);
        Assert.Equal(new[] { "show", "cleanup", "dismiss", "shutdown 3" }, steps);
    }

    [Fact]
    public async Task ShutdownAsync_CleanupThrows_StillDismissesAndShutsDownWithExitCode()
    {
        var steps = new List<string>();
        // A faulted cleanup does not stop dismiss and shutdown, and ShutdownAsync itself does not
        // throw.
        var coordinator = Create(steps, () => Task.FromException(new IOException("locked")));

        await coordinator.ShutdownAsync(1);

        Assert.Equal(new[] { "show", "dismiss", "shutdown 1" }, steps);
    }

    /// <summary>
    /// The shutdown callback records the exit code it receives, so each test can tell which call's
    /// code was used.
    /// </summary>
    private static ShutdownCoordinator Create(List<string> steps, Func<Task> cleanup) =>
        new(new RecordingProgress(steps), cleanup, code => steps.Add($"shutdown {code}"),
            NullLogger<ShutdownCoordinator>.Instance);

    private sealed class RecordingProgress(List<string> steps) : IClosingProgress
    {
        public Task ShowAsync()
        {
            steps.Add("show");
            return Task.CompletedTask;
        }

        public void Dismiss() => steps.Add("dismiss");
    }
}
