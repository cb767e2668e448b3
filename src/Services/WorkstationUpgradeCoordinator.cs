/*
 * Decides at startup, or on demand, whether to show the workstation upgrade dialog, and turns the
 * user's choice into an outcome. CheckAsync runs at most once per local day unless forced: it
 * reads the stored date, asks the API for version status and stores today's date. It shows the
 * dialog only when an update is required. PromptRequiredAsync skips the daily gate and always
 * shows a hard-required dialog. The static WorkstationUpgradeFlow holds the pure decisions: skip
 * check, dialog-result mapping, exit test and download-URL normalizing.
 */
using System.Windows;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Views;

namespace ZenbeVo.Desktop.Services;

public sealed class WorkstationUpgradeCoordinator : IWorkstationUpgradeCoordinator
{
    /// <summary>
    /// Holds the local date of the last check that got a non-null status, as a "yyyy-MM-dd" string.
    /// </summary>
    internal const string LastUpgradeCheckDateKey = "LAST_UPGRADE_CHECK_DATE";

    private readonly IZenbeVoApiService _apiService;
    private readonly IRuntimePreferencesService _runtimePreferences;
    private readonly IPreferencesService _preferences;
    private readonly IInstallerUpdateService _installerUpdateService;

    public WorkstationUpgradeCoordinator(
        IZenbeVoApiService apiService,
        IRuntimePreferencesService runtimePreferences,
        IPreferencesService preferences,
        IInstallerUpdateService installerUpdateService)
    {
        _apiService = apiService;
        _runtimePreferences = runtimePreferences;
        _preferences = preferences;
        _installerUpdateService = installerUpdateService;
    }

    public async Task<WorkstationUpgradeOutcome> CheckAsync(
        string client,
        string station,
        string machineId,
        bool force,
        Window? owner = null)
    {
        // Local calendar date in a fixed format, so it compares exactly as a string against the
        // stored value.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var lastCheckDate = _runtimePreferences.GetString(LastUpgradeCheckDateKey, string.Empty);

        if (WorkstationUpgradeFlow.ShouldSkipCheck(force, today, lastCheckDate))
        {
            return WorkstationUpgradeOutcome.Continue;
        }

        WorkstationVersionStatus? status;
        try
        {
            status = await _apiService.GetWorkstationVersionStatusAsync(client, station, machineId);
        }
        catch (Exception ex)
        {
            // A failed lookup never blocks the caller. The date is not stored, so the next call
            // tries again the same day.
            Console.WriteLine($"[DEBUG] Failed to get workstation version status: {ex.Message}");
            return WorkstationUpgradeOutcome.Continue;
        }

        if (status == null)
        {
            return WorkstationUpgradeOutcome.Continue;
        }

        // Stored before the UpdateRequired test, so a status saying no update still suppresses
        // further checks today.
        StoreLastCheckDate(today);

        // "!= true" treats null as not required.
        if (status.UpdateRequired != true)
        {
            return WorkstationUpgradeOutcome.Continue;
        }

        return ShowPrompt(status, owner);
    }

    /// <summary>
    /// Used when a hard upgrade must be shown regardless of the daily gate.
    /// </summary>
    public async Task<WorkstationUpgradeOutcome> PromptRequiredAsync(
        string client,
        string station,
        string machineId,
        string? licenseMessage,
        Window? owner = null)
    {
        WorkstationVersionStatus? status = null;
        try
        {
            status = await _apiService.GetWorkstationVersionStatusAsync(client, station, machineId);
        }
        catch (Exception ex)
        {
            // On failure the status stays null, and ToHardRequired builds an empty one, so the
            // dialog still appears.
            Console.WriteLine($"[DEBUG] Failed to get workstation version status: {ex.Message}");
        }

        return ShowPrompt(WorkstationUpgradeFlow.ToHardRequired(status, licenseMessage), owner);
    }

    private WorkstationUpgradeOutcome ShowPrompt(
        WorkstationVersionStatus status,
        Window? owner)
    {
        // ShowDialog is modal, so Result is read only after the window closes.
        var window = new WorkstationUpgradeWindow(status, _installerUpdateService);
        if (owner != null)
        {
            window.Owner = owner;
        }

        WindowBoundsManager.Bind(window, _preferences);
        window.ShowDialog();

        return WorkstationUpgradeFlow.ToOutcome(window.Result);
    }

    private void StoreLastCheckDate(string today)
    {
        try
        {
            // Any storage error is logged and swallowed, so the check simply runs again next time.
            _runtimePreferences.SetString(LastUpgradeCheckDateKey, today);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Failed to store last upgrade check date: {ex.Message}");
        }
    }

    /// <summary>
    /// Internal pass-through to WorkstationUpgradeFlow.ShouldSkipCheck.
    /// </summary>
    internal static bool ShouldSkipCheck(bool force, string today, string lastCheckDate)
    {
        return WorkstationUpgradeFlow.ShouldSkipCheck(force, today, lastCheckDate);
    }
}

internal static class WorkstationUpgradeFlow
{
    public static bool ShouldSkipCheck(bool force, string today, string lastCheckDate)
    {
        // Skips only when not forced and the dates match exactly. For example, force false with
        // equal strings skips; force true always runs; an empty stored date never matches a
        // formatted date.
        return !force && string.Equals(today, lastCheckDate, StringComparison.Ordinal);
    }

    public static bool ShouldExit(WorkstationUpgradeOutcome outcome)
    {
        // Only HardStop and Installing mean the caller should stop; Continue does not.
        return outcome is WorkstationUpgradeOutcome.HardStop or WorkstationUpgradeOutcome.Installing;
    }

    public static WorkstationUpgradeOutcome ToOutcome(WorkstationUpgradeDialogResult result)
    {
        // Exit maps to HardStop and InstallStarted to Installing; every other result, including
        // unknown values, maps to Continue.
        return result switch
        {
            WorkstationUpgradeDialogResult.Exit => WorkstationUpgradeOutcome.HardStop,
            WorkstationUpgradeDialogResult.InstallStarted => WorkstationUpgradeOutcome.Installing,
            _ => WorkstationUpgradeOutcome.Continue
        };
    }

    public static WorkstationVersionStatus ToHardRequired(WorkstationVersionStatus? status, string? licenseMessage)
    {
        // The passed status is changed in place rather than copied. Both required flags are forced
        // to true.
        var hardStatus = status ?? new WorkstationVersionStatus();
        hardStatus.UpdateRequired = true;
        hardStatus.HardUpdateRequired = true;

        // A blank or whitespace license message keeps whatever Message the server sent.
        if (!string.IsNullOrWhiteSpace(licenseMessage))
        {
            hardStatus.Message = licenseMessage;
        }

        return hardStatus;
    }

    /// <summary>
    /// Returns true only for an absolute http or https URI, leaving uri null otherwise.
    /// </summary>
    public static bool TryNormalizeDownloadUri(string? downloadUrl, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            return false;
        }

        var rawUrl = downloadUrl.Trim().Replace(" ", "%20");
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out uri)
            && !Uri.TryCreate("https://" + rawUrl, UriKind.Absolute, out uri))
        {
            return false;
        }

        // Input that parses under another scheme, such as a file path, is rejected here and uri is
        // reset to null.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            uri = null;
            return false;
        }

        return true;
    }
}
