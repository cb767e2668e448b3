/*
 * Watches the configured export folders for estimate file groups, each keyed by directory plus
 * file prefix and anchored by a LIN file, and sends each new or changed group to the processor in
 * file-time order. Detector events and periodic folder scans both feed the `_pending` queue.
 * `RunAsync` drains that queue, `EvaluateAsync` checks that a group is ready and processes it, and
 * `TryAdvanceCheckpoint` saves a file time only once no earlier or equal group is still
 * outstanding. Groups present at first activation are recorded as a baseline and ignored unless
 * they change. All reconfiguration and stopping goes through `_configurationGate`, so a single
 * loop runs at a time.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.IO;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Detects completed estimate file groups in configured export paths and hands them to the
/// processor. Shared discovery remains configured even when automatic processing is disabled.
/// </summary>
public sealed class AutoPushMonitor : IAutoPushMonitor, IAsyncDisposable
{
    private readonly IAutoPushEstimateProcessor _processor;
    private readonly ILogger<AutoPushMonitor> _logger;
    private readonly AutoPushMonitorTiming _timing;
    /// <summary>
    /// Serializes ConfigureAsync, StopAsync and FinishCurrentAndStopAsync, so a stop never overlaps
    /// a restart.
    /// </summary>
    private readonly SemaphoreSlim _configurationGate = new(1, 1);
    private readonly EstimateFileDetector _detector;
    /// <summary>
    /// True only when the constructor created the detector; DisposeAsync disposes the detector only
    /// in that case.
    /// </summary>
    private readonly bool _ownsDetector;
    private volatile bool _enabled;
    /// <summary>
    /// UTC ticks taken at activation when no progress was saved, otherwise 0. IsBaseline uses it
    /// only for folders whose baseline could not be captured.
    /// </summary>
    private long _freshSince;
    private readonly IAutoPushProgressStore _progress;
    private readonly PushActivity? _activity;
    /// <summary>
    /// Base path (directory plus prefix, no extension) to its queue entry. Detector events
    /// overwrite an entry, while scans only add missing ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Base paths reported by the detector since configuration. These are exempt from the
    /// time-based baseline fallback in IsBaseline.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _liveArrivals = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _baseline = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _unavailableBaselineFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last fingerprint announced as detected for each base path, so PublishDetected announces each
    /// version once.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _detectedVersions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not a concurrent dictionary. It is read and written by the loop and, after the loop ends, by
    /// the exit drain.
    /// </summary>
    private readonly Dictionary<string, Processed> _processed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// File times of processed groups that are still waiting to be saved as the checkpoint, in
    /// ascending order.
    /// </summary>
    private readonly SortedSet<long> _successfulFileTimes = [];
    private string[] _folders = [];
    /// <summary>
    /// File time of the group being evaluated. StopCoreAsync reads it to pick the group to finish
    /// on exit.
    /// </summary>
    private long _activeTimestamp;
    private long _exitDrainTimestamp;
    private DateTime _checkpointRetryAt;
    private CancellationTokenSource? _cancellation;
    private CancellationTokenSource? _processingCancellation;
    private Task? _loop;
    /// <summary>
    /// When nonzero, forces an immediate scan on the next loop pass and is reset to 0 atomically.
    /// </summary>
    private int _rescanRequested;
    /// <summary>
    /// Base path whose server failure paused all processing. While it is set, only this entry is
    /// evaluated.
    /// </summary>
    private string? _serverBlockedPath;
    private DateTime _serverRetryAt;
    private int _serverFailures;

    public AutoPushMonitor(
        IAutoPushEstimateProcessor processor,
        ILogger<AutoPushMonitor> logger,
        IAutoPushProgressStore progress,
        PushActivity? activity = null,
        EstimateFileDetector? detector = null) : this(processor, logger, AutoPushMonitorTiming.Default, progress, activity, detector)
    {
    }

    internal AutoPushMonitor(
        IAutoPushEstimateProcessor processor,
        ILogger<AutoPushMonitor> logger,
        AutoPushMonitorTiming timing,
        IAutoPushProgressStore? progress = null,
        PushActivity? activity = null,
        EstimateFileDetector? detector = null)
    {
        _processor = processor;
        _logger = logger;
        _timing = timing;
        // Without an injected store, a default AutoPushProgressStore is created.
        _progress = progress ?? new AutoPushProgressStore();
        _activity = activity;
        _ownsDetector = detector is null;
        _detector = detector ?? new EstimateFileDetector(
            NullLogger<EstimateFileDetector>.Instance,
            timing.Debounce,
            timing.Scan);
        // Detector events reach OnFileEvent, which ignores them unless a processing loop is
        // running.
        _detector.FileChanged += OnFileEvent;
    }

    public async Task ConfigureAsync(
        bool enabled,
        IEnumerable<string> exportPaths,
        CancellationToken applicationLifetime)
    {
        // Blank paths are dropped and invalid ones are logged and skipped, so one bad path does
        // not stop the others from being configured.
        var candidates = new List<string>();
        foreach (var path in exportPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try { candidates.Add(EmsPathAccess.NormalizeDirectory(path)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { _logger.LogWarning(ex, "Auto push service: invalid export path {Path}", path); }
        }
        // De-duplicated and sorted, so the same folder set in a different order or casing compares
        // equal to the running one.
        string[] folders = [.. candidates.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

        await _configurationGate.WaitAsync(applicationLifetime);
        try
        {
            // A disabled configuration never matches here, because no loop is left running when
            // disabled; it always goes through a full reconfigure.
            if (_enabled == enabled && _loop is { IsCompleted: false }
                && _folders.AsSpan().SequenceEqual(folders, StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Auto push detector start skipped: already running with the same export paths");
                return;
            }
            var wasEnabled = _enabled;
            // Stopping first means the old loop and its exit drain finish before the shared state
            // below is cleared.
            await StopCoreAsync();
            _enabled = enabled;
            _folders = folders;
            _baseline.Clear();
            _unavailableBaselineFolders.Clear();
            _liveArrivals.Clear();
            // With saved progress, the checkpoint decides what is old, so the fresh-since fallback
            // stays off (0).
            _freshSince = enabled && _progress.LastFileTimeUtcTicks == 0 ? DateTime.UtcNow.Ticks : 0;
            _processed.Clear();
            _detectedVersions.Clear();
            if (!enabled)
            {
                // Progress is cleared only when switching off from enabled or when a saved
                // checkpoint exists.
                if (wasEnabled || _progress.LastFileTimeUtcTicks > 0)
                {
                    try
                    {
                        _progress.Clear();
                        _activity?.ClearBlock();
                    }
                    catch (Exception ex)
                    {
                        _activity?.Block("checkpoint-reset", "", Loc.Get("ms_blocked_reset",
                            "Unable to clear saved progress. Save Preferences again to retry."));
                        // On failure, the monitor is marked enabled again so that the next
                        // ConfigureAsync(false) sees wasEnabled and retries the clear.
                        _enabled = true;
                        _logger.LogWarning(ex, "Unable to reset auto push checkpoint");
                        throw;
                    }
                }
            }
            // Only a first activation without saved progress records existing groups, so exports
            // that predate the service are not pushed.
            if (enabled && _progress.LastFileTimeUtcTicks == 0)
                foreach (var folder in folders) CaptureBaseline(folder);

            // The detector is configured even when processing is disabled, because other consumers
            // share its discovery.
            await _detector.ConfigureAsync(folders, applicationLifetime);

            if (!enabled)
            {
                _logger.LogInformation("Automatic processing disabled: Run as auto push service is disabled; shared discovery remains active");
                return;
            }
            if (folders.Length == 0)
            {
                _activity?.Block("configuration", "", Loc.Get("ms_blocked_no_folders",
                    "No valid estimate export folders are configured. Check Preferences."));
                _logger.LogWarning("Auto push detector not started: no valid export paths are configured");
                return;
            }

            // Two linked sources are created: cancelling only the loop token lets an export
            // already in progress finish during FinishCurrentAndStopAsync.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(applicationLifetime);
            _processingCancellation = CancellationTokenSource.CreateLinkedTokenSource(applicationLifetime);
            var loopToken = _cancellation.Token;
            var processingToken = _processingCancellation.Token;
            _loop = Task.Run(() => RunAsync(folders, loopToken, processingToken));
        }
        finally { _configurationGate.Release(); }
    }

    public async Task StopAsync()
    {
        await _configurationGate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _configurationGate.Release(); }
    }

    /// <summary>
    /// Stops the loop but first completes the remaining groups that share the file time currently
    /// being processed.
    /// </summary>
    public async Task FinishCurrentAndStopAsync()
    {
        await _configurationGate.WaitAsync();
        try { await StopCoreAsync(finishCurrent: true); }
        finally { _configurationGate.Release(); }
    }

    private async Task StopCoreAsync(bool finishCurrent = false)
    {
        // This must be set before cancelling, because RunAsync's finally block reads it to decide
        // what to drain.
        _exitDrainTimestamp = finishCurrent ? Volatile.Read(ref _activeTimestamp) : 0;
        if (_cancellation is not null) await _cancellation.CancelAsync();
        // Application exit preserves an in-flight current-timestamp export rather than
        // cancelling it mid-write. ApplicationLifetime cancellation still stops work during shutdown.
        if (!finishCurrent && _processingCancellation is not null)
            await _processingCancellation.CancelAsync();
        // Awaiting the loop also waits for its finally block, including the exit drain, before
        // state is reset below.
        if (_loop is not null) await _loop;
        _cancellation?.Dispose();
        _processingCancellation?.Dispose();
        _processingCancellation = _cancellation = null; _loop = null;
        // Queued entries are dropped; the next loop rebuilds the queue from scans and events.
        _pending.Clear();
        _activity?.ClearBlock();
        _serverBlockedPath = null;
        _serverFailures = 0;
        _serverRetryAt = default;
        _successfulFileTimes.Clear(); _activeTimestamp = _exitDrainTimestamp = 0; _checkpointRetryAt = default;
        _activity?.SetAutoBusy(false);
    }

    private async Task RunAsync(string[] folders, CancellationToken token, CancellationToken processingToken)
    {
        // MinValue forces a full scan on the first pass.
        var nextScan = DateTime.MinValue;
        // Read the resume timestamp once. Files written while this loop is running remain eligible,
        // but later reconfiguration/restart begins from the latest successfully processed group.
        var resumeFrom = _progress.LastFileTimeUtcTicks;
        using var noticeCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The notice observer runs only when an activity sink exists; otherwise a completed task
        // is awaited in finally.
        var noticeObserver = _activity is null ? Task.CompletedTask : ObserveDetectedAsync(resumeFrom, noticeCancellation.Token);
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Scans run on the Scan interval or when a rescan was requested. Events between
                // scans arrive through OnFileEvent.
                if (DateTime.UtcNow >= nextScan || Interlocked.Exchange(ref _rescanRequested, 0) != 0)
                {
                    foreach (var folder in folders)
                    {
                        token.ThrowIfCancellationRequested();
                        ScanFolder(folder);
                    }
                    nextScan = DateTime.UtcNow + _timing.Scan;
                }

                // One lookup per pass caches each folder listing, so sorting and tray checks do
                // not list the same folder repeatedly.
                var pendingGroups = CreateGroupLookup();
                UpdateTrayActivity(resumeFrom, pendingGroups);
                // While server-blocked, the loop keeps scanning and updating the tray, but waits
                // until the backoff time before evaluating again.
                if (_serverBlockedPath is not null && DateTime.UtcNow < _serverRetryAt)
                {
                    await Task.Delay(_timing.Poll, token);
                    continue;
                }
                // Pending checkpoint saves are attempted before new work; a false result means a
                // save is waiting for its retry time.
                if (_serverBlockedPath is null && !TryAdvanceCheckpoint(resumeFrom))
                {
                    await Task.Delay(_timing.Poll, token);
                    continue;
                }
                // Entries are ordered by group file time, with missing or unreadable groups last
                // (long.MaxValue), then by path. While server-blocked, only the blocked path
                // qualifies.
                foreach (var entry in _pending.ToArray()
                    .Where(entry => _serverBlockedPath is null
                        || string.Equals(entry.Key, _serverBlockedPath, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(entry => GetFileTime(entry.Key, pendingGroups))
                    .ThenBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    // Break, not continue: a newer group is never processed while an older one is
                    // still settling.
                    if (DateTime.UtcNow - entry.Value.LastEvent < _timing.Debounce) break;
                    if (entry.Value.RetryAfter is { } retryAfter && retryAfter > DateTime.UtcNow) break;
                    // The value-matching overload removes the entry only if no event replaced it
                    // since the snapshot. A replaced entry is skipped here and picked up on a
                    // later pass.
                    if (!_pending.TryRemove(entry)) continue;
                    // A false result stops the pass, so later file times wait behind the failed or
                    // not-ready group.
                    if (!await EvaluateAsync(entry.Key, entry.Value, resumeFrom, processingToken) || token.IsCancellationRequested)
                        break;
                    if (string.Equals(entry.Key, _serverBlockedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInformation(
                            "Auto push processing resumed: blocked estimate {Path} completed or was removed; queued estimates may continue",
                            entry.Key);
                        _serverBlockedPath = null;
                        _serverFailures = 0;
                        _serverRetryAt = default;
                        // After the blocked estimate clears, the pass restarts so the full queue
                        // is reordered without the block filter.
                        break;
                    }
                    // A timestamp group may contain multiple estimates. Persist progress
                    // only after every estimate that existed at that timestamp is done.
                    if (!TryAdvanceCheckpoint(resumeFrom)) break;
                }
                UpdateTrayActivity(resumeFrom, pendingGroups);
                await Task.Delay(_timing.Poll, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            await noticeCancellation.CancelAsync();
            await noticeObserver;
            // The exit drain runs only when processing was not cancelled, which is the
            // FinishCurrentAndStopAsync path.
            try { if (!processingToken.IsCancellationRequested) await FinishTimestampGroupAsync(folders, resumeFrom, processingToken); }
            catch (OperationCanceledException) when (processingToken.IsCancellationRequested) { }
            _activity?.SetAutoBusy(false);
            _logger.LogInformation("Auto push export-path monitoring stopped");
        }
    }

    /// <summary>
    /// True when any queued group with a file time at or before `timestamp` still needs work, so
    /// that time cannot be saved yet. Baseline groups, scan entries at or before `resumeFrom`, and
    /// groups already counted with an unchanged ready fingerprint are ignored.
    /// </summary>
    private bool HasOutstandingAtOrBefore(long timestamp, long resumeFrom)
    {
        var groups = CreateGroupLookup();
        foreach (var entry in _pending.ToArray())
        {
            try
            {
                var group = groups(entry.Key);
                if (group is null || IsBaseline(group) || group.FileTimeUtcTicks <= resumeFrom && !entry.Value.FromDetector
                    || group.FileTimeUtcTicks > timestamp) continue;
                // A timestamp was already counted only for the retained fingerprint.
                // Later files with the same timestamp must block the checkpoint.
                if (_processed.TryGetValue(entry.Key, out var counted) &&
                    counted.Checkpointed && counted.Fingerprint == GetReadyFingerprint(group)) continue;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder or a locked file counts as outstanding, so progress is
                // never saved past work that could not be inspected.
                _activity?.Block("checkpoint", Path.GetFileName(entry.Key) + ".ENV", Loc.Get(
                    "ms_blocked_source",
                    "Cannot inspect estimate files to save progress; check export-folder access."));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Saves the earliest successful file times in ascending order and stops at the first one that
    /// still has outstanding work. Example: successful times {t1, t2} with an unfinished group at
    /// t2 saves t1, keeps t2, and returns true. Returns false only while waiting for a save retry
    /// or after a save fails.
    /// </summary>
    private bool TryAdvanceCheckpoint(long resumeFrom)
    {
        if (DateTime.UtcNow < _checkpointRetryAt) return false;
        foreach (var fileTime in _successfulFileTimes.ToArray())
        {
            // Times at or below the saved value need no save and are discarded.
            if (fileTime <= _progress.LastFileTimeUtcTicks) { _successfulFileTimes.Remove(fileTime); continue; }
            if (HasOutstandingAtOrBefore(fileTime, resumeFrom)) break;
            try
            {
                _progress.Complete(fileTime);
                _activity?.ClearBlock("checkpoint");
                _successfulFileTimes.Remove(fileTime);
                _logger.LogInformation(
                    "Auto push timestamp group completed; saved resume timestamp {FileTime:O}; next startup starts strictly after it",
                    new DateTime(fileTime, DateTimeKind.Utc));
            }
            catch (Exception ex)
            {
                _activity?.Block("checkpoint", "", Loc.Get("ms_blocked_checkpoint",
                    "Unable to save processing progress; waiting to retry."));
                // Saving is retried after one Debounce interval; processing pauses meanwhile, so
                // no export is repeated.
                _checkpointRetryAt = DateTime.UtcNow + _timing.Debounce;
                _logger.LogWarning(ex, "Auto push timestamp checkpoint failed; processing waits for persistence retry without repeating exports");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Exit drain: processes the remaining queued groups whose file time equals the time active at
    /// stop. It gives up on the first entry that is already retrying, is deferred, or fails, and it
    /// is skipped while server-blocked. It then tries once to save the checkpoint.
    /// </summary>
    private async Task FinishTimestampGroupAsync(string[] folders, long resumeFrom, CancellationToken token)
    {
        var timestamp = _exitDrainTimestamp;
        if (timestamp > 0 && _serverBlockedPath is null)
        {
            // A fresh scan picks up groups of the same time that arrived but were not queued yet.
            foreach (var folder in folders) ScanFolder(folder);
            _logger.LogInformation("Auto push exit finishing remaining estimates with file timestamp {FileTime:O}",
                new DateTime(timestamp, DateTimeKind.Utc));
            var failed = false;
            while (!failed)
            {
                var lookup = CreateGroupLookup();
                var groupPaths = _pending.ToArray()
                    .Where(entry => GetFileTime(entry.Key, lookup) == timestamp)
                    .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase).ToArray();
                if (groupPaths.Length == 0) break;
                foreach (var entry in groupPaths)
                {
                    token.ThrowIfCancellationRequested();
                    // Retrying entries are not waited on during exit; their time stays unsaved for
                    // the next startup.
                    if (entry.Value.Retries > 0 || entry.Value.RetryAfter is { } recheckDue
                        && recheckDue > DateTime.UtcNow)
                    {
                        failed = true;
                        break;
                    }
                    var idle = _timing.Debounce - (DateTime.UtcNow - entry.Value.LastEvent);
                    // Waits out the rest of the entry's debounce, so a group written just before
                    // stop is not read mid-write.
                    if (idle > TimeSpan.Zero) await Task.Delay(idle, token);
                    if (_pending.TryRemove(entry) && !await EvaluateAsync(entry.Key, entry.Value, resumeFrom, token))
                    { failed = true; break; }
                }
                // Repeats while groups at or before the drain time remain, because evaluation can
                // requeue or add entries.
                if (!HasOutstandingAtOrBefore(timestamp, resumeFrom)) break;
            }
        }
        var checkpointSaved = _serverBlockedPath is null && TryAdvanceCheckpoint(resumeFrom);
        if (timestamp > 0 && HasOutstandingAtOrBefore(timestamp, resumeFrom)
            || !checkpointSaved && _successfulFileTimes.Count > 0)
            _logger.LogWarning(
                "Auto push exit left timestamp group incomplete; saved file timestamp remains before unfinished work for retry next startup");
    }

    /// <summary>
    /// Returns a per-pass lookup from base path to file group. Each directory is listed once,
    /// sorted, and cached. A failed listing is remembered and rethrown as an IOException for every
    /// later base path in that folder.
    /// </summary>
    private Func<string, AutoPushFileGroup?> CreateGroupLookup()
    {
        var folders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        var folderFailures = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
        return basePath =>
        {
            var directory = Path.GetDirectoryName(basePath)!;
            if (folderFailures.TryGetValue(directory, out var failure))
                throw new IOException("Export folder unavailable: " + directory, failure);
            if (!folders.TryGetValue(directory, out var folderFiles))
            {
                try
                {
                    folders[directory] = folderFiles = [.. _timing.ListFolderFiles(directory).Order(StringComparer.OrdinalIgnoreCase)];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    folderFailures[directory] = ex;
                    throw;
                }
            }
            return FindGroup(basePath, folderFiles);
        };
    }

    /// <summary>
    /// Sort key for the queue. Missing groups and unreadable folders map to long.MaxValue, so they
    /// sort after every readable group.
    /// </summary>
    private static long GetFileTime(string basePath, Func<string, AutoPushFileGroup?> lookup)
    {
        try { return lookup(basePath)?.FileTimeUtcTicks ?? long.MaxValue; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return long.MaxValue; }
    }

    private void OnFileEvent(object? sender, FileSystemEventArgs e)
    {
        // Events are ignored unless enabled with a live, uncancelled loop; a null cancellation
        // source also returns here.
        if (!_enabled || _cancellation?.IsCancellationRequested != false) return;
        var extension = Path.GetExtension(e.FullPath);
        if (!IsEstimateExtension(extension)) return;
        var prefix = Path.GetFileNameWithoutExtension(e.FullPath);
        var directory = Path.GetDirectoryName(e.FullPath)!;
        if (!_folders.Contains(directory, StringComparer.OrdinalIgnoreCase)) return;
        // A non-LIN file whose prefix ends in V, A or B, with no LIN of that full prefix, is
        // assigned to the shorter prefix. Example: EST01A.AD1 with no EST01A.LIN queues EST01.
        if (!extension.Equals(".lin", StringComparison.OrdinalIgnoreCase)
            && prefix.Length > 1 && "VAB".Contains(char.ToUpperInvariant(prefix[^1]))
            && !File.Exists(Path.Combine(directory, prefix + ".LIN")))
            prefix = prefix[..^1];
        _liveArrivals[Path.Combine(directory, prefix)] = 0;
        // Overwriting resets the debounce clock and the retry count. FromDetector keeps the entry
        // eligible even if its file time is at or before the resume point.
        _pending[Path.Combine(directory, prefix)] = new Pending(DateTime.UtcNow, 0, FromDetector: true);
        _activity?.SetAutoBusy(true);
        _activity?.AutoQueued(prefix + ".ENV");
    }

    /// <summary>
    /// Fallback discovery: queues every LIN prefix in the folder. TryAdd leaves existing entries,
    /// with their debounce and retry state, untouched.
    /// </summary>
    private void ScanFolder(string folder)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder).Where(file =>
                Path.GetExtension(file).Equals(".lin", StringComparison.OrdinalIgnoreCase)))
                _pending.TryAdd(Path.Combine(folder, Path.GetFileNameWithoutExtension(file)), new Pending(DateTime.UtcNow, 0));
            _activity?.ClearBlock("folder:" + folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _activity?.Block("folder:" + folder, "", Loc.Get("ms_blocked_folder",
                "Estimate export folder unavailable; check access in Preferences.") + " " + folder);
            _logger.LogWarning(ex, "Auto push service cannot scan {Path}", folder);
        }
    }

    /// <summary>
    /// Returns true when the entry is finished: its LIN is gone, it is baseline, it was already
    /// handled, or it was processed. Returns false to stop the current pass after it has been
    /// requeued for retry or server backoff.
    /// </summary>
    private async Task<bool> EvaluateAsync(string basePath, Pending pending, long resumeFrom, CancellationToken token)
    {
        try
        {
            var group = FindGroup(basePath);
            if (group is null) { _activity?.ClearBlock(basePath); return true; }
            if (IsBaseline(group)) return true;
            var fileTime = group.FileTimeUtcTicks;
            // Only scan entries are skipped by time. A detector event proves a write after startup
            // even if the file time is older.
            if (fileTime <= resumeFrom && !pending.FromDetector) return true; // previous timestamp group already handled
            // Set before the readiness check, so an exit during retries still drains this file
            // time.
            Volatile.Write(ref _activeTimestamp, fileTime);
            var fingerprint = GetReadyFingerprint(group);
            // An empty file means the export is not finished; the group is requeued rather than
            // processed.
            if (fingerprint is null) { Retry(basePath, pending); return false; }
            // Processing runs only for a new or changed fingerprint. A group rewritten with a
            // different size, write time or file set is pushed again.
            if (!_processed.TryGetValue(basePath, out var counted) || counted.Fingerprint != fingerprint)
            {
                _activity?.SetAutoBusy(true);
                PublishDetected(basePath, group, fingerprint);
                _activity?.AutoProcessing(group.EnvFile ?? group.LinFile);
                if (_serverBlockedPath is not null)
                    _logger.LogInformation("Auto push retrying required server processing for {Path}; retry {Attempt}, restarting with authorization", basePath, _serverFailures);
                var result = await _processor.ProcessAsync(group, token);
                if (!result.Pushed) _activity?.AutoSkipped(group.EnvFile ?? group.LinFile, result.SkipReason);
                // Skipped results start as checkpointed. Only pushed ones still need an upload
                // completion recorded below.
                counted = new Processed(fingerprint, !result.Pushed, result.Pushed);
                _processed[basePath] = counted;
            }
            // Added to the sorted set before recording the completion, so the time is eligible for
            // saving once the group is finished.
            _successfulFileTimes.Add(fileTime);
            // If RecordUploadCompletion threw earlier, the same fingerprint lands here again and
            // only the record is retried, without processing again.
            if (!counted.Checkpointed)
            {
                _progress.RecordUploadCompletion();
                _processed[basePath] = counted with { Checkpointed = true };
            }
            _activity?.ClearBlock(basePath);
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (AutoPushServerUnavailableException ex)
        {
            // Server state is not confirmed. Pause with the estimate still pending and
            // retry later; never mark it pushed or checkpoint it away.
            _activity?.Block(basePath, basePath + ".ENV", Loc.Format("ms_blocked_server",
                "Required {0} failed; server unavailable. Waiting to retry.", ex.Stage));
            _activity?.AutoRetrying(basePath + ".ENV");
            if (_serverBlockedPath is null)
                _logger.LogWarning(
                    "Auto push processing stopped for all folders: required {Stage} failed for {Path}; HTTP status {Status}; file monitoring remains active",
                    ex.Stage, basePath, ex.StatusCode?.ToString() ?? "unavailable");
            _serverBlockedPath = basePath;
            // The failure count saturates at Int32.MaxValue instead of overflowing;
            // ServerRetryDelay turns it into the backoff.
            _serverFailures = Math.Min(_serverFailures, Int32.MaxValue - 1) + 1;
            var delay = _timing.ServerRetryDelay(_serverFailures);
            _serverRetryAt = DateTime.UtcNow + delay;
            // The entry is requeued with a new event time but keeps its retry count. TryAdd keeps
            // any newer event entry that arrived meanwhile.
            _pending.TryAdd(basePath, pending with { LastEvent = DateTime.UtcNow });
            _logger.LogWarning(ex,
                "Auto push retry scheduled for {Path}: required {Stage}, HTTP status {Status}, failure {Attempt}; next retry at {RetryAt:O} (in {DelaySeconds:F1}s)",
                basePath,
                ex.Stage,
                ex.StatusCode?.ToString() ?? "unavailable",
                _serverFailures,
                _serverRetryAt,
                delay.TotalSeconds);
            return false;
        }
        catch (Exception ex)
        {
            // A completed LIN is durable input. Never consume its timestamp when files are absent,
            // locked, or transfer fails, nor while its folder can't be reached. A removed LIN in a
            // reachable folder means a superseded snapshot, so stop retrying it.
            if (Directory.Exists(Path.GetDirectoryName(basePath)) && !File.Exists(basePath + ".LIN"))
                return true;
            _activity?.Block(basePath, basePath + ".ENV", Loc.Get("ms_blocked_export",
                "Unable to process/export estimate. Check source and destination access; waiting to retry."));
            _logger.LogWarning(ex, "Auto push service failed for estimate {Path}", basePath);
            Retry(basePath, pending);
            return false;
        }
    }

    /// <summary>
    /// Requeues with a new event time and one more retry until MaxRetries. After that, the retry
    /// count resets to 0 and the entry waits one Scan interval. Example: with MaxRetries 3, counts
    /// go 1, 2, 3, then the entry is deferred. TryAdd keeps a newer detector entry if one exists.
    /// </summary>
    private void Retry(string basePath, Pending pending)
    {
        _activity?.AutoRetrying(basePath + ".ENV");
        if (pending.Retries < _timing.MaxRetries)
            _pending.TryAdd(basePath, new Pending(DateTime.UtcNow, pending.Retries + 1, FromDetector: pending.FromDetector));
        else
        {
            _activity?.Block(basePath, basePath + ".ENV", Loc.Get("ms_blocked_readiness",
                "Estimate files remain incomplete or unavailable; waiting to retry."));
            // Timestamp checkpoints advance only after processing succeeds, so retain the
            // group until the next folder scan instead of skipping it forever.
            _pending.TryAdd(basePath, new Pending(DateTime.UtcNow, 0, RetryAfter: DateTime.UtcNow + _timing.Scan,
                FromDetector: pending.FromDetector));
            _logger.LogWarning("Auto push service deferred {Path} after {Retries} retries; fallback scan will reconsider it", basePath, _timing.MaxRetries);
        }
    }

    /// <summary>
    /// Builds the group for a base path from a sorted file list, listing the directory when none is
    /// given. Returns null when no LIN with exactly that prefix exists. Sorting keeps the choice
    /// among suffixed candidates stable.
    /// </summary>
    internal static AutoPushFileGroup? FindGroup(string basePath, string[]? folderFiles = null)
    {
        var directory = Path.GetDirectoryName(basePath)!;
        var prefix = Path.GetFileName(basePath);
        var files = folderFiles ?? [.. Directory.GetFiles(directory).Order(StringComparer.OrdinalIgnoreCase)];
        var lin = files.FirstOrDefault(file =>
            Path.GetExtension(file).Equals(".lin", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileNameWithoutExtension(file).Equals(prefix, StringComparison.OrdinalIgnoreCase));
        if (lin is null) return null;

        // ENV must match the prefix exactly. VEH and AD files may carry their EMS letter after the
        // prefix, and an exact match is preferred when both exist.
        return new AutoPushFileGroup(directory, prefix, lin, Find(".env", exactOnly: true),
            Find(".veh"), Find(".ad1"), Find(".ad2"));

        // A stable descending sort on the exact-match flag puts the exact prefix first and keeps
        // name order among the suffixed files.
        string? Find(string extension, bool exactOnly = false) =>
            files.Where(file => Path.GetExtension(file).Equals(extension, StringComparison.OrdinalIgnoreCase)
                && (exactOnly
                    ? Path.GetFileNameWithoutExtension(file).Equals(prefix, StringComparison.OrdinalIgnoreCase)
                    : EmsEstimateCleanup.IsEstimateFile(file, prefix)))
                    // Prefer the exact-prefix sibling over suffixed ones.
                    .OrderByDescending(file => Path.GetFileNameWithoutExtension(file)
                        .Equals(prefix, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
    }

    /// <summary>
    /// Announces groups that have stopped changing, for display only. It never removes queue
    /// entries or marks anything processed.
    /// </summary>
    private async Task ObserveDetectedAsync(long resumeFrom, CancellationToken token)
    {
        // Reported estimates remain pending for processing. This notice-only presentation uses
        // the same detector but is not the processor and never treats stability as complete.
        try
        {
            while (!token.IsCancellationRequested)
            {
                var lookup = CreateGroupLookup();
                foreach (var entry in _pending.ToArray())
                {
                    token.ThrowIfCancellationRequested();
                    // Entries still inside their debounce window are not announced yet.
                    if (DateTime.UtcNow - entry.Value.LastEvent < _timing.Debounce) continue;
                    try
                    {
                        var group = lookup(entry.Key);
                        // Groups without an ENV file are not announced here.
                        if (group?.EnvFile is null || IsBaseline(group)
                            || (group.FileTimeUtcTicks <= resumeFrom && !entry.Value.FromDetector)) continue;
                        var observed = GetPresentationFingerprint(group);
                        // Announces only if the entry was not replaced while the fingerprint was
                        // being read, so a write in progress is not shown as detected.
                        if (observed is not null && _pending.TryGetValue(entry.Key, out var current)
                            && current.LastEvent == entry.Value.LastEvent)
                            PublishDetected(entry.Key, group, observed);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                await Task.Delay(_timing.Poll, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        { _logger.LogWarning(ex, "Auto push detection notification observer stopped; estimate processing remains active"); }
    }

    // Cheap liveness fingerprint only; readiness is checked by GetReadyFingerprint.
    private static string? GetPresentationFingerprint(AutoPushFileGroup group)
    {
        // Reads metadata only, without opening files, so it does not compete with writers. Returns
        // null for a missing or empty file.
        var parts = new List<string>();
        foreach (var file in group.Files)
        {
            var info = new FileInfo(file);
            if (!info.Exists || info.Length == 0) return null;
            parts.Add($"{file}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
        }
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Compare-and-swap loop, because both the processing loop and the observer call this
    /// concurrently. Announces only when the stored fingerprint for the path changes, so a version
    /// both callers describe with the same string is shown once.
    /// </summary>
    private void PublishDetected(string basePath, AutoPushFileGroup group, string fingerprint)
    {
        if (_activity is null) return;
        while (true)
        {
            if (_detectedVersions.TryGetValue(basePath, out var seen))
            {
                if (seen == fingerprint) return;
                if (_detectedVersions.TryUpdate(basePath, fingerprint, seen)) break;
            }
            else if (_detectedVersions.TryAdd(basePath, fingerprint)) break;
        }
        _activity.AutoDetected(group.EnvFile ?? group.LinFile);
    }

    /// <summary>
    /// Shows busy when a queued group still needs work. A checkpointed group with an unchanged
    /// presentation fingerprint counts as done, and any unreadable folder or file counts as busy.
    /// </summary>
    private void UpdateTrayActivity(long resumeFrom, Func<string, AutoPushFileGroup?> lookup)
    {
        if (_activity is null) return;
        var active = false;
        foreach (var entry in _pending.ToArray())
        {
            try
            {
                var group = lookup(entry.Key);
                if (group is null || IsBaseline(group)
                    || (group.FileTimeUtcTicks <= resumeFrom && !entry.Value.FromDetector)) continue;
                if (_processed.TryGetValue(entry.Key, out var counted) && counted.Checkpointed
                    && GetPresentationFingerprint(group) == counted.Fingerprint) continue;
                active = true; break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { active = true; break; }
        }
        _activity.SetAutoBusy(active);
    }

    /// <summary>
    /// Opens each file with FileShare.None, so a file another process still holds open throws and
    /// EvaluateAsync retries the group. Returns null when any file is empty. Including each file
    /// path in the fingerprint makes a changed set of member files a new version.
    /// </summary>
    internal static string? GetReadyFingerprint(AutoPushFileGroup group)
    {
        var parts = new List<string>();
        foreach (var file in group.Files)
        {
            using var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None);
            if (stream.Length == 0) return null;
            parts.Add($"{file}|{stream.Length}|{File.GetLastWriteTimeUtc(file).Ticks}");
        }
        return string.Join("\n", parts);
    }

    private static bool IsEstimateExtension(string extension) =>
        new[] { ".lin", ".env", ".veh", ".ad1", ".ad2" }
            .Contains(extension, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records the current version of every LIN group in the folder. If the folder cannot be read,
    /// it is marked so IsBaseline falls back to comparing file times.
    /// </summary>
    private void CaptureBaseline(string folder)
    {
        try
        {
            var files = Directory.GetFiles(folder);
            foreach (var linFile in files.Where(file =>
                Path.GetExtension(file).Equals(".lin", StringComparison.OrdinalIgnoreCase)))
            {
                var basePath = Path.Combine(folder, Path.GetFileNameWithoutExtension(linFile));
                var group = FindGroup(basePath, files);
                if (group is not null) _baseline[basePath] = BaselineVersion(group);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _unavailableBaselineFolders[folder] = 0;
            _logger.LogWarning(ex, "Cannot baseline folder {Path}; pre-activation versions will be ignored", folder);
        }
    }

    private static string BaselineVersion(AutoPushFileGroup group) =>
        string.Join("\n", group.Files.Select(file =>
        {
            var info = new FileInfo(file);
            return $"{file}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }));

    /// <summary>
    /// A recorded baseline stays ignored only while its version is unchanged. Otherwise, in folders
    /// that could not be baselined, groups dated at or before activation are treated as
    /// pre-existing unless the detector has reported them.
    /// </summary>
    private bool IsBaseline(AutoPushFileGroup group)
    {
        var basePath = Path.Combine(group.Directory, group.Prefix);
        if (_baseline.TryGetValue(basePath, out var version)) return version == BaselineVersion(group);
        return _freshSince > 0 && _unavailableBaselineFolders.ContainsKey(group.Directory)
            && group.FileTimeUtcTicks <= _freshSince && !_liveArrivals.ContainsKey(basePath);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the loop before unsubscribing, so no event handler races with teardown.
        await StopAsync();
        _detector.FileChanged -= OnFileEvent;
        if (_ownsDetector) await _detector.DisposeAsync();
    }

    /// <summary>
    /// LastEvent drives the debounce. Retries counts readiness failures, RetryAfter defers an entry
    /// after MaxRetries, and FromDetector marks entries created by file events.
    /// </summary>
    private sealed record Pending(
        DateTime LastEvent,
        int Retries,
        DateTime? RetryAfter = null,
        bool FromDetector = false);
    /// <summary>
    /// Fingerprint identifies the processed version. Checkpointed means its completion was recorded
    /// or not needed; Pushed holds the processor's result.
    /// </summary>
    private sealed record Processed(string Fingerprint, bool Checkpointed, bool Pushed);
}
