/*
 * Uploads an estimate PDF through a MitchellEmsSession and tracks the session's entries. Choosing
 * a PDF also creates a fresh request ID. Convert submits the file, binds the status text to the
 * returned entry and waits for that entry to complete. A pending list shows entries flagged
 * ShowInPendingList, each with dismiss and retry buttons. Closing the window cancels a shared
 * token, which ends any await and stops further UI updates. Closing is refused while a submission
 * is in flight, unless the app is being forced to shut down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

public partial class MitchellEmsWindow : Window
{
    private readonly MitchellEmsSession _session;
    /// <summary>
    /// Cancelled in the Closed handler. Every await in Convert_Click uses its token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private string? _pdf;
    /// <summary>
    /// Convert sends the same ID each time it submits one chosen file. Choosing a file again
    /// creates a new ID.
    /// </summary>
    private Guid _requestId;
    private bool _submitting;

    internal MitchellEmsWindow(MitchellEmsSession session, IPreferencesService preferences, string? uploadBlockReason)
    {
        _session = session;
        InitializeComponent();
        WindowBoundsManager.Bind(this, preferences);
        // We don't actually want them closing the window if we are currently submitting
        Closing += (_, e) => e.Cancel = _submitting && !App.IsForcedShutdown;
        Closed += (_, _) => _closing.Cancel();
        // A non-null block reason disables picking a file and is shown in place of the selection
        // hint.
        ChoosePdfButton.IsEnabled = uploadBlockReason == null;
        Status.Text = uploadBlockReason ?? Loc.Get("ems_pdf_select_hint", "Select an estimate PDF to upload.");

        // Only entries flagged for the pending list are shown.
        var pending = new ListCollectionView(session.Entries)
        {
            Filter = item => item is MitchellEmsEntry { ShowInPendingList: true }
        };

        // Live filtering re-runs the filter when an entry's ShowInPendingList changes, so entries
        // appear and disappear without a manual refresh.
        pending.LiveFilteringProperties.Add(nameof(MitchellEmsEntry.ShowInPendingList));
        pending.IsLiveFiltering = true;
        Jobs.ItemsSource = pending;

        Closed += (_, _) =>
        {
            Jobs.ItemsSource = null;
            // Detaching stops the view from listening to the session's collection after the window
            // is gone.
            pending.DetachFromSourceCollection();
        };
    }

    /// <summary>Dismisses an entry from the pending list.</summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is MitchellEmsEntry entry)
        {
            entry.IsDismissed = true;
        }
    }

    /// <summary>Retries the entry's upload.</summary>
    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is MitchellEmsEntry entry)
        {
            _session.Retry(entry);
        }
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        var pdf = _pdf;
        if (pdf is null)
        {
            return;
        }
        ChoosePdfButton.IsEnabled = ConvertButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Status.Text = Loc.Get("ems_pdf_uploading", "Uploading PDF…");
        var accepted = false;
        try
        {
            var cancellationToken = _closing.Token;
            _submitting = true;
            var entry = await _session.SubmitAsync(pdf, _requestId, cancellationToken);
            // Cleared as soon as SubmitAsync returns, so the user may close the window while it
            // waits for the entry to complete.
            _submitting = false;
            accepted = true;
            // If the window closed during the submission, this stops before any controls are
            // touched. The first catch absorbs the exception.
            cancellationToken.ThrowIfCancellationRequested();
            Details.Text = Loc.Format("ems_pdf_job_id", "Job ID {0}", entry.Id);
            Status.SetBinding(TextBlock.TextProperty, new Binding(nameof(entry.Status)) { Source = entry });
            if (entry.IsScanned && !entry.Completion.IsCompleted)
            {
                ScanHint.Visibility = Visibility.Visible;
            }

            // WaitAsync lets a close abandon the wait. The entry's own completion task is left
            // untouched.
            await entry.Completion.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The window was closed; nothing left to update.
        }
        catch (Exception ex) when (MitchellEmsSession.IsExpectedError(ex))
        {
            Status.Text = MitchellEmsSession.ErrorMessage(ex);
        }
        finally
        {
            _submitting = false;
            if (!_closing.IsCancellationRequested)
            {
                Progress.Visibility = Visibility.Hidden;
                ScanHint.Visibility = Visibility.Collapsed;
                ChoosePdfButton.IsEnabled = true;
                // After an accepted upload, Convert stays disabled until a new PDF is chosen.
                // After an expected error, it is re-enabled for another try with the same request
                // ID.
                ConvertButton.IsEnabled = !accepted;
            }
        }
    }

    private void ChoosePdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Loc.Get("ems_pdf_filter", "PDF files (*.pdf)|*.pdf"),
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _pdf = dialog.FileName;
        // A new file gets a new ID, so it is not submitted under a previous file's ID.
        _requestId = Guid.NewGuid();
        PdfPath.Text = _pdf;
        Details.Text = "";
        Status.Text = Loc.Get("ems_pdf_selected", "Ready to upload.");
        ConvertButton.IsEnabled = true;
    }
}
