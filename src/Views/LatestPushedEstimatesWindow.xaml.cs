/*
 * Lists the latest pushed estimates held by a shared PushActivity. Its Latest list is copied into
 * an observable collection, and the window is its own data context. The window subscribes to
 * Changed when it is built and unsubscribes when it closes. Each change rebuilds the whole list on
 * the UI thread.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

public partial class LatestPushedEstimatesWindow : Window
{
    private readonly PushActivity _activity;
    private bool _closed;

    public LatestPushedEstimatesWindow(IPreferencesService preferences, PushActivity activity)
    {
        _activity = activity;
        InitializeComponent();
        DataContext = this;
        WindowBoundsManager.Bind(this, preferences);
        // The shared activity holds a reference to this window through the handler, so the Closed
        // handler below removes it.
        _activity.Changed += ActivityChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            _activity.Changed -= ActivityChanged;
        };
        Refresh();
    }

    /// <summary>Entries shown in the history window.</summary>
    public ObservableCollection<PushedEstimate> Entries { get; } = new();

    /// <summary>Applies activity-list changes on the WPF dispatcher.</summary>
    private void ActivityChanged(object? sender, EventArgs e)
    {
        // Changed may be raised from any thread. After close, or once the dispatcher is shutting
        // down, the update is dropped rather than queued.
        if (_closed || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            Refresh();
        }
        else
        {
            // BeginInvoke queues Refresh without blocking the thread that raised the event.
            // Refresh checks _closed again because the window may close before the queued call
            // runs.
            Dispatcher.BeginInvoke(Refresh);
        }
    }

    /// <summary>Repopulates the list from the current activity snapshot.</summary>
    private void Refresh()
    {
        if (_closed)
        {
            return;
        }

        // The list is cleared and refilled from the current snapshot, so removals in the activity
        // show up too, not just additions.
        Entries.Clear();
        foreach (var entry in _activity.Latest)
        {
            Entries.Add(entry);
        }
    }
}
