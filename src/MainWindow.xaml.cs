/*
 * Hosts the main estimates list and a system tray icon, and controls how the application exits.
 * Every close of this window is intercepted. In auto-push service mode the window is only hidden,
 * and a notice may be shown. Otherwise the view model is asked to confirm, and the window closes
 * for real once it agrees. The tray's exit path records the exit through the view model and then
 * shuts down without a dialog. The two close paths share two flags: one lets an approved close
 * pass through, and one blocks a second attempt while an awaited call is still pending.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.Views;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set once exit is approved, so the Close() issued afterwards passes through
    /// MainWindow_Closing, and the Closed handler then asks the app to shut down.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// True while a confirmation or exit-recording await is pending; both close paths return early
    /// while it is set, so repeated clicks don't start a second dialog.
    /// </summary>
    private bool _closeConfirmationInProgress;
    private readonly IPreferencesService _preferences;
    private SystemTrayIcon? _trayIcon;
    /// <summary>
    /// Each of these secondary windows is kept to one instance and is reset to null by its own
    /// Closed handler, so the next request creates a fresh window.
    /// </summary>
    private StealthModeSplashWindow? _stealthModeSplash;
    private readonly PushActivity _pushActivity;
    private LatestPushedEstimatesWindow? _historyWindow;
    private LatestSkippedEstimatesWindow? _skippedHistoryWindow;

    public MainWindow(IPreferencesService preferences, PushActivity pushActivity)
    {
        _preferences = preferences;
        _pushActivity = pushActivity;
        InitializeComponent();
        _trayIcon = new SystemTrayIcon(RestoreFromTray, ExitFromTrayAsync, ShowPushHistory, _pushActivity, _preferences, Dispatcher,
            ShowSkippedHistory);
        _trayIcon.Show();

        // Final teardown releases the splash, tray icon, history windows and view model. Shutdown
        // is requested only if the close was approved here and the app isn't already in a forced
        // shutdown.
        Closed += (_, _) =>
        {
            _stealthModeSplash?.Close();
            _trayIcon?.Dispose();
            _historyWindow?.Close();
            _skippedHistoryWindow?.Close();
            (DataContext as MainWindowViewModel)?.Dispose();
            if (_closeApproved && !App.IsForcedShutdown)
            {
                App.ShutdownWithoutConfirmation();
            }
        };
    }

    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeApproved || App.IsForcedShutdown)
        {
            return;
        }

        // Cancel must be set before the first await, because WPF reads it as soon as this async
        // void handler yields; an approved close is re-issued later via Close().
        e.Cancel = true;
        if (_closeConfirmationInProgress)
        {
            return;
        }

        _closeConfirmationInProgress = true;
        try
        {
            // Without the expected view model the close simply stays cancelled.
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            if (viewModel.RunAsAutoPushService)
            {
                Hide();
                _stealthModeSplash?.Close();
                // Any earlier notice was closed just above, so at most one is open; the notice
                // shows by default unless the preference has been turned off.
                if (_preferences.GetBoolean("SHOW_STEALTH_CLOSE_NOTICE", true))
                {
                    _stealthModeSplash = new StealthModeSplashWindow(_preferences);
                    _stealthModeSplash.Closed += (_, _) => _stealthModeSplash = null;
                    _stealthModeSplash.Show();
                }
            }
            else
            {
                var allowClose = await viewModel.ConfirmExitAsync();
                if (allowClose)
                {
                    _closeApproved = true;
                    Close();
                }
            }
        }
        catch (Exception exception)
        {
            // On failure the window is brought back and the error is shown; the close stays
            // cancelled, so the user can retry.
            ApplicationLog.Logger.Error(exception, "Unable to finish estimates before exiting");
            RestoreFromTray();
            MessageBox.Show(this,
                Loc.Get("ms_close_failed", "Unable to finish closing. Please check the issue and try again.") + "\n\n" + exception.Message,
                Loc.Get("tt_close_failed", "Unable to close"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared even after an error so that later close attempts aren't blocked.
            _closeConfirmationInProgress = false;
        }
    }

    private void RestoreFromTray()
    {
        // Show comes first because the window may be hidden rather than minimized; Activate then
        // brings it to the front.
        Show();

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void ShowPushHistory()
    {
        // Reuses an open history window, restoring it from minimized and focusing it instead of
        // opening a duplicate.
        if (_historyWindow == null)
        {
            _historyWindow = new LatestPushedEstimatesWindow(_preferences, _pushActivity);
            _historyWindow.Closed += (_, _) => _historyWindow = null;
            _historyWindow.Show();
        }

        if (_historyWindow.WindowState == WindowState.Minimized)
        {
            _historyWindow.WindowState = WindowState.Normal;
        }

        _historyWindow.Activate();
    }

    private void ShowSkippedHistory()
    {
        if (_skippedHistoryWindow == null)
        {
            _skippedHistoryWindow = new LatestSkippedEstimatesWindow(_preferences, _pushActivity);
            _skippedHistoryWindow.Closed += (_, _) => _skippedHistoryWindow = null;
            _skippedHistoryWindow.Show();
        }

        if (_skippedHistoryWindow.WindowState == WindowState.Minimized)
        {
            _skippedHistoryWindow.WindowState = WindowState.Normal;
        }

        _skippedHistoryWindow.Activate();
    }

    /// <summary>
    /// The tray exit skips the confirmation dialog and only records the exit; it is guarded by the
    /// same flags as the window close path.
    /// </summary>
    private async Task ExitFromTrayAsync()
    {
        if (_closeConfirmationInProgress)
        {
            return;
        }

        if (_closeApproved)
        {
            return;
        }

        _closeConfirmationInProgress = true;
        try
        {
            _stealthModeSplash?.Close();
            if (DataContext is MainWindowViewModel viewModel)
            {
                await viewModel.RecordExitAsync();
            }

            // Set before shutdown so that, when the window closes, MainWindow_Closing lets it
            // through instead of cancelling it again.
            _closeApproved = true;
            App.ShutdownWithoutConfirmation();
        }
        catch (Exception exception)
        {
            ApplicationLog.Logger.Error(exception, "Unable to finish estimates before exiting");
            RestoreFromTray();
            MessageBox.Show(this,
                Loc.Get("ms_close_failed", "Unable to finish closing. Please check the issue and try again.") + "\n\n" + exception.Message,
                Loc.Get("tt_close_failed", "Unable to close"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _closeConfirmationInProgress = false;
        }
    }

    private void EstimationsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked visual to its ListViewItem, so double-clicks on empty space or headers
        // are ignored; the estimation opens only when the command allows it.
        if (ItemsControl.ContainerFromElement(EstimationsList, e.OriginalSource as DependencyObject) is not
            ListViewItem item) return;

        if (item.DataContext is not Estimation estimation) return;

        if (DataContext is MainWindowViewModel viewModel &&
            viewModel.OpenEstimationCommand.CanExecute(estimation))
        {
            viewModel.OpenEstimationCommand.Execute(estimation);
            e.Handled = true;
        }
    }
}
