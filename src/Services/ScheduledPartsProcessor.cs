/*
 * Runs the background upload loop and keeps only one copy of it running. StartAsync and StopAsync
 * both take _gate, and StartAsync does nothing while a loop is still running. Each pass lists
 * every source's estimates within the age and count limits from PartsParameters, builds a payload
 * per estimate and sends its three requests in order. The files version for each CacheKey is
 * recorded in _sent only after every request succeeds, so an estimate is sent again when a send
 * fails or its files change.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The timed upload that runs while auto push is off. After the start delay, and then every
/// interval, it reads each source's recent estimates and sends each one's vehicle and parts, full
/// upload and AD2 audit to the server, pausing between requests. An estimate whose files have not
/// changed since it was last sent is not sent again.
/// </summary>
public sealed class ScheduledPartsProcessor : IScheduledPartsProcessor
{
    private readonly IGlobalState _globalState;
    private readonly IEmsFileService _emsFileService;
    private readonly IZenbeVoApiService _apiService;
    private readonly ILogger<ScheduledPartsProcessor> _logger;
    /// <summary>
    /// Supplies the start delay, the interval between passes, the pause between requests, and the
    /// MaxFileId and MaxAgeId limits.
    /// </summary>
    private readonly PartsParameters _parameters;
    /// <summary>
    /// Serializes StartAsync and StopAsync; it is never held while the loop runs.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>The files' version last sent, by payload CacheKey.</summary>
    private readonly Dictionary<string, string> _sent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Linked to StartAsync's token, so either the caller's token or StopAsync ends the loop.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    public ScheduledPartsProcessor(
        IGlobalState globalState,
        IEmsFileService emsFileService,
        IZenbeVoApiService apiService,
        ILogger<ScheduledPartsProcessor> logger)
        : this(globalState, emsFileService, apiService, logger, new PartsParameters())
    {
    }

    /// <summary>
    /// Lets the parameters be supplied; the public constructor passes a new PartsParameters().
    /// </summary>
    internal ScheduledPartsProcessor(
        IGlobalState globalState,
        IEmsFileService emsFileService,
        IZenbeVoApiService apiService,
        ILogger<ScheduledPartsProcessor> logger,
        PartsParameters parameters)
    {
        _globalState = globalState;
        _emsFileService = emsFileService;
        _apiService = apiService;
        _logger = logger;
        _parameters = parameters;
    }

    public async Task StartAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            // A loop that has already finished, for example after an error, is replaced by a new
            // one.
            if (_loop is { IsCompleted: false }) return;
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            var loopToken = _cancellation.Token;
            // CancellationToken.None makes the task always start, so RunAsync itself handles
            // cancellation and logs its stop.
            _loop = Task.Run(() => RunAsync(loopToken), CancellationToken.None);
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Awaiting the loop does not throw, because RunAsync catches every exception. A call
            // before any start does nothing, and a later StartAsync begins a new loop.
            if (_cancellation is not null) await _cancellation.CancelAsync();
            if (_loop is not null) await _loop;
            _cancellation?.Dispose();
            _cancellation = null;
            _loop = null;
        }
        finally { _gate.Release(); }
    }

    private async Task RunAsync(CancellationToken token)
    {
        _logger.LogInformation("Scheduled uploader started");
        try
        {
            // Cancellation during a delay or a request ends the loop quietly. Any other exception
            // that escapes a pass, such as one from reading the source list, also ends the loop
            // until StartAsync runs again.
            await Task.Delay(TimeSpan.FromMilliseconds(_parameters.StartDelayInMilSecs), token);
            while (true)
            {
                await RunOnceAsync(token);
                await Task.Delay(TimeSpan.FromMilliseconds(_parameters.IntervalInMilSecs), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { _logger.LogError(ex, "Scheduled uploader failed"); }
        _logger.LogInformation("Scheduled uploader stopped");
    }

    private async Task RunOnceAsync(CancellationToken token)
    {
        // The cutoff is worked out once per pass, from MaxAgeId and the local time.
        var cutoff = EmsLoadingPolicy.GetCutoffDate(_parameters.MaxAgeId, DateTime.Now);
        foreach (var source in _globalState.GetEstimateSources().ToList())
        {
            // Sources without an export path are passed over.
            if (string.IsNullOrWhiteSpace(source.ExportPath)) continue;
            List<Estimation> estimations;
            try
            {
                // A source that can't be read is logged, and the next source is tried.
                estimations = await _emsFileService.LoadTaskEstimationsAsync(source, _parameters.MaxFileId, cutoff, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Scheduled upload cannot read source {Source}", source.Name);
                continue;
            }

            foreach (var estimation in estimations)
            {
                // Checked for each estimate, so a stop does not wait for a long source to finish.
                token.ThrowIfCancellationRequested();
                try
                {
                    var payload = await _emsFileService.BuildScheduledPayloadAsync(estimation, token);
                    if (payload is null) continue;
                    // The version is taken before sending. A file written during the send
                    // therefore changes the next version, and the estimate goes again.
                    var version = FilesVersion(payload.CacheKey);
                    // Example: an estimate whose files have the same names, lengths and write
                    // times as at the last success gives the same string, and nothing is sent.
                    if (_sent.TryGetValue(payload.CacheKey, out var sent) && sent == version) continue;
                    await SendAsync(payload, token);
                    // Reached only after all three requests succeed.
                    _sent[payload.CacheKey] = version;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Left unsent, so the next run tries it again.
                    _logger.LogWarning(ex, "Scheduled upload failed for {File}", estimation.FileName);
                }
            }
        }
    }

    private async Task SendAsync(ScheduledEstimatePayload payload, CancellationToken token)
    {
        // The pause follows every request, the last one included, so the next estimate also waits
        // before its first request.
        var pause = TimeSpan.FromMilliseconds(_parameters.RequestIntervalInMilSecs);
        try
        {
            // The vehicle payload goes to the parts search; its reply is not used here.
            await _apiService.CollectPartsAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, payload.Vehicle);
        }
        catch (NoEligiblePartsException)
        {
            // The server's answer that it kept none of the parts; the other requests still go.
        }
        await Task.Delay(pause, token);
        // A refused full upload throws HttpRequestException, so the audit is not sent and the
        // version is not recorded.
        await _apiService.FullUploadAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, payload.FullUpload);
        await Task.Delay(pause, token);
        var audit = await _apiService.SaveAd2AuditAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, payload.Ad2Audit);
        // Only Failed throws; a Forbidden audit counts as sent.
        if (audit.Outcome == Ad2AuditOutcome.Failed)
            throw new IOException($"AD2 audit failed (HTTP status {audit.HttpStatusCode?.ToString() ?? "unavailable"}): {audit.Message}");
        await Task.Delay(pause, token);
    }

    /// <summary>Names, lengths and write times of the estimate's files.</summary>
    private static string FilesVersion(string cacheKey)
    {
        // Example: a CacheKey ending in ABC.env gives prefix ABC. Each file in that folder that
        // IsEstimateFile accepts for the prefix becomes name|length|UTC ticks, and the entries are
        // sorted by name ignoring case and joined by newlines. A rename, resize or rewrite
        // therefore changes the string.
        var prefix = Path.GetFileNameWithoutExtension(cacheKey);
        return string.Join("\n", new DirectoryInfo(Path.GetDirectoryName(cacheKey)!).GetFiles()
            .Where(file => EmsEstimateCleanup.IsEstimateFile(file.Name, prefix))
            .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
            .Select(file => $"{file.Name}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"));
    }
}
