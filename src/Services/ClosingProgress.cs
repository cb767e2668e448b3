/*
 * Shows one closing splash window on the application's UI thread and later completes it. Called
 * from another thread, ShowAsync reruns itself on the dispatcher and creates the window only once.
 * It then yields at ContextIdle so the window can render before the caller continues. Dismiss
 * detaches the window first, so later calls do nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenbeVo.Desktop.Views;

namespace ZenbeVo.Desktop.Services;

public sealed class ClosingProgress(IPreferencesService preferences) : IClosingProgress
{
    private readonly IPreferencesService _preferences = preferences;

    private ClosingSplashWindow _window;

    public async Task ShowAsync()
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Unwrap makes the caller wait for the inner ShowAsync to finish, not just for it to
            // be scheduled.
            await dispatcher.InvokeAsync(ShowAsync).Task.Unwrap();
            return;
        }

        if (_window == null)
        {
            _window = new ClosingSplashWindow(_preferences);
            _window.Show();
        }

        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
    }

    public void Dismiss()
    {
        if (_window == null)
        {
            return;
        }

        ClosingSplashWindow window = _window;
        _window = null;
        if (!window.Dispatcher.CheckAccess())
        {
            if (!window.Dispatcher.HasShutdownStarted)
            {
                window.Dispatcher.Invoke(window.Complete);
            }
        }
        else
        {
            window.Complete();
        }
    }
}
