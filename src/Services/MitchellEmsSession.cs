/*
 * Tracks PDF-to-EMS conversion jobs for the UI as an observable list of entries. SubmitAsync sends
 * a PDF to the API and starts TrackAsync for each new job. TrackAsync polls every 15 seconds while
 * the job is queued or running. On success it fetches the job again, saves the ZIP into the
 * configured export path, reloads the estimate from the saved file and raises fileReady. Failures
 * become localized status text on the entry, and Retry restarts tracking only for entries that
 * saved nothing.
 */
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using System.IO;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;

namespace ZenbeVo.Desktop.Services;

internal sealed class MitchellEmsSession
{
    private readonly IZenbeVoApiService api;
    private readonly IGlobalState state;
    /// <summary>
    /// Gets the path of the saved .ENV file. A null result means the estimate could not be opened.
    /// </summary>
    private readonly Func<string, Task<Estimation?>> reloadEstimate;
    /// <summary>
    /// Polling and saving use this token, not the submit token, so tracking outlives the call that
    /// started it.
    /// </summary>
    private readonly CancellationToken lifetime;
    private readonly Action<string>? fileReady;

    public MitchellEmsSession(IZenbeVoApiService api, IGlobalState state,
        Func<string, Task<Estimation?>> reloadEstimate, CancellationToken lifetime,
        Action<string>? fileReady = null)
    {
        this.api = api;
        this.state = state;
        this.reloadEstimate = reloadEstimate;
        this.lifetime = lifetime;
        this.fileReady = fileReady;
    }

    public ObservableCollection<MitchellEmsEntry> Entries { get; } = [];

    public async Task<MitchellEmsEntry> SubmitAsync(string pdf, Guid requestId, CancellationToken token)
    {
        var job = await api.SubmitMitchellEmsAsync(state.ClientId, state.Workstation,
            state.MachineId, pdf, requestId, token);
        // A repeated requestId can return a job already in the list. The existing entry is
        // returned without starting a second tracker.
        var existing = Entries.FirstOrDefault(entry => entry.Id == job.JobId);
        if (existing is not null) return existing;
        var entry = new MitchellEmsEntry(job, Path.GetFileName(pdf));
        // Newest submissions appear first.
        Entries.Insert(0, entry);
        entry.Completion = TrackAsync(entry);
        return entry;
    }

    public void Retry(MitchellEmsEntry entry)
    {
        // Needs both a finished previous task and CanRetry, so two trackers never run for one
        // entry.
        if (entry.CanRetry && entry.Completion.IsCompleted)
            entry.Completion = TrackAsync(entry);
    }

    private async Task TrackAsync(MitchellEmsEntry entry)
    {
        entry.CanRetry = false;
        var job = entry.Job;
        try
        {
            if (job.ErrorCode == "scanned_pdf")
            {
                entry.Status = Loc.Get("ems_pdf_scanned",
                    "This PDF is scanned. OCR conversion is not available yet.");
                return;
            }

            while (job.Status is "queued" or "running")
            {
                entry.Status = Loc.Get("ems_pdf_working", "Conversion in progress…");
                // Cancelling lifetime throws here, and the first catch below swallows it without
                // changing the status.
                await Task.Delay(TimeSpan.FromSeconds(15), lifetime);
                job = await api.GetMitchellEmsAsync(state.ClientId, state.Workstation,
                    state.MachineId, entry.Id, lifetime);
                entry.Job = job;
            }

            if (job.Status == "succeeded")
            {
                entry.Status = Loc.Get("ems_pdf_saving",
                    "Downloading and saving EMS files…");
                // DirectoryNotFoundException is an IOException, so a missing export path shows the
                // path or permissions message and allows a retry.
                if (string.IsNullOrWhiteSpace(state.PdfEmsExportPath))
                    throw new DirectoryNotFoundException();
                // The job is fetched again for a current download URL. If it is no longer
                // succeeded or has no URL, control falls through to the failure text below.
                job = await api.GetMitchellEmsAsync(state.ClientId, state.Workstation,
                    state.MachineId, entry.Id, lifetime);
                entry.Job = job;
                if (job is not null && job.Status == "succeeded" &&
                    !string.IsNullOrEmpty(job.DownloadUrl))
                {
                    var savedFile = await api.SaveMitchellEmsAsync(job.DownloadUrl!,
                        state.PdfEmsExportPath!, entry.Id, lifetime);
                    entry.SavedFolder = Path.GetDirectoryName(savedFile);
                    entry.Status = Loc.Get("ems_pdf_loading_estimate",
                        "Loading the saved estimate…");
                    entry.LoadedEstimate = await reloadEstimate(savedFile);
                    entry.Status = entry.LoadedEstimate is null
                        ? Loc.Get("ems_pdf_open_failed",
                        "The EMS files were saved, but the estimate could not be opened.")
                        : Loc.Get("ems_pdf_saved", "EMS files saved.");
                    // Not raised once lifetime is cancelled.
                    if (entry.CompletedSuccessfully && !lifetime.IsCancellationRequested)
                        fileReady?.Invoke(entry.FileName);
                    return;
                }
            }

            // An expired job gets its own text. Otherwise the server's message is used when
            // present, with a generic failure text as the fallback.
            entry.Status = job!.Status == "expired"
                ? Loc.Get("ems_pdf_expired",
                "The download window has expired. Select the PDF to convert it again.")
                : job.Message ?? Loc.Get("ems_pdf_failed",
                    "The conversion failed. Select the PDF to start again.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (IsExpectedError(ex))
        {
            entry.Status = ErrorMessage(ex);
            // Once files are saved, a later failure does not offer a retry.
            entry.CanRetry = entry.SavedFolder is null;
        }
    }

    /// <summary>
    /// OperationCanceledException from tokens other than lifetime, such as timeouts, reaches this
    /// filter and gets the generic retry text.
    /// </summary>
    internal static bool IsExpectedError(Exception ex) =>
        ex is HttpRequestException or IOException or UnauthorizedAccessException or JsonException or
        OperationCanceledException or InvalidDataException;

    /// <summary>
    /// Order matters: the recovery exception is an IOException, so its arm must come before the
    /// IOException arm. An HttpRequestException without a status code falls to the default arm.
    /// </summary>
    internal static string ErrorMessage(Exception ex) => ex switch
    {
        MitchellEmsRecoveryException recovery =>
            Loc.Format("ems_pdf_recovery", "The previous EMS files could not be restored. Backup: {0}",
                recovery.BackupFolder),
        HttpRequestException { StatusCode: not null } => ex.Message,
        InvalidDataException => Loc.Get("ems_pdf_invalid_zip",
            "The response did not contain a complete EMS ZIP."),
        IOException or UnauthorizedAccessException => Loc.Get("ems_pdf_io",
            "Could not read the PDF or save the EMS files. Check the selected path and permissions."),
        _ => Loc.Get("ems_pdf_retry", "The request could not be completed. Try again.")
    };
}
