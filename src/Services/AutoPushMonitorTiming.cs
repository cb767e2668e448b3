using System.IO;

namespace ZenbeVo.Desktop.Services;

// AutoPushMonitor's time budget and dependencies, as values that tests can replace.
// Default is the production behaviour; only tests replace values, with `with`.
internal sealed record AutoPushMonitorTiming
{
    // The constructor takes positional arguments in declaration order.
    public AutoPushMonitorTiming(TimeSpan Debounce, TimeSpan Poll, TimeSpan Scan, int MaxRetries = 10)
    {
        this.Debounce = Debounce;
        this.Poll = Poll;
        this.Scan = Scan;
        this.MaxRetries = MaxRetries;
        // The jitter comes from Random.Shared and is drawn anew on every call, so two delays for
        // the same attempt can differ; tests that need fixed waits replace this delegate with an
        // init.
        ServerRetryDelay = attempt => AutoPushServerRetryPolicy.GetDelay(attempt, Random.Shared.NextDouble());
        // Directory.GetFiles lists only the top folder, not subfolders, and returns full paths.
        ListFolderFiles = path => Directory.GetFiles(path);
    }

    // The debounce window that waits for the files to settle.
    // A provisional value: the default is to be reviewed after verification, to keep the
    // production rollout to all shops stable.
    public TimeSpan Debounce { get; init; }

    // The polling interval for detecting rewritten files.
    public TimeSpan Poll { get; init; }

    // The retry window for files that failed (with an exception or the like), so they recover.
    // It is kept apart from Debounce and Poll; polling runs every Scan interval whatever the result.
    public TimeSpan Scan { get; init; }

    // The most resends after a failed send (total attempts = 1 + MaxRetries = 11).
    public int MaxRetries { get; init; }

    // The exponential backoff used for resends, so recovery outlasts GAS's out-of-quota retry
    // window (6 minutes).
    internal Func<int, TimeSpan> ServerRetryDelay { get; init; }

    // The folder listing used when polling; tests replace it to inject I/O failures.
    internal Func<string, string[]> ListFolderFiles { get; init; }

    /// <summary>
    /// The explicit Deconstruct yields only the four constructor values, so positional patterns
    /// never see the two delegates.
    /// </summary>
    public void Deconstruct(out TimeSpan Debounce, out TimeSpan Poll, out TimeSpan Scan, out int MaxRetries)
    {
        Debounce = this.Debounce;
        Poll = this.Poll;
        Scan = this.Scan;
        MaxRetries = this.MaxRetries;
    }

    // The production budget. Tests replace it by overriding values through the constructor
    // arguments, relative to these.
    internal static AutoPushMonitorTiming Default { get; } =
        new AutoPushMonitorTiming(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10));
}
