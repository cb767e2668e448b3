/*
 * Runs one ready estimate group through the adjustment steps without a window and returns either
 * success or a skip reason. ProcessAsync fingerprints the files, finds the estimate source whose
 * export folder matches the group's directory, loads the ENV and line items, and saves the AD2
 * audit. It then searches parts, storing any match in IPartsMatchState under the EMS path and
 * fingerprint. It sends the full upload, applies prices on the server and pushes the merged items
 * through IAdjustmentPushService. RequiredAsync wraps each server call that must succeed; other
 * refusals end as skips or are logged and passed over.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Takes one finished estimate through the adjustment window's steps with no window: load, AD2
/// audit, parts search and full upload, apply, push. A step that needs a user skips the estimate
/// with its reason. A required server step that can't be done throws
/// <see cref="AutoPushServerUnavailableException"/>, and a failed push throws, so the monitor
/// tries again.
/// </summary>
public sealed class AutoPushEstimateProcessor : IAutoPushEstimateProcessor
{
    private readonly IZenbeVoApiService _apiService;
    private readonly IPreferencesService _preferencesService;
    private readonly IGlobalState _globalState;
    private readonly IEmsFileService _emsFileService;
    private readonly IAdjustmentLineItemRules _lineItemRules;
    private readonly IAdjustmentPushService _pushService;
    /// <summary>
    /// Holds parts matches by EMS path. Find gives the stored match, and Store replaces it with a
    /// fresh search's result and the files' fingerprint.
    /// </summary>
    private readonly IPartsMatchState _partsMatchState;
    private readonly ILogger<AutoPushEstimateProcessor> _logger;

    public AutoPushEstimateProcessor(
        IZenbeVoApiService apiService,
        IPreferencesService preferencesService,
        IGlobalState globalState,
        IEmsFileService emsFileService,
        IAdjustmentLineItemRules lineItemRules,
        IAdjustmentPushService pushService,
        IPartsMatchState partsMatchState,
        ILogger<AutoPushEstimateProcessor> logger)
    {
        _apiService = apiService;
        _preferencesService = preferencesService;
        _globalState = globalState;
        _emsFileService = emsFileService;
        _lineItemRules = lineItemRules;
        _pushService = pushService;
        _partsMatchState = partsMatchState;
        _logger = logger;
    }

    /// <summary>
    /// Gives AutoPushProcessResult(true, null) only after a successful push. Each Skip gives false
    /// with a reason for the user, and a throw leaves the estimate for a later attempt. The steps
    /// keep the window's order because each needs the one before: apply needs the RO and estimate
    /// IDs from the load, and the push needs the merged prices from apply.
    /// </summary>
    public async Task<AutoPushProcessResult> ProcessAsync(AutoPushFileGroup group, CancellationToken token)
    {
        // Taken before anything is read, so the push refuses files that changed since.
        var fingerprint = AutoPushMonitor.GetReadyFingerprint(group)
            ?? throw new IOException("Estimate files are still being written.");
        // The first source whose export path, once normalized, equals the group's directory
        // ignoring case is used; a source with a blank export path never matches.
        var source = _globalState.GetEstimateSources().FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.ExportPath)
            && string.Equals(EmsPathAccess.NormalizeDirectory(candidate.ExportPath), group.Directory, StringComparison.OrdinalIgnoreCase));
        if (source is null)
            return Skip(Loc.Get("ms_skip_no_source", "No configured estimate source holds this folder."));
        // A group with no ENV file, or one the service can't read, is skipped here before any
        // server call.
        var estimation = group.EnvFile is null ? null : await _emsFileService.LoadEstimateFileAsync(source, group.EnvFile, token);
        if (estimation is null)
            return Skip(Loc.Get("ms_skip_no_env", "The estimate has no readable ENV file."));

        // Load, as AdjustmentViewModel.LoadEstimationAsync.
        var load = await _emsFileService.LoadLineItemsAsync(estimation);
        // A load error skips with the service's own message. Each of the four header values
        // replaces the ENV's value only when the load found a non-blank one, so the RO and IDs
        // checked later may still come from the ENV.
        if (!string.IsNullOrWhiteSpace(load.ErrorMessage)) return Skip(load.ErrorMessage);
        if (!string.IsNullOrWhiteSpace(load.ShopName)) estimation.ShopName = load.ShopName;
        if (!string.IsNullOrWhiteSpace(load.RoId)) estimation.RoId = load.RoId;
        if (!string.IsNullOrWhiteSpace(load.EstimateId)) estimation.EstimateId = load.EstimateId;
        if (!string.IsNullOrWhiteSpace(load.FileId)) estimation.FileId = load.FileId;

        // SaveAd2AuditAsync turns an unreachable server into a Failed result with no status
        // instead of throwing. RequiredAsync therefore matters here only for a timeout, and the
        // null-status case is handled below.
        var audit = await RequiredAsync("AD2 audit", token, () => _apiService.SaveAd2AuditAsync(
            _globalState.ClientId, _globalState.Workstation, _globalState.MachineId, load.Ad2Audit));
        if (audit.Outcome == Ad2AuditOutcome.Forbidden)
        {
            // A pending registration or an exemption lets the window go on without its dialog;
            // otherwise a trespass request is needed, and nobody is here to file it.
            var shopName = !string.IsNullOrWhiteSpace(load.Ad2Audit.RfCoNm) ? load.Ad2Audit.RfCoNm : load.Ad2Audit.RfAddr1;
            var pending = await _apiService.GetTrespassPendingAsync(
                _globalState.ClientId, _globalState.Workstation, _globalState.MachineId, shopName);
            // GetTrespassPendingAsync gives null when the server refuses or can't be reached. Null
            // counts as neither pending nor exempt, so the estimate is skipped.
            if (pending?.PendingRegister != true && pending?.ExemptionForShop != true)
                return Skip(Loc.Format("ms_skip_forbidden",
                    "Shop {0} is not authorized for this workstation; open the estimate to request access.", shopName));
        }
        else if (audit.Outcome != Ad2AuditOutcome.Success)
        {
            // Example: no reply at all (null) or a 503 throws for a retry. A 404 or 401 is a
            // refusal, so the estimate is skipped with the network message.
            if (audit.HttpStatusCode is null or >= 500) throw new AutoPushServerUnavailableException("AD2 audit", audit.HttpStatusCode);
            return Skip(Loc.Get("ms_network_error", "Connection to server failed, please check internet connection."));
        }

        // Each loaded item is cloned, and the clone's OriginalQty is set from its loaded Qty.
        // These clones feed the parts request, the display items and the apply.
        var originals = load.Items.Select(item =>
        {
            var clone = item.Clone();
            clone.OriginalQty = clone.Qty;
            return clone;
        }).ToList();
        // Starts from any match stored earlier for this EMS path. Apply uses it when no parts
        // search runs, when the search returns nothing, or when the search is refused.
        var partsMatch = _partsMatchState.Find(load.EmsFullPath);

        // Parts search and full upload, as RunPostLoadPartsAndUploadAsync.
        if (originals.Any(item =>
                item.PartsTypeCode.Equals("PAA", StringComparison.OrdinalIgnoreCase) ||
                item.PartsTypeCode.Equals("PAN", StringComparison.OrdinalIgnoreCase)))
        {
            var request = AdjustmentPartsRequest.Create(estimation, load, originals);
            // Null when the preference holds no addresses.
            request.NotificationEmails = NotificationEmails();
            try
            {
                var collected = await RequiredAsync("parts search", token, () => _apiService.CollectPartsAsync(
                    _globalState.ClientId, _globalState.Workstation, _globalState.MachineId, request));
                // A null reply keeps the earlier match. A real reply replaces it and is stored
                // with the fingerprint taken at the start.
                if (collected is not null)
                {
                    partsMatch = collected;
                    _partsMatchState.Store(load.EmsFullPath, collected, fingerprint);
                }
            }
            catch (NoEligiblePartsException)
            {
                // The server kept no parts, so the whole estimate is skipped, not only the search.
                return Skip(Loc.Get("ms_skip_no_eligible_parts", "No eligible parts remain after server filtering."));
            }
            catch (HttpRequestException ex)
            {
                // Only refusals that RequiredAsync passes on, such as a 4xx, reach this catch. The
                // estimate goes on with the match it already had.
                _logger.LogWarning(ex, "Auto push parts search refused for {File}; continuing without a parts match", estimation.FileName);
            }
        }

        ScheduledEstimatePayload? payload = null;
        try
        {
            // Builds the full upload's payload. A failure to build it, other than cancellation,
            // only drops the full upload.
            payload = await _emsFileService.BuildScheduledPayloadAsync(estimation, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Auto push full upload payload failed for {File}", estimation.FileName);
        }
        // The upload is sent only when it has a VIN, a file ID and at least one line item.
        // Otherwise it is left out without a log entry, and apply still runs.
        if (payload is not null && !string.IsNullOrWhiteSpace(payload.FullUpload.Vin)
            && !string.IsNullOrWhiteSpace(payload.FullUpload.FileId) && payload.FullUpload.LineItems.Count > 0)
        {
            try
            {
                // FullUploadAsync returns no value, so the lambda returns true to fit
                // RequiredAsync's generic result.
                await RequiredAsync("full upload", token, async () =>
                {
                    await _apiService.FullUploadAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, payload.FullUpload);
                    return true;
                });
            }
            catch (HttpRequestException ex)
            {
                // A 4xx refusal of the full upload is logged and does not stop the apply and push.
                _logger.LogWarning(ex, "Auto push full upload refused for {File}", estimation.FileName);
            }
        }

        // Apply, as ApplyAsync with the header the window would show.
        var roId = estimation.RoId.Trim();
        // The estimate ID falls back to the file ID when it is blank. Example: EstimateId " " and
        // FileId "E12 " give "E12".
        var estimateId = (string.IsNullOrWhiteSpace(estimation.EstimateId) ? estimation.FileId : estimation.EstimateId).Trim();
        // With APPLY_SHOP_DISCOUNT off (it defaults to on) the discount is 0. With it on, an
        // OVERWRITE_DISCOUNT that parses wins, and anything else, blank included, uses
        // DefaultShopDiscount. Example: "15" gives 15, and "abc" gives the default.
        var shopDiscount = _preferencesService.GetBoolean("APPLY_SHOP_DISCOUNT", true)
            ? double.TryParse(_preferencesService.GetString("OVERWRITE_DISCOUNT", ""), out var overwriteDiscount)
                ? overwriteDiscount
                : _globalState.DefaultShopDiscount
            : 0;
        // A blank RO or estimate ID skips the estimate. These checks run only after the audit,
        // parts search and full upload have gone to the server.
        if (string.IsNullOrWhiteSpace(roId)) return Skip(Loc.Get("ms_ro_empty", "Please provide RO Number"));
        if (string.IsNullOrWhiteSpace(estimateId)) return Skip(Loc.Get("ms_est_id_empty", "Please provide Estimate ID"));
        // The accepted range is 0 up to but not including 100, and NaN or either infinity is
        // refused. Example: 99.5 passes, while 100 and -1 skip.
        if (shopDiscount is < 0 or >= 100 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
            return Skip(Loc.Get("ms_invalid_disc", "Shop discount must be a number between 0 and 99"));
        // The new IDs are set only once all three checks pass.
        estimation.NewRoId = roId;
        estimation.NewFileId = estimateId;

        // Display items are built from the clones and the current parts match. An empty map of
        // per-line ProcessType choices is passed, since no user chooses actions here.
        var items = _lineItemRules.BuildDisplayItems(originals, false, new Dictionary<int, ProcessType>(), partsMatch);
        var applied = await RequiredAsync("price adjustment", token, () => _apiService.ApplyAdjustmentAsync(
            _globalState.ClientId, _globalState.Workstation, _globalState.MachineId, items, shopDiscount, partsMatch, estimation.Make));
        // A 5xx reply throws for a retry. It is checked before Success so a server error never
        // becomes a skip; ApplyAdjustmentAsync sets HttpStatusCode on every reply it returns.
        if (applied?.HttpStatusCode is >= 500) throw new AutoPushServerUnavailableException("price adjustment", applied.HttpStatusCode);
        // Any other failure skips, with the server's ErrorMessage or the generic text.
        if (applied is null || !applied.Success)
            return Skip(string.IsNullOrWhiteSpace(applied?.ErrorMessage) ? Loc.Get("ms_apply_failed", "Could not apply prices.") : applied.ErrorMessage);
        // The sent items and the server's reply are merged into the list that is checked and
        // pushed.
        var merged = AdjustmentApplyMapper.Merge(items, applied);

        // Push, as PushAsync: no targets given, so every configured trader folder gets the files,
        // as ResolveManualTraderTargets leaves it; a zero price goes on, as the window's question
        // does with no user.
        var negativePart = merged.FirstOrDefault(item => item.Action == ProcessType.Include && item.AmtAfterDisc < 0);
        // Only lines with Action Include are checked, and only a negative AmtAfterDisc skips. A
        // zero amount passes, and the first negative line's number goes in the reason.
        if (negativePart is not null)
            return Skip(Loc.Format("ms_negative_adjusted", "Cannot push a negative adjusted amount for line #{0}.", negativePart.LineNum));
        // Null targets send the files to every configured trader folder. The group's directory and
        // the start fingerprint are given as the expected source.
        var pushed = await _pushService.PushAsync(
            estimation, [.. merged], roId, estimateId, null, token, group.Directory, fingerprint);
        // The push's ErrorMessage becomes the exception's message.
        if (!pushed.Success) throw new IOException(pushed.ErrorMessage);

        try
        {
            // The audit detail is the source's export folder joined with the ENV file name.
            // ExportPath is non-blank here because the source lookup required it.
            await _apiService.AuditAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, "PUSH",
                Path.Combine(source.ExportPath!, estimation.FileName));
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // A failed audit after the files are written is only logged, since the push has
            // already succeeded. When cancellation was requested, the exception propagates
            // instead.
            _logger.LogWarning(ex, "Auto push audit failed after pushing {File}", estimation.FileName);
        }
        return new AutoPushProcessResult(true, null);
    }

    /// <summary>
    /// A skip is a result, not an exception.
    /// </summary>
    private static AutoPushProcessResult Skip(string reason) => new(false, reason);

    /// <summary>The AUTO_PUSH_NOTIFICATION_EMAILS preference, split at commas, semicolons and spaces; null when empty.</summary>
    private List<string>? NotificationEmails()
    {
        // A null preference counts as empty. Example: "a, b;c" gives three entries, and blank
        // pieces between separators are dropped.
        var emails = (_preferencesService.GetString("AUTO_PUSH_NOTIFICATION_EMAILS", string.Empty) ?? string.Empty)
            .Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        return emails.Count > 0 ? emails : null;
    }

    /// <summary>
    /// Runs a required server call. An unreachable server, a timeout or a 5xx reply throws
    /// AutoPushServerUnavailableException with the stage; any other refusal is left to the caller.
    /// </summary>
    private async Task<T> RequiredAsync<T>(string stage, CancellationToken token, Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null || (int)ex.StatusCode >= 500)
        {
            // Reached for an HttpRequestException with no status, meaning the request failed
            // before any reply, or with a status of 500 or more. A 404 is not matched and reaches
            // the caller unchanged.
            _logger.LogWarning(ex, "Auto push {Stage} could not reach the server", stage);
            throw new AutoPushServerUnavailableException(stage, (int?)ex.StatusCode);
        }
        catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled is the
            // HttpClient's timeout. A real cancellation passes through untouched.
            _logger.LogWarning(ex, "Auto push {Stage} timed out", stage);
            throw new AutoPushServerUnavailableException(stage, null);
        }
    }
}
