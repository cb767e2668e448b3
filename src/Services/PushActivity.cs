using System.IO;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// What pushing is doing now and has done lately, shared by auto push, manual pushes, the main
/// window's status line, the tray icon and the history windows. Its members may be called from any
/// thread; <see cref="Changed"/> is raised on the caller's thread after each real change.
/// </summary>
public sealed class PushActivity
{
    /// <summary>How many rows each history list keeps, newest first.</summary>
    private const int MaxEntries = 50;

    private readonly object _gate = new();
    /// <summary>Open issues in the order they were raised; the last one is shown.</summary>
    private readonly List<PushActivityIssue> _issues = [];
    private readonly List<PushedEstimate> _latest = [];
    private readonly List<SkippedEstimate> _latestSkipped = [];
    private bool _busy;
    private AutoPushStatus? _autoStatus;

    public event EventHandler? Changed;

    /// <summary>Blocked while there is an issue, Processing while busy, History when there are entries, else Idle.</summary>
    public TrayActivityState State
    {
        get
        {
            lock (_gate)
            {
                if (_issues.Count > 0) return TrayActivityState.Blocked;
                if (_busy) return TrayActivityState.Processing;
                return _latest.Count > 0 || _latestSkipped.Count > 0 ? TrayActivityState.History : TrayActivityState.Idle;
            }
        }
    }

    public PushActivityIssue? Issue
    {
        get { lock (_gate) return _issues.Count > 0 ? _issues[^1] : null; }
    }

    public AutoPushStatus? AutoStatus
    {
        get { lock (_gate) return _autoStatus; }
    }

    public IReadOnlyList<PushedEstimate> Latest
    {
        get { lock (_gate) return [.. _latest]; }
    }

    public IReadOnlyList<SkippedEstimate> LatestSkipped
    {
        get { lock (_gate) return [.. _latestSkipped]; }
    }

    /// <summary>
    /// Raises or replaces the issue under the key. The file, a bare name or a full path, is shown
    /// by its name before the message.
    /// </summary>
    public void Block(string key, string file, string message)
    {
        var name = Path.GetFileName(file);
        var issue = new PushActivityIssue(key, string.IsNullOrEmpty(name) ? message : name + ": " + message);
        Update(() =>
        {
            var index = _issues.FindIndex(candidate => candidate.Key == key);
            if (index == _issues.Count - 1 && index >= 0 && _issues[index] == issue) return false;
            if (index >= 0) _issues.RemoveAt(index);
            _issues.Add(issue);
            return true;
        });
    }

    /// <summary>Clears the issue under the key, or every issue when no key is given.</summary>
    public void ClearBlock(string? key = null) =>
        Update(() => key is null
            ? _issues.RemoveAll(_ => true) > 0
            : _issues.RemoveAll(issue => issue.Key == key) > 0);

    public void SetAutoBusy(bool busy) =>
        Update(() =>
        {
            if (_busy == busy) return false;
            _busy = busy;
            return true;
        });

    public void AutoQueued(string file) => SetStatus(AutoPushStage.Waiting, file, null);

    public void AutoDetected(string file) => SetStatus(AutoPushStage.Detected, file, null);

    public void AutoProcessing(string file) => SetStatus(AutoPushStage.Processing, file, null);

    public void AutoRetrying(string file) => SetStatus(AutoPushStage.Retrying, file, null);

    public void AutoSkipped(string file, string? reason)
    {
        var name = Path.GetFileName(file);
        Update(() =>
        {
            _autoStatus = new AutoPushStatus(AutoPushStage.Skipped, name, reason);
            Add(_latestSkipped, new SkippedEstimate(DateTime.Now, name, reason ?? string.Empty));
            return true;
        });
    }

    /// <summary>
    /// Called after every successful push, manual or automatic. It marks the estimate adjusted,
    /// lists it first among the latest pushed, and reports the push.
    /// </summary>
    public void RecordPushed(Estimation estimation, string path)
    {
        estimation.IsAdjusted = true;
        var name = Path.GetFileName(path);
        var entry = new PushedEstimate(
            DateTime.Now,
            name,
            estimation.FormattedOwner,
            estimation.FormattedVehicle,
            estimation.Vin,
            estimation.ClaimNum,
            string.IsNullOrWhiteSpace(estimation.NewRoId) ? estimation.RoId : estimation.NewRoId);
        Update(() =>
        {
            _autoStatus = new AutoPushStatus(AutoPushStage.Pushed, name, null);
            Add(_latest, entry);
            return true;
        });
    }

    private void SetStatus(AutoPushStage stage, string file, string? detail)
    {
        var status = new AutoPushStatus(stage, Path.GetFileName(file), detail);
        Update(() =>
        {
            if (status == _autoStatus) return false;
            _autoStatus = status;
            return true;
        });
    }

    private static void Add<T>(List<T> entries, T entry)
    {
        entries.Insert(0, entry);
        if (entries.Count > MaxEntries) entries.RemoveAt(entries.Count - 1);
    }

    /// <summary>Runs the change under the lock, then raises Changed outside it if the change says so.</summary>
    private void Update(Func<bool> change)
    {
        bool changed;
        lock (_gate) changed = change();
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }
}
