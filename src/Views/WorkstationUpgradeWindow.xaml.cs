/*
 * Shows a workstation version notice and lets the user download and launch the installer,
 * postpone, or exit. The constructor reads the version status once: a hard update hides Later and
 * shows Exit, and an unusable download URL disables Install. The install handler downloads through
 * IInstallerUpdateService with progress, starts the installer and closes with InstallStarted. It
 * shares the _busy flag and _downloadCts with Window_Closing, so a close attempt during a download
 * cancels the download instead of closing. Callers read Result once the dialog has closed.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

public partial class WorkstationUpgradeWindow : Window
{
    private readonly IInstallerUpdateService _installerUpdateService;
    private readonly Uri? _downloadUri;
    private readonly bool _isHardUpdate;
    private CancellationTokenSource? _downloadCts;
    private bool _busy;

    public WorkstationUpgradeDialogResult Result { get; private set; }

    public WorkstationUpgradeWindow(WorkstationVersionStatus status, IInstallerUpdateService installerUpdateService)
    {
        InitializeComponent();
        _installerUpdateService = installerUpdateService;
        // The status flag is compared with true, so a missing value counts as a soft update.
        _isHardUpdate = status.HardUpdateRequired == true;
        // This default makes a close without any button press still produce an answer that fits
        // the update kind.
        Result = _isHardUpdate ? WorkstationUpgradeDialogResult.Exit : WorkstationUpgradeDialogResult.Later;

        MessageTextBlock.Text = BuildMessage(status);

        var cutOff = FormatCutOff(status.CutOff);
        // The cut-off notice appears only for soft updates, and only when the status carries a
        // cut-off value.
        if (!_isHardUpdate && !string.IsNullOrWhiteSpace(cutOff))
        {
            CutOffTextBlock.Text = Loc.Format("ms_upgrade_cutoff", "This version will stop working after {0}.", cutOff);
            CutOffTextBlock.Visibility = Visibility.Visible;
        }

        if (WorkstationUpgradeFlow.TryNormalizeDownloadUri(status.DownloadUrl, out var downloadUri))
        {
            _downloadUri = downloadUri;
        }
        else
        {
            InstallButton.IsEnabled = false;
            NoDownloadTextBlock.Visibility = Visibility.Visible;
        }

        if (_isHardUpdate)
        {
            LaterButton.Visibility = Visibility.Collapsed;
            ExitButton.Visibility = Visibility.Visible;
            HardUpdateTextBlock.Visibility = Visibility.Visible;
        }
    }

    private static string BuildMessage(WorkstationVersionStatus status)
    {
        if (status.HardUpdateRequired == true)
        {
            return string.IsNullOrWhiteSpace(status.Message)
                ? Loc.Get("ms_hard_upgrade", "This version of ZenbeVo no longer works. Please install the latest version to continue.")
                : status.Message;
        }

        return string.IsNullOrWhiteSpace(status.Message)
            ? Loc.Get("ms_upgrade_required_continue", "This update is required before ZenbeVo can continue.")
            : status.Message;
    }

    /// <summary>
    /// An invariant-culture date string becomes an abbreviated month, the day and the year. Text
    /// that does not parse is shown unchanged, and blank input gives an empty string.
    /// </summary>
    private static string FormatCutOff(string? cutOff)
    {
        if (string.IsNullOrWhiteSpace(cutOff))
        {
            return string.Empty;
        }

        if (DateTime.TryParse(cutOff, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return parsed.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        return cutOff;
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // This rejects repeated clicks while a download runs, and clicks when no valid URL was
        // found.
        if (_downloadUri == null || _busy)
        {
            return;
        }

        _busy = true;
        _downloadCts = new CancellationTokenSource();
        SetBusyUi(true, Loc.Get("ms_upgrade_downloading", "Downloading the ZenbeVo installer..."));

        var destinationPath = InstallerLaunchArgs.DestinationPath();

        try
        {
            // Progress captures the UI synchronization context, so this callback can touch the
            // controls. The first report turns the bar from indeterminate to a percentage.
            var progress = new Progress<double>(value =>
            {
                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Value = value;
            });

            await _installerUpdateService.DownloadAsync(_downloadUri, destinationPath, progress, _downloadCts.Token);
            ProgressStatusTextBlock.Text = Loc.Get("ms_upgrade_installing", "Starting the installer. ZenbeVo will close.");
            DownloadProgressBar.IsIndeterminate = true;

            // With this inner try, a launch failure gets its own message and returns before the
            // outer catches, so the downloaded file is kept.
            try
            {
                _installerUpdateService.Start(destinationPath, AppContext.BaseDirectory);
            }
            catch (Exception ex)
            {
                ShowInstallError(Loc.Format("ms_upgrade_launch_failed", "Could not start the installer: {0}", ex.Message));
                return;
            }

            Result = WorkstationUpgradeDialogResult.InstallStarted;
            // Setting DialogResult closes the window, and Window_Closing lets the close through
            // because Result is already InstallStarted.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            TryDelete(destinationPath);
            SetBusyUi(false, null);
        }
        catch (Exception ex)
        {
            TryDelete(destinationPath);
            ShowInstallError(Loc.Format("ms_upgrade_download_failed", "Could not download the installer: {0}", ex.Message));
        }
        finally
        {
            // This also runs after the early return on a launch failure, so the next click can
            // start a fresh token.
            _busy = false;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        Result = WorkstationUpgradeDialogResult.Later;
        DialogResult = true;
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        Result = WorkstationUpgradeDialogResult.Exit;
        DialogResult = false;
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (Result == WorkstationUpgradeDialogResult.InstallStarted)
        {
            return;
        }

        // A close during a download is refused and the download is cancelled. The user can close
        // again once the cancel handler has reset the UI.
        if (_busy)
        {
            _downloadCts?.Cancel();
            e.Cancel = true;
            return;
        }

        // Every close except a started install ends here, so the Later and Exit buttons' values
        // are replaced by the result that matches the update kind.
        Result = _isHardUpdate ? WorkstationUpgradeDialogResult.Exit : WorkstationUpgradeDialogResult.Later;
    }

    private void SetBusyUi(bool busy, string? status)
    {
        // Install stays disabled after a busy period when no valid download URL exists.
        InstallButton.IsEnabled = !busy && _downloadUri != null;
        LaterButton.IsEnabled = !busy;
        ExitButton.IsEnabled = !busy;
        ProgressPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        if (busy)
        {
            DownloadProgressBar.IsIndeterminate = true;
            DownloadProgressBar.Value = 0;
            ProgressStatusTextBlock.Text = status ?? string.Empty;
        }
    }

    private void ShowInstallError(string message)
    {
        SetBusyUi(false, null);
        MessageBox.Show(message, Loc.Get("tt_pk_update", "ZenbeVo Update"), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Deletion is best effort, and a leftover or locked file never raises an error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }
}
