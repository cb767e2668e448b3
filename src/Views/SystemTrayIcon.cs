using System.Windows.Threading;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Services;
using Forms = System.Windows.Forms;

namespace ZenbeVo.Desktop.Views;

/// <summary>
/// The tray icon. Its menu restores the main window, opens the push histories or exits; its tooltip
/// follows the push activity, and it shows a balloon when an estimate is pushed or auto push is
/// blocked, if SHOW_SYSTEM_NOTIFICATIONS is on.
/// </summary>
public sealed class SystemTrayIcon : IDisposable
{
    /// <summary>NotifyIcon.Text throws above this length.</summary>
    private const int MaxTooltipLength = 127;

    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly PushActivity _pushActivity;
    private readonly IPreferencesService _preferences;
    private readonly Dispatcher _dispatcher;
    private AutoPushStatus? _lastStatus;
    private string? _lastIssueKey;
    private bool _disposed;

    public SystemTrayIcon(
        Action restore,
        Func<Task> exitAsync,
        Action showPushHistory,
        PushActivity pushActivity,
        IPreferencesService preferences,
        Dispatcher dispatcher,
        Action showSkippedHistory)
    {
        _pushActivity = pushActivity;
        _preferences = preferences;
        _dispatcher = dispatcher;

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(Loc.Get("mu_tray_open", "Open"), null, (_, _) => restore());
        menu.Items.Add(Loc.Get("mu_tray_latest_pushed", "Latest pushed"), null, (_, _) => showPushHistory());
        menu.Items.Add(Loc.Get("mu_tray_latest_skipped", "Latest skipped"), null, (_, _) => showSkippedHistory());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(Loc.Get("mu_tray_exit", "Exit"), null, async (_, _) => await exitAsync());

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
        };
        _notifyIcon.DoubleClick += (_, _) => restore();

        // What is already there when the icon starts raises no balloon.
        _lastStatus = _pushActivity.AutoStatus;
        _lastIssueKey = _pushActivity.Issue?.Key;
        UpdateTooltip();
        _pushActivity.Changed += ActivityChanged;
    }

    public void Show()
    {
        _notifyIcon.Visible = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pushActivity.Changed -= ActivityChanged;
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }

    /// <summary>Changed can be raised on any thread; the icon is updated on the dispatcher.</summary>
    private void ActivityChanged(object? sender, EventArgs e)
    {
        if (_disposed || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        _dispatcher.BeginInvoke(Update);
    }

    private void Update()
    {
        if (_disposed)
        {
            return;
        }

        UpdateTooltip();

        var status = _pushActivity.AutoStatus;
        var issue = _pushActivity.Issue;
        // A balloon is raised once per new push status or new issue key, not on every change.
        var pushed = status is { Stage: AutoPushStage.Pushed } && !Equals(status, _lastStatus);
        var blocked = issue is not null && issue.Key != _lastIssueKey;
        _lastStatus = status;
        _lastIssueKey = issue?.Key;

        if (!_preferences.GetBoolean("SHOW_SYSTEM_NOTIFICATIONS", false))
        {
            return;
        }

        var title = Loc.Get("tt_title", "ZenbeVo");
        if (blocked)
        {
            _notifyIcon.ShowBalloonTip(5000, title,
                Loc.Get("tt_auto_push_blocked", "Auto push blocked") + ": " + issue!.Display,
                Forms.ToolTipIcon.Warning);
        }
        else if (pushed)
        {
            _notifyIcon.ShowBalloonTip(5000, title,
                Loc.Format("ms_stealth_pushed", "Push finished: {0}", status!.FileName),
                Forms.ToolTipIcon.Info);
        }
    }

    private void UpdateTooltip()
    {
        var status = _pushActivity.AutoStatus;
        string? line = null;
        if (_pushActivity.State == TrayActivityState.Blocked)
        {
            line = Loc.Get("tt_auto_push_blocked", "Auto push blocked") + ": " + _pushActivity.Issue?.Display;
        }
        else if (status is not null)
        {
            line = status.StageText();
        }

        var text = Loc.Get("tt_title", "ZenbeVo");
        if (!string.IsNullOrEmpty(line))
        {
            text += "\n" + line;
        }

        _notifyIcon.Text = text.Length > MaxTooltipLength ? text[..MaxTooltipLength] : text;
    }
}
