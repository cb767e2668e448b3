using System.IO;
using Microsoft.Extensions.Logging;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Watches the estimate export folders for the auto-push monitor and the main list. Every estimate
/// file event raises <see cref="FileChanged"/>; once the folders have been quiet for the debounce
/// time after a change, <see cref="Settled"/> is raised. Each scan interval the folders are listed
/// again, and files that changed without a watcher event are reported then.
/// </summary>
public sealed class EstimateFileDetector : IAsyncDisposable
{
    private static readonly string[] EstimateExtensions = [".lin", ".env", ".veh", ".ad1", ".ad2"];

    private readonly ILogger<EstimateFileDetector> _logger;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _scan;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _snapshotLock = new();
    /// <summary>Each estimate file seen, by full path, with its length and write time.</summary>
    private readonly Dictionary<string, (long Length, long Ticks)> _snapshot = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _watchers = [];
    private string[] _folders = [];
    private Timer? _settleTimer;
    private Timer? _scanTimer;
    private int _scanning;

    public EstimateFileDetector(ILogger<EstimateFileDetector> logger)
        : this(logger, AutoPushMonitorTiming.Default.Debounce, AutoPushMonitorTiming.Default.Scan)
    {
    }

    public EstimateFileDetector(ILogger<EstimateFileDetector> logger, TimeSpan debounce, TimeSpan scan)
    {
        _logger = logger;
        _debounce = debounce;
        _scan = scan;
    }

    public event FileSystemEventHandler? FileChanged;

    public event EventHandler? Settled;

    /// <summary>
    /// Watches the given folders, normalised, without duplicates, in order. The same folders again
    /// leave the running watch as it is.
    /// </summary>
    public async Task ConfigureAsync(IEnumerable<string?> folders, CancellationToken token)
    {
        var candidates = new List<string>();
        foreach (var path in folders.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try { candidates.Add(EmsPathAccess.NormalizeDirectory(path!)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { _logger.LogWarning(ex, "Estimate detector: invalid export path {Path}", path); }
        }
        string[] normalized = [.. candidates.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

        await _gate.WaitAsync(token);
        try
        {
            if (_scanTimer is not null && _folders.AsSpan().SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase)) return;
            await StopCoreAsync();
            _folders = normalized;
            lock (_snapshotLock)
            {
                _snapshot.Clear();
                foreach (var (path, version) in List(_folders)) _snapshot[path] = version;
            }
            foreach (var folder in _folders)
            {
                try
                {
                    var watcher = new FileSystemWatcher(folder)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                        IncludeSubdirectories = false,
                    };
                    watcher.Created += OnWatcherEvent;
                    watcher.Changed += OnWatcherEvent;
                    watcher.Deleted += OnWatcherEvent;
                    watcher.Renamed += OnWatcherEvent;
                    // A lost event buffer is made up for by an early scan.
                    watcher.Error += (_, e) =>
                    {
                        _logger.LogWarning(e.GetException(), "Estimate detector watcher failed for {Path}; rescanning", folder);
                        _scanTimer?.Change(TimeSpan.Zero, _scan);
                    };
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
                {
                    // The scan still reports this folder's changes.
                    _logger.LogWarning(ex, "Estimate detector cannot watch {Path}; relying on the periodic scan", folder);
                }
            }
            _settleTimer = new Timer(_ => { if (!token.IsCancellationRequested) Settled?.Invoke(this, EventArgs.Empty); });
            _scanTimer = new Timer(_ => { if (!token.IsCancellationRequested) Scan(); }, null, _scan, _scan);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _gate.Release(); }
    }

    private async Task StopCoreAsync()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
        // Disposing the timers waits for a running callback to finish.
        if (_scanTimer is not null) await _scanTimer.DisposeAsync();
        if (_settleTimer is not null) await _settleTimer.DisposeAsync();
        _scanTimer = _settleTimer = null;
        _folders = [];
    }

    private void OnWatcherEvent(object sender, FileSystemEventArgs e)
    {
        if (!IsEstimateFile(e.FullPath)) return;
        // The snapshot takes the file's state now, so the next scan does not report it again.
        lock (_snapshotLock)
        {
            if (e is RenamedEventArgs renamed) _snapshot.Remove(renamed.OldFullPath);
            var info = new FileInfo(e.FullPath);
            if (info.Exists) _snapshot[e.FullPath] = (info.Length, info.LastWriteTimeUtc.Ticks);
            else _snapshot.Remove(e.FullPath);
        }
        Report(e);
    }

    /// <summary>Lists the folders again and reports every estimate file added, changed or removed since the last look.</summary>
    private void Scan()
    {
        // A scan slower than the interval is not started twice.
        if (Interlocked.Exchange(ref _scanning, 1) != 0) return;
        try
        {
            var current = List(_folders);
            var events = new List<FileSystemEventArgs>();
            lock (_snapshotLock)
            {
                foreach (var (path, version) in current)
                {
                    if (_snapshot.TryGetValue(path, out var seen) && seen == version) continue;
                    events.Add(Event(_snapshot.ContainsKey(path) ? WatcherChangeTypes.Changed : WatcherChangeTypes.Created, path));
                    _snapshot[path] = version;
                }
                // Files of a folder that could not be listed are not counted as removed.
                foreach (var path in _snapshot.Keys.Where(path => !current.ContainsKey(path)
                    && Directory.Exists(Path.GetDirectoryName(path))).ToArray())
                {
                    events.Add(Event(WatcherChangeTypes.Deleted, path));
                    _snapshot.Remove(path);
                }
            }
            foreach (var e in events) Report(e);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Estimate detector scan failed");
        }
        finally { Volatile.Write(ref _scanning, 0); }
    }

    private void Report(FileSystemEventArgs e)
    {
        // Each change restarts the quiet period that ends in Settled.
        _settleTimer?.Change(_debounce, Timeout.InfiniteTimeSpan);
        FileChanged?.Invoke(this, e);
    }

    private Dictionary<string, (long Length, long Ticks)> List(IEnumerable<string> folders)
    {
        var files = new Dictionary<string, (long Length, long Ticks)>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            try
            {
                foreach (var info in new DirectoryInfo(folder).EnumerateFiles().Where(info => IsEstimateFile(info.FullName)))
                    files[info.FullName] = (info.Length, info.LastWriteTimeUtc.Ticks);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Estimate detector cannot list {Path}", folder);
            }
        }
        return files;
    }

    private static FileSystemEventArgs Event(WatcherChangeTypes change, string path) =>
        new(change, Path.GetDirectoryName(path)!, Path.GetFileName(path));

    private static bool IsEstimateFile(string path) =>
        EstimateExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
