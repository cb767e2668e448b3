/*
 * Backs the main estimate window. At startup, InitializeAsync reads the saved client and station,
 * loads client, parts, invoice and tax settings from the API into the shared global state, and
 * checks or backfills the EMS export and trader folders. It then loads the estimate list and
 * starts background uploading and file discovery. Every list reload goes through LoadListAsync
 * under a one-slot semaphore; reloads come from the refresh command, from detector Settled events
 * merged into one background loop, and from Mitchell PDF-to-EMS saves. ApplyFilterAndSort builds
 * FilteredEstimations from Estimations, and the exit path stops auto push before sending a logout
 * audit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using System.Windows.Threading;
using ZenbeVo.Desktop.Views;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Used to resolve the dialog windows and their view models on demand, and to look up the API
    /// options for the portal address.
    /// </summary>
    private readonly System.IServiceProvider _serviceProvider;
    private readonly IPreferencesService _preferencesService;
    private readonly IZenbeVoApiService _apiService;
    private readonly IHardwareInfoService _hwService;
    private readonly IGlobalState _globalState;
    private readonly IEmsFileService _emsFileService;
    /// <summary>
    /// Created on first access of the MitchellEmsSession property. It receives the reload callback,
    /// the application lifetime token and the PDF-ready notifier defined below.
    /// </summary>
    private MitchellEmsSession? _mitchellEmsSession;
    private MitchellEmsSession MitchellEmsSession => _mitchellEmsSession ??= new MitchellEmsSession(
        _apiService, _globalState, ReloadMitchellEstimateAsync, App.ApplicationLifetimeToken, NotifyPdfReady);
    /// <summary>
    /// File names waiting for a "ready" notice. It is touched only inside the dispatcher callback
    /// in NotifyPdfReady. The head entry stays queued while its message box is open, so a count
    /// above one means a display loop is already running.
    /// </summary>
    private readonly Queue<string> _readyPdfFiles = new();
    private readonly IWorkstationUpgradeCoordinator _upgradeCoordinator;
    private readonly IScheduledPartsProcessor _scheduledPartsProcessor;
    private readonly IAutoPushMonitor _autoPushMonitor;
    private readonly ILocalizationService _localization;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Optional. When it is null, the stealth status falls back to a waiting stage, a neutral
    /// colour and no issue.
    /// </summary>
    private readonly PushActivity? _pushActivity;
    private bool _disposed;
    private readonly IClosingProgress? _closingProgress;
    /// <summary>
    /// Guards _exitTask so that concurrent exit requests share one RecordExitCoreAsync run.
    /// </summary>
    private readonly object _exitGate = new();
    private Task? _exitTask;
    private readonly EstimateFileDetector? _detector;
    /// <summary>
    /// One-slot gate that serializes every LoadListAsync call, whether it comes from the user, a
    /// live refresh or a Mitchell reload.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards _refreshRequested and _liveRefresh. The flag marks a detector change that has not
    /// been loaded yet, and _liveRefresh is the running refresh loop, or null when none runs.
    /// </summary>
    private readonly object _refreshSync = new();
    private bool _refreshRequested;
    private Task? _liveRefresh;

    /// <summary>
    /// These three flags are recomputed from SelectedLanguage with exact ordinal comparison, and
    /// they are re-raised through NotifyPropertyChangedFor on that property.
    /// </summary>
    public bool IsSystemDefaultLanguage =>
        string.Equals(SelectedLanguage, "System Default", StringComparison.Ordinal);
    public bool IsEnglishLanguage =>
        string.Equals(SelectedLanguage, "English", StringComparison.Ordinal);
    public bool IsFrenchLanguage =>
        string.Equals(SelectedLanguage, "French", StringComparison.Ordinal);

    /// <summary>
    /// Holds the full, unfiltered result of the last load. Each load replaces the whole collection
    /// instead of changing it in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Estimation> _estimations = new();

    [ObservableProperty]
    private Estimation? _selectedEstimation;

    [ObservableProperty]
    private string _windowTitle;

    /// <summary>
    /// Rebuilt as a new collection on every ApplyFilterAndSort call, and bound to the visible list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Estimation> _filteredEstimations = new();

    [ObservableProperty]
    private string _fileCountText = Loc.Format("lb_files", "{0} file(s)", 0);

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Index into SortOptions. 0 means file date, and 1 to 8 select the fields in the
    /// ApplyFilterAndSort switch. Any other value also falls back to file date.
    /// </summary>
    [ObservableProperty]
    private int _selectedSortIndex = 0;

    /// <summary>
    /// Starts as descending, so with sort index 0 the newest files come first.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortDirectionIcon))]
    private bool _isSortAscending = false;

    [ObservableProperty]
    private string _selectedTypeFilter = "All";

    /// <summary>
    /// Drives the type filter: 0 shows all, 1 shows only new estimates, 2 shows only adjusted ones.
    /// SelectedTypeFilter only mirrors its label.
    /// </summary>
    [ObservableProperty]
    private int _selectedTypeFilterIndex = 0;

    /// <summary>
    /// This is treated as "no source filter" whenever it equals the first entry of SourcesList,
    /// whatever the language of that label.
    /// </summary>
    [ObservableProperty]
    private string _selectedSourceFilter = "All";

    /// <summary>
    /// After RebuildSourcesList, the first entry is always the localized "all" label, followed by
    /// unique source names.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _sourcesList = new() { "All" };

    /// <summary>
    /// Filled in place by RefreshLocalizedLists, so bound controls keep the same collection
    /// instance across language changes.
    /// </summary>
    public ObservableCollection<string> SortOptions { get; } = new();

    public ObservableCollection<string> TypeOptions { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemDefaultLanguage), nameof(IsEnglishLanguage), nameof(IsFrenchLanguage))]
    private string _selectedLanguage = "System Default";

    [ObservableProperty]
    private string _statusClientId = "";

    [ObservableProperty]
    private string _statusWorkstationName = "";

    /// <summary>
    /// Set only by loads that ask for a loading indicator; live and Mitchell reloads leave it
    /// unchanged.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// The first ten dependencies are required. The logger, push activity, detector and closing
    /// progress may be null, and each use of them is guarded.
    /// </summary>
    public MainWindowViewModel(
        System.IServiceProvider serviceProvider,
        IPreferencesService preferencesService,
        IZenbeVoApiService apiService,
        IHardwareInfoService hwService,
        IGlobalState globalState,
        IEmsFileService emsFileService,
        IWorkstationUpgradeCoordinator upgradeCoordinator,
        IScheduledPartsProcessor scheduledPartsProcessor,
        ILocalizationService localization,
        IAutoPushMonitor autoPushMonitor,
        ILogger<MainWindowViewModel>? logger = null,
        PushActivity? pushActivity = null,
        EstimateFileDetector? detector = null,
        IClosingProgress? closingProgress = null)
    {
        _serviceProvider = serviceProvider;
        _preferencesService = preferencesService;
        // The PDF-to-EMS export folder is cleaned and stored in the global state here, before
        // ShowPdfToEms checks whether it is blank.
        globalState.PdfEmsExportPath = EmsPathAccess.Clean(
            preferencesService.GetString("PDF_EMS_EXPORT_PATH", ""));
        _apiService = apiService;
        _hwService = hwService;
        _globalState = globalState;
        _emsFileService = emsFileService;
        _upgradeCoordinator = upgradeCoordinator;
        _scheduledPartsProcessor = scheduledPartsProcessor;
        _autoPushMonitor = autoPushMonitor;
        // A missing logger is replaced by the no-op NullLogger, so later logging calls need no
        // null checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<MainWindowViewModel>.Instance;
        _localization = localization;
        _pushActivity = pushActivity;
        _detector = detector;
        _closingProgress = closingProgress;
        // These handlers, and the LanguageChanged handler below, are the subscriptions that
        // Dispose removes.
        if (_detector is not null)
        {
            _detector.Settled += FilesSettled;
        }
        if (_pushActivity is not null)
        {
            _pushActivity.Changed += PushActivityChanged;
        }

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.6";
        WindowTitle = Loc.Get("tt_title", "ZenbeVo") + " " + version;

        // Setting SelectedLanguage here already raises the three language-flag notifications
        // before the lists are built.
        SelectedLanguage = LanguagePreference.Normalize(_preferencesService.GetString(
            "LANGUAGE",
            "System Default"));
        RefreshLocalizedLists();
        _localization.LanguageChanged += LanguageChanged;
    }

    /// <summary>
    /// Follows the localization service's current language, rebuilds the localized labels,
    /// refilters so the source "all" label and the file count text match, and re-raises the stealth
    /// texts.
    /// </summary>
    private void LanguageChanged(object? sender, EventArgs e)
    {
        SelectedLanguage = _localization.CurrentLanguage;
        RefreshLocalizedLists();
        ApplyFilterAndSort();
        RefreshStealthStatus();
    }

    /// <summary>
    /// Shown in auto push mode, and also whenever push activity reports an issue, even with that
    /// mode off.
    /// </summary>
    public bool ShowStealthStatus => RunAsAutoPushService
                                     || (_pushActivity?.Issue is not null);
    /// <summary>
    /// Maps the push activity state to a hex colour string. Any other state, or a missing push
    /// activity, gets the last, neutral entry.
    /// </summary>
    public string StealthStatusColor => _pushActivity?.State switch
    {
        TrayActivityState.Blocked => "#FF0000",
        TrayActivityState.Processing => "#32CD32",
        TrayActivityState.History => "#FFA500",
        _ => "#9CA3AF",
    };
    public string StealthStatusText
    {
        get
        {
            // An issue takes priority over everything else and is shown even when auto push mode
            // is off.
            var issue = _pushActivity?.Issue;
            if (issue is not null)
            {
                return Loc.Get("tt_auto_push_blocked", "Auto push blocked")
                    + ": " + issue.Display;
            }
            if (!ShowStealthStatus)
            {
                return string.Empty;
            }
            // Without push activity, the status defaults to a waiting stage with no detail.
            var status = _pushActivity?.AutoStatus ?? new AutoPushStatus(AutoPushStage.Waiting, "", null);
            var text = status.StageText();
            // Only a skipped stage adds its detail. For example, with detail "x" the text becomes
            // "Stealth Mode · <stage text>: x".
            if (status.Stage == AutoPushStage.Skipped && !string.IsNullOrWhiteSpace(status.Detail))
            {
                text += $": {status.Detail}";
            }
            return Loc.Get("lb_stealth_mode_status", "Stealth Mode") + " · " + text;
        }
    }

    /// <summary>
    /// May be raised off the UI thread. Runs the refresh inline when there is no dispatcher or the
    /// caller already has UI access, otherwise posts it, and skips once disposed or when dispatcher
    /// shutdown has started.
    /// </summary>
    private void PushActivityChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (_disposed || dispatcher?.HasShutdownStarted == true)
        {
            return;
        }
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshStealthStatus();
            return;
        }
        dispatcher.BeginInvoke(RefreshStealthStatus);
    }

    /// <summary>
    /// These four properties are computed, so they need explicit notifications.
    /// RunAsAutoPushService re-reads its preference on every access.
    /// </summary>
    private void RefreshStealthStatus()
    {
        if (_disposed)
        {
            return;
        }

        OnPropertyChanged(nameof(RunAsAutoPushService));
        OnPropertyChanged(nameof(ShowStealthStatus));
        OnPropertyChanged(nameof(StealthStatusText));
        OnPropertyChanged(nameof(StealthStatusColor));
    }
    /// <summary>
    /// Idempotent. _disposed is set first so that pending refresh loops, OnUiAsync calls and PDF
    /// notices stop at their next check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_pushActivity is not null)
        {
            _pushActivity.Changed -= PushActivityChanged;
        }
        _localization.LanguageChanged -= LanguageChanged;
        if (_detector is not null)
        {
            _detector.Settled -= FilesSettled;
        }
    }

    [RelayCommand]
    private void SetLanguage(string? language)
    {
        // When the normalized choice equals the current one, the three flags are re-raised so
        // bound controls read them again, and the service is not called.
        var normalized = LanguagePreference.Normalize(language);
        if (string.Equals(SelectedLanguage, normalized, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(IsSystemDefaultLanguage));
            OnPropertyChanged(nameof(IsEnglishLanguage));
            OnPropertyChanged(nameof(IsFrenchLanguage));
            return;
        }

        SelectedLanguage = normalized;
        // Passes the normalized value and the preferences service to the localization service. The
        // LanguageChanged handler above reacts to that service's change event.
        _localization.SetLanguage(normalized, _preferencesService);
    }

    private void RefreshLocalizedLists()
    {
        // The indices are saved before the lists are cleared, because clearing a bound list can
        // reset its selection through the binding.
        var sortIndex = SelectedSortIndex;
        var typeIndex = SelectedTypeFilterIndex;

        SortOptions.Clear();
        SortOptions.Add(_localization.GetString("lb_order_filedate", "File Date"));
        SortOptions.Add(_localization.GetString("lb_order_lastname", "Last Name"));
        SortOptions.Add(_localization.GetString("lb_order_firstname", "First Name"));
        SortOptions.Add(_localization.GetString("lb_order_claim_num", "Claim Num"));
        SortOptions.Add(_localization.GetString("lb_order_vin", "VIN"));
        SortOptions.Add(_localization.GetString("lb_order_make", "Make"));
        SortOptions.Add(_localization.GetString("lb_order_model", "Model"));
        SortOptions.Add(_localization.GetString("lb_order_roid", "RO Num"));
        SortOptions.Add(_localization.GetString("lb_order_filename", "File Name"));
        // Restores the saved index within range. For example, an index of 12 becomes 8 and -1
        // becomes 0.
        SelectedSortIndex = Math.Clamp(sortIndex, 0, Math.Max(SortOptions.Count - 1, 0));

        TypeOptions.Clear();
        TypeOptions.Add(_localization.GetString("lb_filter_all", "All"));
        TypeOptions.Add(_localization.GetString("lb_filter_new", "New"));
        TypeOptions.Add(_localization.GetString("lb_filter_adjusted", "Adjusted"));
        // TypeOptions always has three entries here, so the index is limited to 0..2, and the
        // label at 288 stays in step with it.
        SelectedTypeFilterIndex = Math.Clamp(typeIndex, 0, TypeOptions.Count - 1);
        SelectedTypeFilter = TypeOptions[SelectedTypeFilterIndex];

        // Source labels restore the selection by position, so rebuild them
        // after a culture switch.
        if (SourcesList.Count > 0)
        {
            RebuildSourcesList();
        }

        // Raised even though the collection instances have not changed.
        OnPropertyChanged(nameof(SortOptions));
        OnPropertyChanged(nameof(TypeOptions));
    }

    [RelayCommand]
    private void OpenPartsList()
    {
        try
        {
            // Global state values are used first, with the saved preference or the hardware ID as
            // fallback. The portal falls back to the literal address when the options or PortalUrl
            // are missing.
            var client = _globalState.ClientId ?? _preferencesService.GetString("CLIENT", "");
            var machine = _globalState.MachineId ?? _hwService.GetMachineId();
            var portal = (_serviceProvider?.GetService(typeof(Microsoft.Extensions.Options.IOptions<ZenbeVoApiOptions>)) as Microsoft.Extensions.Options.IOptions<ZenbeVoApiOptions>)?.Value?.PortalUrl
                ?? "https://portal.example";
            // Client and machine are escaped as data, and the shell opens the URL in the default
            // browser.
            var url = $"{portal}/desktop/login?client={Uri.EscapeDataString(client)}&machine={Uri.EscapeDataString(machine)}&page=inventory";

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any failure is only written to the console; the user sees no message.
            Console.WriteLine($"[DEBUG] Failed to open Parts List in browser: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        ApplyFilterAndSort();
    }

    /// <summary>
    /// Returns false when the client or station is not saved, or when a required configuration step
    /// fails. Otherwise it returns true, even if folder problems were reported. Network update,
    /// invoice preferences and taxes are optional; client config, parts config, client info and
    /// global config are required.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        var client = _preferencesService.GetString("CLIENT", "");
        var station = _preferencesService.GetString("STATION", "");
        var machineId = _hwService.GetMachineId();

        // Returns before any API call and without showing anything.
        if (string.IsNullOrWhiteSpace(client) || string.IsNullOrWhiteSpace(station))
        {
            return false;
        }

        StatusClientId = client;
        StatusWorkstationName = station;

        // Stored before the API calls so that later steps and child windows read the same
        // identity.
        _globalState.ClientId = client;
        _globalState.Workstation = station;
        _globalState.MachineId = machineId;

        // Update network
        try
        {
            // A failed network update is logged and startup continues.
            await _apiService.UpdateNetworkAsync(client, station, machineId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Failed to update network: {ex.Message}");
        }

        try
        {
            _globalState.IfRemovePrivacy = await _apiService.GetIfRemovePrivacyAsync(client, station, machineId);

            var config = await _apiService.GetConfigAsync(client, station, machineId);
            if (config is not null)
            {
                _globalState.EnableDebug = config.EnableDebug;
                _globalState.MessageSettings = config.MessageSettings;
                _globalState.WorkstationId = config.WsId;
                _globalState.Provinces = config.Provinces ?? new();
                _globalState.Country = config.Country;
                _globalState.AllowIncludeAll = config.AllowIncludeAll;
                _globalState.IncludeAllShowWarning = config.ShowIncludeAllWarning;
                _globalState.ApbOptionalMakes = config.ApbOptionalMakes ?? new();

                _globalState.ExtendLoadingPeriod = config.ExtendLoadingPeriod;
                // -1 means no saved preference. EmsLoadingPolicy then picks the effective index
                // from the server defaults and the extend flag.
                var preferredPeriod = _preferencesService.GetInt("LOAD_PERIOD", -1);
                _globalState.LoadPeriod = EmsLoadingPolicy.GetEffectiveIndex(
                    config.ExtendLoadingPeriod,
                    config.DefaultLoadingPeriod,
                    preferredPeriod);
                var preferredNumber = _preferencesService.GetInt("LOAD_NUMBER", -1);
                _globalState.LoadNumber = EmsLoadingPolicy.GetEffectiveIndex(
                    config.ExtendLoadingPeriod,
                    config.DefaultLoadingNumber,
                    preferredNumber);
                var preferredThreshold = _preferencesService.GetInt("PRICE_THRESHOLD", -1);
                // The saved threshold wins only when it is positive. For example, a saved 0 or -1
                // falls back to the server's threshold.
                _globalState.PriceThreshold = preferredThreshold > 0
                    ? preferredThreshold
                    : config.PriceThreshold;
            }
        }
        catch (Exception ex)
        {
            // Startup cannot proceed with partial client rules.
            Console.WriteLine($"[DEBUG] Failed to load ClientConfig: {ex.Message}");
            ShowStartupConfigurationError();
            return false;
        }

        try
        {
            var partsConfig = await _apiService.GetPartsConfigAsync(client, station, machineId);
            if (partsConfig is not null)
            {
                // DefaultShopDiscount: a non-negative server value becomes the
                // starting discount.
                if (partsConfig.DefaultShopDiscount >= 0)
                {
                    // Both values are set. ServerShopDiscount keeps the server figure, while
                    // DefaultShopDiscount can be replaced below by an override or by 0. A negative
                    // server value leaves both unchanged.
                    _globalState.ServerShopDiscount = partsConfig.DefaultShopDiscount;
                    _globalState.DefaultShopDiscount = partsConfig.DefaultShopDiscount;
                }

                // EMS Sources
                _globalState.EmsSources = partsConfig.EmsSources ?? new();

                // PartsTypes
                if (partsConfig.PartsTypes != null)
                {
                    // The last parts type marked as the exclude target supplies MarkRemovedType;
                    // if none has a non-blank type, "PAE" is used. Types flagged Excluded are then
                    // dropped from PartsTypes.
                    var markedRemoved = partsConfig.PartsTypes
                        .LastOrDefault(partsType => partsType.IsExcludeTarget);
                    _globalState.MarkRemovedType = !string.IsNullOrWhiteSpace(markedRemoved?.Type)
                        ? markedRemoved.Type
                        : "PAE";
                    _globalState.PartsTypes = partsConfig.PartsTypes
                        .Where(partsType => !partsType.Excluded)
                        .ToList();
                }
                _globalState.PartsAdjOperations = partsConfig.PartsAdjOperations ?? new();
                _globalState.ApbPatterns = partsConfig.ApbPatterns ?? new();
            }

            // Local defaults: FixMtoC off, MuteInsurance on, EnableOemOnly on.
            _globalState.FixMtoC = _preferencesService.GetBoolean("FIX_M_C", false);
            _globalState.MuteInsurance = _preferencesService.GetBoolean("MUTE_INSURANCE", true);
            _globalState.EnableOemOnly = _preferencesService.GetBoolean("ENABLE_OEM_ONLY", true);

            var applyFlag = _preferencesService.GetBoolean("APPLY_SHOP_DISCOUNT", true);
            _globalState.ApplyShopDiscount = applyFlag;
            var savedDiscount = _preferencesService.GetString("OVERWRITE_DISCOUNT", "");
            if (applyFlag)
            {
                // The local "Apply Shop Discount" checkbox is the master on/off
                // toggle. Effective discount is the server value, or a valid
                // (0..<100) saved override when checked.
                if (double.TryParse(savedDiscount, out var newDiscount)
                    && newDiscount >= 0 && newDiscount < 100)
                    _globalState.DefaultShopDiscount = newDiscount;
            }
            else
            {
                // Unchecked -> disable the server discount for this client.
                _globalState.DefaultShopDiscount = 0;
            }
        }
        catch (Exception ex)
        {
            // Keep startup configuration and discount behavior atomic.
            Console.WriteLine($"[DEBUG] Failed to load PartsConfig: {ex.Message}");
            ShowStartupConfigurationError();
            return false;
        }

        // Now fetch ClientInfo and Config
        try
        {
            // Client info/config failure must also stop before scans or scheduled
            // jobs can run with incomplete or stale branding.
            _globalState.ClientInfo = await _apiService.GetClientInfoAsync(client, station, machineId);
            // Both calls are inside the same try, so a failure in either one stops startup.
            _globalState.ConfigMap = await _apiService.GetGlobalConfigAsync(client, station, machineId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Failed to load required client configuration: {ex.Message}");
            ShowStartupConfigurationError();
            return false;
        }

        try
        {
            // Invoice options are client-specific optional configuration.
            _globalState.CompanyInvoicePreference = await _apiService.GetInvoicePreferenceAsync(client, station, machineId)
                ?? new InvoicePreferenceV2();
            _globalState.UseClientReferenceAsDefault = _preferencesService.GetBoolean(
                "default.invoice.preference.client",
                true);

            // The client name is added to the title only when it is not blank, giving for example
            // "<title> 4.0.6  -  <client name>".
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.6";
            var clientName = _globalState.ClientInfo?.ClientName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(clientName))
            {
                WindowTitle = $"{Loc.Get("tt_title", "ZenbeVo")} {version}  -  {clientName}";
            }

            // Store every tax (used to rebuild line taxes) and the subset
            // matching the client province.
            var taxes = await _apiService.GetTaxesAsync(client, station, machineId);
            if (taxes is not null)
            {
                _globalState.Taxes = taxes;
                if (_globalState.ClientInfo is not null)
                {
                    // Province matching uses exact, case-sensitive string equality. Without
                    // ClientInfo, ClientProvinceTaxes keeps its earlier value.
                    _globalState.ClientProvinceTaxes = taxes.FindAll(
                        t => t.ProvinceState == _globalState.ClientInfo.Province);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures here are only logged and startup continues, so taxes or invoice options may
            // be left unset.
            Console.WriteLine($"[DEBUG] Failed to load additional configs: {ex.Message}");
        }

        // ================================================================
        // Validate folder configurations (EMS Sources and Traders)
        // ================================================================
        foreach (var emsSource in _globalState.EmsSources)
        {
            // Saved paths are looked up by each source's name and replace any path the source came
            // with. A missing preference leaves the path blank.
            emsSource.ExportPath = EmsPathAccess.Clean(_preferencesService.GetString(PreferenceKeys.ExportPath(emsSource.Name), ""));
            emsSource.TraderPath = EmsPathAccess.Clean(_preferencesService.GetString(PreferenceKeys.TraderPath(emsSource.Name), ""));
        }

        // TrueForAll returns true on an empty list, so with no EMS sources both flags are true and
        // the server folder call is still made.
        bool allExportEmpty = _globalState.EmsSources.TrueForAll(e => string.IsNullOrWhiteSpace(e.ExportPath));
        bool allTraderEmpty = _globalState.EmsSources.TrueForAll(e => string.IsNullOrWhiteSpace(e.TraderPath));

        if (allExportEmpty || allTraderEmpty)
        {
            // try update config from the server
            try
            {
                // Server folders are matched to sources by position, and only blank paths are
                // filled. For example, with three sources and a two-element array, the third stays
                // blank. Filled paths are saved so later starts use them directly. Any failure
                // here is only logged.
                var folderDto = await _apiService.GetEmsFolderConfigAsync(client, station, machineId);
                if (folderDto != null)
                {
                    var sourceElements = folderDto.Source;
                    var targetElements = folderDto.Target;

                    for (int i = 0; i < _globalState.EmsSources.Count; i++)
                    {
                        var emsSource = _globalState.EmsSources[i];
                        if (string.IsNullOrWhiteSpace(emsSource.ExportPath) && sourceElements.ValueKind == JsonValueKind.Array && i < sourceElements.GetArrayLength())
                        {
                            var path = EmsPathAccess.Clean(sourceElements[i].GetString());
                            emsSource.ExportPath = path;
                            _preferencesService.SetString(PreferenceKeys.ExportPath(emsSource.Name), path);
                        }
                        if (string.IsNullOrWhiteSpace(emsSource.TraderPath) && targetElements.ValueKind == JsonValueKind.Array && i < targetElements.GetArrayLength())
                        {
                            var path = EmsPathAccess.Clean(targetElements[i].GetString());
                            emsSource.TraderPath = path;
                            _preferencesService.SetString(PreferenceKeys.TraderPath(emsSource.Name), path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Failed to fetch EMS folder configuration from API: {ex.Message}");
            }
        }

        // Validate exports
        var errorMessages = new List<string>();
        var exportPaths = _globalState.EmsSources.Select(e => e.ExportPath).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var tradPaths = _globalState.EmsSources.Select(e => e.TraderPath).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

        // Cleaned paths are counted case-insensitively across both the export and trader sets. An
        // export "C:\A" and a trader "c:\a" count as 2, and both are reported as duplicates.
        var pathCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in exportPaths.Concat(tradPaths))
        {
            var normalized = EmsPathAccess.Clean(path);
            if (pathCounts.ContainsKey(normalized)) pathCounts[normalized]++;
            else pathCounts[normalized] = 1;
        }

        if (!exportPaths.Any())
        {
            errorMessages.Add(Loc.Get("ms_no_export_paths", "No export paths defined."));
        }
        else
        {
            foreach (var exportPath in exportPaths)
            {
                var normalizedExport = EmsPathAccess.Clean(exportPath);
                // An unreadable export path is reported as such, and the duplicate check runs only
                // for readable ones.
                if (!EmsPathAccess.CanReadDirectory(normalizedExport))
                {
                    errorMessages.Add(Loc.Get("ms_export_path_invalid", "Export path is missing or unreadable: ") + exportPath);
                }
                else if (pathCounts[normalizedExport] > 1)
                {
                    errorMessages.Add(Loc.Get("ms_export_path_dup", "Export path duplicated: ") + exportPath);
                }
            }
        }

        if (!tradPaths.Any())
        {
            errorMessages.Add(Loc.Get("ms_no_trader_paths", "No trader paths defined."));
        }
        else
        {
            foreach (var traderPath in tradPaths)
            {
                var normalizedTrader = EmsPathAccess.Clean(traderPath);
                // Missing trader directories are created here.
                if (!Directory.Exists(normalizedTrader))
                {
                    // If creating the folder fails, a message is added. The folder still does not
                    // exist, so the checks below skip it.
                    try { Directory.CreateDirectory(normalizedTrader); }
                    catch { errorMessages.Add(Loc.Get("ms_trader_path_not_created", "Could not create Trader path: ") + traderPath); }
                }
                if (Directory.Exists(normalizedTrader) && !EmsPathAccess.CanWriteDirectory(normalizedTrader))
                {
                    errorMessages.Add(Loc.Get("ms_trader_path_invalid", "Trader path is not writable: ") + traderPath);
                }
                else if (Directory.Exists(normalizedTrader) && pathCounts[normalizedTrader] > 1)
                {
                    errorMessages.Add(Loc.Get("ms_trader_path_dup", "Trader path duplicated: ") + traderPath);
                }
            }
        }

        // All problems are shown in one dialog. Startup continues whatever the answer; Yes first
        // awaits the preferences dialog.
        if (errorMessages.Any())
        {
            var msg = Loc.Format("ms_folder_config_prompt", "Folder configuration issues detected:\n{0}\n\nWould you like to open Settings now?", string.Join("\n", errorMessages));
            if (System.Windows.MessageBox.Show(
                msg,
                Loc.Get("tt_config_error", "Configuration Error"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Error) == System.Windows.MessageBoxResult.Yes)
            {
                await ShowPreferences();
            }
        }

        // The "apply shop discount" checkbox is a master on/off toggle.
        // Unchecked must disable the discount even when an override value was
        // saved earlier. When no preference entry has been saved, default to
        // checked with the server discount.
        if (string.IsNullOrWhiteSpace(_preferencesService.GetString("APPLY_SHOP_DISCOUNT", null)))
        {
            // On first run, the flag is saved as on. A blank OVERWRITE_DISCOUNT is seeded with the
            // discount worked out above, so later runs parse a saved value.
            _preferencesService.SetBoolean("APPLY_SHOP_DISCOUNT", true);
            if (string.IsNullOrWhiteSpace(_preferencesService.GetString("OVERWRITE_DISCOUNT", null)))
            {
                _preferencesService.SetString("OVERWRITE_DISCOUNT", _globalState.DefaultShopDiscount.ToString());
            }
        }

        _globalState.ApplyShopDiscount = _preferencesService.GetBoolean("APPLY_SHOP_DISCOUNT", true);
        var serverDiscount = _globalState.DefaultShopDiscount;
        var overrideDiscount = serverDiscount;
        // A saved override is applied whenever the flag is on, but only inside 0..<100. For
        // example, server 15 and saved "20" give 20; a saved "100" or "-5" keeps 15.
        if (double.TryParse(_preferencesService.GetString("OVERWRITE_DISCOUNT", serverDiscount.ToString()), out var ov)
            && ov >= 0 && ov < 100)
            overrideDiscount = ov;
        // With the flag off, DefaultShopDiscount ends at 0 whatever the server or override value.
        if (_globalState.ApplyShopDiscount)
            _globalState.DefaultShopDiscount = overrideDiscount;
        else
            _globalState.DefaultShopDiscount = 0;

        // Sources are rebuilt only after all folder paths are final. The list is then loaded
        // before background jobs and discovery are configured.
        RebuildSourcesList();
        await RefreshEstimationsAsync();
        await ConfigureBackgroundJobsAsync();
        await ConfigureEstimateDiscoveryAsync();
        return true;
    }

    /// <summary>
    /// Serves both as the refresh command and as the callback handed to AdjustmentViewModel.
    /// </summary>
    [RelayCommand]
    public async Task RefreshEstimationsAsync()
    {
        await LoadListAsync(showLoading: true);
    }

    /// <summary>
    /// Merges bursts of detector events into reloads. The flag is raised and a thread-pool loop is
    /// started only if none is running, so three events during one load lead to a single extra
    /// reload.
    /// </summary>
    private void FilesSettled(object? sender, EventArgs e)
    {
        lock (_refreshSync)
        {
            if (_disposed)
            {
                return;
            }

            _refreshRequested = true;
            _liveRefresh ??= Task.Run(RefreshDetectedFilesAsync);
        }
    }

    /// <summary>
    /// The flag is cleared under the lock before each load, so events arriving during a load cause
    /// one more pass. The loop clears _liveRefresh under the same lock when it exits, so a later
    /// event starts a new loop and no request is lost.
    /// </summary>
    private async Task RefreshDetectedFilesAsync()
    {
        while (true)
        {
            lock (_refreshSync)
            {
                if (_disposed || !_refreshRequested)
                {
                    _liveRefresh = null;
                    return;
                }

                _refreshRequested = false;
            }

            try
            {
                await LoadListAsync(showLoading: false);
            }
            catch (Exception ex)
            {
                // A failed load is logged. The loop keeps going only if another request arrived in
                // the meantime.
                _logger.LogWarning(
                    ex,
                    "Live estimate list refresh failed; later changes will retry");
            }
        }
    }
    /// <summary>
    /// Runs the action inline when there is no dispatcher or the caller already has UI access.
    /// Otherwise it awaits InvokeAsync, skips the action once dispatcher shutdown has started, and
    /// checks _disposed again inside.
    /// </summary>
    private async Task OnUiAsync(Action action)
    {
        if (_disposed)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else if (!dispatcher.HasShutdownStarted)
        {
            await dispatcher.InvokeAsync(() =>
            {
                if (!_disposed)
                    action();
            });
        }
    }

    private async Task LoadListAsync(bool showLoading)
    {
        await _refreshGate.WaitAsync();
        try
        {
            // Checked after the gate is taken, because disposal can happen while a caller is
            // waiting.
            if (_disposed)
            {
                return;
            }

            if (showLoading)
            {
                await OnUiAsync(() => IsLoading = true);
            }

            // AUTO_RS and AUTO_RT default to 1 when not saved.
            int autoRs = _preferencesService.GetInt("AUTO_RS", 1);
            int autoRt = _preferencesService.GetInt("AUTO_RT", 1);
            // Runs while the gate is held, so no other load can swap Estimations in between.
            var items = await _emsFileService.LoadEstimationsAsync(autoRs, autoRt);

            await OnUiAsync(() =>
            {
                var selected = SelectedEstimation;
                // A new collection is assigned so the generated setter raises a change
                // notification, and the current filter and sort are applied right away.
                Estimations = new ObservableCollection<Estimation>(items);
                ApplyFilterAndSort();

                // Keep the list selection stable across refreshes.
                if (selected is not null)
                {
                    // The same item is selected again by source and file name, ignoring case. If
                    // the item is now filtered out or gone, the selection becomes null.
                    SelectedEstimation = FilteredEstimations.FirstOrDefault(item =>
                        string.Equals(item.Source, selected.Source, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.FileName, selected.FileName, StringComparison.OrdinalIgnoreCase));
                }
            });
        }
        finally
        {
            // Runs even when loading fails, so the indicator is cleared and the gate is released
            // for the next load.
            if (showLoading)
            {
                await OnUiAsync(() => IsLoading = false);
            }
            _refreshGate.Release();
        }
    }

    private void RebuildSourcesList()
    {
        var allStr = _localization.GetString("lb_filter_all", "All");
        // Takes the old index before clearing the list. After a language switch the old "all"
        // label is found at index 0, and the fallback below replaces it with the new label.
        var currentIdx = SourcesList.IndexOf(SelectedSourceFilter);
        SourcesList.Clear();
        SourcesList.Add(allStr);
        foreach (var s in _globalState.GetEstimateSources().Where(source => !string.IsNullOrWhiteSpace(source.ExportPath)))
        {
            // Only sources with a non-blank export path are listed, and repeated names appear
            // once.
            if (!SourcesList.Contains(s.Name)) SourcesList.Add(s.Name);
        }

        // Restores the selection by position. For example, index 2 in a list that now has two
        // entries, or a selection that is not found (-1), falls back to the "all" entry.
        if (currentIdx > 0 && currentIdx < SourcesList.Count)
            SelectedSourceFilter = SourcesList[currentIdx];
        else
            SelectedSourceFilter = SourcesList[0];
    }

    /// <summary>
    /// The single modal error used by the three required startup steps before InitializeAsync
    /// returns false.
    /// </summary>
    private static void ShowStartupConfigurationError()
    {
        System.Windows.MessageBox.Show(
            Loc.Get(
                "ms_config_load_failed",
                "Unable to load the required ZenbeVo configuration. Please verify the server connection and try again."),
            Loc.Get("tt_config_error", "Configuration Error"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
    }

    [RelayCommand]
    public void ApplyFilterAndSort()
    {
        // Filters run in this order: type, source, search text, then sort. The result is copied
        // into a new collection at the end.
        var query = Estimations.AsEnumerable();

        // Type Filter
        if (SelectedTypeFilterIndex == 1) // New
        {
            query = query.Where(e => !e.IsAdjusted);
        }
        else if (SelectedTypeFilterIndex == 2) // Adjusted
        {
            query = query.Where(e => e.IsAdjusted);
        }

        // Source Filter
        if (!string.IsNullOrWhiteSpace(SelectedSourceFilter))
        {
            // The first SourcesList entry means all sources, so no source filter is applied when
            // it is selected, in any language.
            if (SourcesList.Count > 0 && !string.Equals(SelectedSourceFilter, SourcesList[0], StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(e => e.Source.Equals(SelectedSourceFilter, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Search Filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // A case-insensitive substring match on the trimmed text over six fields. For example,
            // "abc" matches a VIN containing "ABC".
            var kw = SearchText.Trim().ToLowerInvariant();
            query = query.Where(e =>
                e.ClaimNum.ToLowerInvariant().Contains(kw) ||
                e.RoId.ToLowerInvariant().Contains(kw) ||
                e.Vin.ToLowerInvariant().Contains(kw) ||
                e.FormattedVehicle.ToLowerInvariant().Contains(kw) ||
                e.FormattedOwner.ToLowerInvariant().Contains(kw) ||
                e.FileName.ToLowerInvariant().Contains(kw));
        }

        // Sorting
        query = SelectedSortIndex switch
        {
            1 => IsSortAscending ? query.OrderBy(e => e.OwnerLastName) : query.OrderByDescending(e => e.OwnerLastName),
            2 => IsSortAscending ? query.OrderBy(e => e.OwnerFirstName) : query.OrderByDescending(e => e.OwnerFirstName),
            3 => IsSortAscending ? query.OrderBy(e => e.ClaimNum) : query.OrderByDescending(e => e.ClaimNum),
            4 => IsSortAscending ? query.OrderBy(e => e.Vin) : query.OrderByDescending(e => e.Vin),
            5 => IsSortAscending ? query.OrderBy(e => e.Make) : query.OrderByDescending(e => e.Make),
            6 => IsSortAscending ? query.OrderBy(e => e.Model) : query.OrderByDescending(e => e.Model),
            7 => IsSortAscending ? query.OrderBy(e => e.RoId) : query.OrderByDescending(e => e.RoId),
            8 => IsSortAscending ? query.OrderBy(e => e.FileName) : query.OrderByDescending(e => e.FileName),
            _ => IsSortAscending ? query.OrderBy(e => e.FileDate) : query.OrderByDescending(e => e.FileDate)
        };

        FilteredEstimations = new ObservableCollection<Estimation>(query.ToList());
        // The localized format gets the filtered count, for example "3 file(s)".
        FileCountText = string.Format(_localization.GetString("lb_files", "{0} file(s)"), FilteredEstimations.Count);
    }

    public string SortDirectionIcon => IsSortAscending ? "▲" : "▼";

    /// <summary>
    /// Generated hook, so any change of sort selection re-sorts right away.
    /// </summary>
    partial void OnSelectedSortIndexChanged(int value)
    {
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private void ToggleSortDirection()
    {
        IsSortAscending = !IsSortAscending;
        OnPropertyChanged(nameof(SortDirectionIcon));
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // This search differs from the live filter. It checks the whole Estimations list, not the
        // filtered one, and EstimationSearch uses the current sort index to choose how to match.
        var searchFor = SearchText.Trim();
        if (string.IsNullOrWhiteSpace(searchFor))
        {
            ApplyFilterAndSort();
            return;
        }

        var results = Estimations
            .Where(estimation => EstimationSearch.Matches(estimation, SelectedSortIndex, searchFor))
            .ToList();

        if (results.Count == 0)
        {
            System.Windows.MessageBox.Show(
                Loc.Get("ms_not_found_search", "Not found."),
                Loc.Get("tt_search", "Search"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // A single match opens directly. Several matches open a results dialog, and only an OK
        // result with a selection opens an estimate.
        if (results.Count == 1)
        {
            await OpenEstimationAsync(results[0]);
            return;
        }

        var resultsWindow = new EstimateSearchResultsWindow(results);
        WindowBoundsManager.Bind(resultsWindow, _preferencesService);
        var owner = System.Windows.Application.Current.MainWindow;
        // The main window becomes the owner only when it is visible.
        if (owner is not null && owner.IsVisible)
        {
            resultsWindow.Owner = owner;
        }

        if (resultsWindow.ShowDialog() == true && resultsWindow.SelectedEstimation is not null)
        {
            await OpenEstimationAsync(resultsWindow.SelectedEstimation);
        }
    }

    /// <summary>
    /// With concurrent runs disabled, the generated command reports that it cannot execute while
    /// one open is still running. A null estimate does nothing.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task OpenEstimationAsync(Estimation? est)
    {
        if (est != null)
        {
            // The upgrade check runs before every open. When WorkstationUpgradeFlow says to exit,
            // the app shuts down without asking and no window opens.
            var changes = await _upgradeCoordinator.CheckAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                false,
                System.Windows.Application.Current.MainWindow);
            if (WorkstationUpgradeFlow.ShouldExit(changes))
            {
                App.ShutdownWithoutConfirmation(0);
                return;
            }
            var window = _serviceProvider.GetRequiredService<AdjustmentWindow>();
            var adjustVm = _serviceProvider.GetRequiredService<AdjustmentViewModel>();
            // Gives the adjustment view model the list refresh, then loads the estimate before
            // setting the DataContext and showing the window modally.
            adjustVm.RefreshEstimationsAsync = RefreshEstimationsAsync;
            adjustVm.LoadEstimation(est);
            window.DataContext = adjustVm;
            WindowBoundsManager.Bind(window, _preferencesService);
            var owner = System.Windows.Application.Current.MainWindow;
            if (owner is not null && owner != window && owner.IsVisible)
            {
                window.Owner = owner;
            }

            window.ShowDialog();
        }
    }

    [RelayCommand]
    private void ShowPdfToEms()
    {
        var clientId = _globalState.ClientId ?? _preferencesService.GetString("CLIENT", "");
        var workstation = _globalState.Workstation ?? _preferencesService.GetString("STATION", "");
        var machineId = _globalState.MachineId ?? _hwService.GetMachineId();
        var owner = System.Windows.Application.Current.MainWindow;

        // The window opens even when conversion is not possible; the reason is passed in for it to
        // show. Missing registration is checked before a missing export folder.
        string? unavailableReason = null;
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(workstation))
        {
            unavailableReason = Loc.Get(
                "ems_pdf_registration",
                "Register this workstation before converting a PDF.");
        }
        else if (string.IsNullOrWhiteSpace(_globalState.PdfEmsExportPath))
        {
            unavailableReason = Loc.Get(
                "ems_pdf_configure",
                "Set the PDF to EMS export folder under Preferences → File Locations before converting.");
        }

        // The fallback identity values are written back to the global state even when they are
        // blank.
        _globalState.ClientId = clientId;
        _globalState.Workstation = workstation;
        _globalState.MachineId = machineId;
        // Unlike the other dialogs, the owner is set to the main window without a visibility
        // check.
        var window = new MitchellEmsWindow(
            MitchellEmsSession,
            _preferencesService,
            unavailableReason)
        {
            Owner = owner
        };
        window.ShowDialog();
    }

    /// <summary>
    /// May be called from a background thread. Each notice is posted at Background priority.
    /// MessageBox.Show runs a nested message loop, so later posts can arrive while a box is open;
    /// they only queue, and the running loop shows them in order.
    /// </summary>
    private void NotifyPdfReady(string fileName)
    {
        var app = System.Windows.Application.Current;
        if (_disposed || app is null || app.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Queue background completions so their notices are shown one at a time.
        app.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Checked again inside the callback, because disposal or app shutdown may happen
            // between posting and running.
            if (_disposed || App.ApplicationLifetimeToken.IsCancellationRequested)
            {
                return;
            }

            _readyPdfFiles.Enqueue(fileName);
            if (_readyPdfFiles.Count > 1)
            {
                return;
            }

            while (!_disposed
                && !App.ApplicationLifetimeToken.IsCancellationRequested
                && _readyPdfFiles.TryPeek(out var readyFile))
            {
                var message = Loc.Format("ems_pdf_ready_notice", "{0} has been processed and is ready.", readyFile);
                var title = Loc.Get("mu_pdf_to_ems", "PDF to EMS");
                // The notice is owned by the active window when there is one, otherwise it has no
                // owner.
                var activeWindow = app.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
                if (activeWindow is null)
                {
                    MessageBox.Show(
                        message,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        activeWindow,
                        message,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                // Dequeued only after the box closes, so the queue stays non-empty while a notice
                // is on screen.
                _readyPdfFiles.Dequeue();
            }
        });
    }
    /// <summary>
    /// Reloads the list without an indicator, then maps the saved file to a source. Its folder must
    /// equal a source's cleaned export path without the trailing separator, ignoring case, so
    /// "D:\Ems\X.env" matches an export "D:\Ems\". Returns null when disposed, when no source
    /// matches, or on any error.
    /// </summary>
    private async Task<Estimation?> ReloadMitchellEstimateAsync(string envelope)
    {
        try
        {
            await LoadListAsync(showLoading: false);
            if (_disposed)
            {
                return null;
            }

            var folder = Path.GetDirectoryName(envelope);
            var fileName = Path.GetFileName(envelope);
            var source = _globalState.GetEstimateSources().FirstOrDefault(candidate =>
                string.Equals(Path.TrimEndingDirectorySeparator(EmsPathAccess.Clean(candidate.ExportPath)), folder, StringComparison.OrdinalIgnoreCase));
            if (source is null)
            {
                return null;
            }

            // An estimate already in the list is preferred, matched by source name and file name.
            // Otherwise that one file is loaded directly.
            return Estimations.FirstOrDefault(estimate =>
                    string.Equals(estimate.Source, source.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(estimate.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                ?? await _emsFileService.LoadEstimateFileAsync(source, envelope, App.ApplicationLifetimeToken);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Unable to load the saved Mitchell EMS estimate");
            return null;
        }
    }

    [RelayCommand]
    private void ShowRegistration()
    {
        // Both the window and its view model come from the container, and the DataContext is set
        // before the modal show.
        var window = _serviceProvider.GetRequiredService<RegistrationWindow>();
        var vm = _serviceProvider.GetRequiredService<RegistrationViewModel>();
        WindowBoundsManager.Bind(window, _preferencesService);
        window.DataContext = vm;

        var owner = System.Windows.Application.Current.MainWindow;
        if (owner is not null && owner != window && owner.IsVisible)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }

    [RelayCommand]
    private async Task ShowPreferences()
    {
        // Snapshots the auto-push flag and export paths before the dialog, so changes can be
        // detected afterwards.
        var previousAutoPushEnabled = RunAsAutoPushService;
        var previousPaths = _globalState.EmsSources.Select(source => source.ExportPath).ToArray();
        var window = _serviceProvider.GetRequiredService<PreferencesWindow>();

        var owner = System.Windows.Application.Current.MainWindow;
        if (owner is not null && owner != window && owner.IsVisible)
        {
            window.Owner = owner;
        }

        // Only an OK result reconfigures anything. Paths are compared in order and ignoring case,
        // so reordered or added sources count as changed. Jobs, discovery and the list are then
        // updated in that order.
        if (window.ShowDialog() == true)
        {
            RebuildSourcesList();
            var exportPathsChanged = !previousPaths.SequenceEqual(
                _globalState.EmsSources.Select(source => source.ExportPath),
                StringComparer.OrdinalIgnoreCase);
            await ConfigureBackgroundJobsAsync(previousAutoPushEnabled, exportPathsChanged);
            await ConfigureEstimateDiscoveryAsync();
            await RefreshEstimationsAsync();
        }
    }

    [RelayCommand]
    private void ShowInvoicePreferences()
    {
        var window = _serviceProvider.GetRequiredService<InvoicePreferencesWindow>();

        var owner = System.Windows.Application.Current.MainWindow;
        if (owner is not null && owner != window && owner.IsVisible)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }

    [RelayCommand]
    private void ShowInvoiceHistory()
    {
        var window = _serviceProvider.GetRequiredService<InvoiceHistoryWindow>();
        WindowBoundsManager.Bind(window, _preferencesService);

        var owner = System.Windows.Application.Current.MainWindow;
        if (owner is not null && owner != window && owner.IsVisible)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }

    [RelayCommand]
    private void Exit()
    {
        // Closes the main window; nothing here shuts the application down directly.
        System.Windows.Application.Current.MainWindow?.Close();
    }

    /// <summary>
    /// Read from preferences on every access, and on when no value is saved.
    /// </summary>
    public bool RunAsAutoPushService =>
        _preferencesService.GetBoolean("RUN_AS_AUTO_PUSH_SERVICE", true);

    /// <summary>
    /// Without a detector this returns a completed task. Otherwise the detector watches the export
    /// paths of the estimate sources.
    /// </summary>
    private Task ConfigureEstimateDiscoveryAsync() =>
        _detector?.ConfigureAsync(_globalState.GetEstimateSources().Select(source => source.ExportPath), App.ApplicationLifetimeToken)
        ?? Task.CompletedTask;

    /// <summary>
    /// previousAutoPushEnabled is null at startup, which never equals a bool, so startup always
    /// goes past the first branch. With the same value as before, the monitor is reconfigured only
    /// for changed paths or a "checkpoint-reset" issue. Null to on, or off to on, stops the
    /// scheduler and enables the monitor. Null to off configures the monitor off and starts the
    /// scheduler. On to off turns the monitor off and leaves the scheduler stopped.
    /// </summary>
    internal async Task ConfigureBackgroundJobsAsync(
        bool? previousAutoPushEnabled = null,
        bool exportPathsChanged = false)
    {
        RefreshStealthStatus();
        var autoPushEnabled = RunAsAutoPushService;
        if (previousAutoPushEnabled == autoPushEnabled)
        {
            // Reconfigure the monitor when export paths changed or a
            // checkpoint reset failed.
            var hasResetFailure = _pushActivity?.Issue?.Key == "checkpoint-reset";
            if (exportPathsChanged || hasResetFailure)
            {
                await _autoPushMonitor.ConfigureAsync(
                    autoPushEnabled,
                    _globalState.EmsSources.Select(source => source.ExportPath),
                    App.ApplicationLifetimeToken);
            }
            return;
        }
        if (previousAutoPushEnabled is null)
        {
            if (autoPushEnabled)
            {
                _logger.LogInformation(
                    "Scheduled uploader not started: Run as auto push service is enabled; selecting auto push detector");
            }
            else
            {
                _logger.LogInformation(
                    "Run as auto push service is disabled; starting scheduled uploader");
            }
        }
        else
        {
            if (autoPushEnabled)
            {
                _logger.LogInformation(
                    "Stopping scheduled uploader: Run as auto push service was enabled");
            }
        }

        // Exactly one EMS upload worker may exist per desktop instance.
        if (autoPushEnabled)
        {
            // The scheduler is stopped before the monitor is enabled.
            await _scheduledPartsProcessor.StopAsync();
        }
        await _autoPushMonitor.ConfigureAsync(
            autoPushEnabled,
            _globalState.EmsSources.Select(source => source.ExportPath),
            App.ApplicationLifetimeToken);
        if (previousAutoPushEnabled == true && !autoPushEnabled)
        {
            _logger.LogInformation(
                "Auto push service disabled: processing stopped; shared detector remains active; scheduled uploader is not restarted in this session");
        }

        // Only the startup path with auto push off starts the scheduled processor. Turning auto
        // push off later leaves it stopped.
        if (previousAutoPushEnabled is null && !autoPushEnabled)
        {
            await _scheduledPartsProcessor.StartAsync(App.ApplicationLifetimeToken);
        }
    }

    /// <summary>
    /// No returns false with no side effects. Yes awaits the exit recording, and any exception it
    /// throws reaches the caller.
    /// </summary>
    public async Task<bool> ConfirmExitAsync()
    {
        var confirmation = MessageBox.Show(
            Loc.Get("ms_exit_confirm", "Do you really want to exit the application?"),
            Loc.Get("tt_exit_confirm", "Confirm Exit"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmation != MessageBoxResult.Yes)
        {
            return false;
        }

        await RecordExitAsync();
        return true;
    }

    /// <summary>
    /// Every caller gets the same task. A faulted or canceled task is dropped so the next call
    /// retries, while a finished successful task is returned again, so the audit is sent at most
    /// once per success.
    /// </summary>
    public Task RecordExitAsync()
    {
        lock (_exitGate)
        {
            if (_exitTask is { IsFaulted: true } or { IsCanceled: true })
            {
                _exitTask = null;
            }
            return _exitTask ??= RecordExitCoreAsync();
        }
    }

    private async Task RecordExitCoreAsync()
    {
        // The main window is disabled and the title changed while auto push finishes. The title is
        // restored in every case.
        var previousTitle = WindowTitle;
        var mainWindow = Application.Current?.MainWindow;
        if (mainWindow is not null)
        {
            mainWindow.IsEnabled = false;
        }
        WindowTitle = Loc.Get(
            "ms_finishing_auto_push",
            "ZenbeVo — finishing estimates with the same timestamp before exiting...");
        try
        {
            if (_closingProgress is not null)
            {
                await _closingProgress.ShowAsync();
            }
            await _autoPushMonitor.FinishCurrentAndStopAsync();
        }
        catch
        {
            if (mainWindow is not null)
            {
                mainWindow.IsEnabled = true;
            }
            _closingProgress?.Dismiss();
            throw;
        }
        finally
        {
            WindowTitle = previousTitle;
        }

        try
        {
            // Runs only after auto push has stopped. A failed audit is just logged, so exiting
            // does not depend on it.
            await _apiService.AuditAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                "LOGOUT",
                "close window");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Failed to submit logout audit: {ex.Message}");
        }
    }
}
