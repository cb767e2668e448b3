/*
 * Backs a preferences dialog: the constructor fills localized dropdown labels, then copies values
 * from the global state and stored preferences into observable properties and child row
 * collections. Editing a path on any EMS source row revalidates every row, because duplicates are
 * counted across all sources. SaveAsync validates the PDF folder and the EMS paths, pushes changed
 * APB makes, keep types, EMS folders and price threshold to the API, writes local preferences,
 * updates the global state, and finally calls CloseAction with true. A failed APB makes update
 * stops the save before any preference is written, while the other API failures are only logged
 * and the save continues.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeVo.Desktop.ViewModels;

public partial class PreferencesViewModel : ObservableObject
{
    /// <summary>
    /// Injected services: global state supplies the initial values and receives the saved ones, the
    /// preferences service persists keyed values, and the API service receives the server-side
    /// settings.
    /// </summary>
    private readonly IZenbeVoApiService _apiService;
    private readonly IGlobalState _globalState;
    private readonly IPreferencesService _preferencesService;

    /// <summary>
    /// Assigned by the hosting view; called with true after a successful save and with false on
    /// cancel, and nothing happens if it is null.
    /// </summary>
    public Action<bool>? CloseAction { get; set; }

    /// <summary>
    /// Stored under AUTO_RS with a default of 1; a negative value is saved as 1.
    /// </summary>
    [ObservableProperty]
    private int _autoDeleteEmsDays;

    /// <summary>
    /// Stored under AUTO_RT with a default of 1; a negative value is saved as 1.
    /// </summary>
    [ObservableProperty]
    private int _autoDeleteAdjDays;

    [ObservableProperty]
    private bool _manualTarget;

    [ObservableProperty]
    private bool _autoPush;

    [ObservableProperty]
    private bool _runAsAutoPushService;

    [ObservableProperty]
    private bool _showStealthCloseNotice;

    [ObservableProperty]
    private bool _showSystemNotifications;

    [ObservableProperty]
    private bool _muteInsurance;

    [ObservableProperty]
    private bool _enableOemOnly;

    /// <summary>
    /// Opens a folder picker for the PDF export folder; cancelling the dialog leaves
    /// PdfEmsExportPath unchanged.
    /// </summary>
    [RelayCommand]
    private void BrowsePdfEmsExportPath()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Get("ems_pdf_folder", "Choose where to save the EMS files")
        };

        // The start folder is set only when the current path exists, so an empty or stale path
        // falls back to the dialog's own default.
        if (Directory.Exists(PdfEmsExportPath))
        {
            dialog.InitialDirectory = PdfEmsExportPath;
        }

        if (dialog.ShowDialog() == true)
        {
            PdfEmsExportPath = dialog.FolderName;
        }
    }

    /// <summary>
    /// Filled once in Initialize from the global EMS sources; each row subscribes to its own path
    /// changes so validation stays current.
    /// </summary>
    public ObservableCollection<EmsSourceViewModel> EmsSources { get; } = new();
    public ObservableCollection<PartsTypeViewModel> PartsTypes { get; } = new();
    public ObservableCollection<ApbMakeViewModel> ApbMakes { get; } = new();
    /// <summary>
    /// Cleared at the start of every save; the attribute also raises HasSaveError so the error area
    /// shows or hides with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaveError))]
    private string _saveError = string.Empty;

    public bool HasSaveError => !string.IsNullOrEmpty(SaveError);
    /// <summary>
    /// These flags are computed from the collection counts and raise no change notice by
    /// themselves, so Initialize raises them by hand after filling the collections.
    /// </summary>
    public bool HasApbMakes => ApbMakes.Count > 0;
    public bool HasPartsFilters => HasPartsTypes || HasApbMakes;
    public bool HasPartsTypes => PartsTypes.Count > 0;
    /// <summary>
    /// Position in LoadPeriodOptions (0 to 6); saved under LOAD_PERIOD.
    /// </summary>
    [ObservableProperty]
    private int _loadPeriodIndex;

    /// <summary>
    /// Position in LoadNumberOptions (0 to 4); saved under LOAD_NUMBER.
    /// </summary>
    [ObservableProperty]
    private int _loadNumberIndex;

    [ObservableProperty]
    private bool _applyShopDiscount;

    /// <summary>
    /// Holds 0 whenever ApplyShopDiscount is off; a negative value is saved as 0.
    /// </summary>
    [ObservableProperty]
    private double _overwriteDiscount;

    /// <summary>
    /// Kept at 1 or more, both when loaded and when saved.
    /// </summary>
    [ObservableProperty]
    private int _priceThreshold;

    [ObservableProperty]
    private bool _fixMToC;

    [ObservableProperty]
    private bool _isCountryUsa;

    [ObservableProperty]
    private bool _isExtendLoadingPeriod;

    /// <summary>
    /// Comes from the allow_discount_overwrite config entry and defaults to true when the entry is
    /// missing.
    /// </summary>
    [ObservableProperty]
    private bool _isApplyShopDiscountEnabled;

    [ObservableProperty]
    private bool _showEditableCellTooltips = true;

    [ObservableProperty]
    private string _pdfEmsExportPath = "";

    [ObservableProperty]
    private string _autoPushNotificationEmails = string.Empty;
    /// <summary>
    /// Rebuilt whenever the language changes; only the labels change, the positions keep their
    /// meaning.
    /// </summary>
    public ObservableCollection<string> LoadPeriodOptions { get; } = new();
    public ObservableCollection<string> LoadNumberOptions { get; } = new();

    public PreferencesViewModel(
        IZenbeVoApiService apiService,
        IGlobalState globalState,
        IPreferencesService preferencesService,
        ILocalizationService localization)
    {
        _apiService = apiService;
        _globalState = globalState;
        _preferencesService = preferencesService;

        // The options are built before Initialize so the lists are already filled when the load
        // indices are assigned.
        RebuildLocalizedOptions();
        Initialize();
        // The indices are captured before the rebuild because Clear leaves the lists empty for a
        // moment; they are then restored and clamped to the new range, so with seven period labels
        // an index of 9 becomes 6, and an empty list clamps to 0.
        localization.LanguageChanged += (_, _) =>
        {
            var periodIndex = LoadPeriodIndex;
            var numberIndex = LoadNumberIndex;
            RebuildLocalizedOptions();
            LoadPeriodIndex = Math.Clamp(periodIndex, 0, Math.Max(LoadPeriodOptions.Count - 1, 0));
            LoadNumberIndex = Math.Clamp(numberIndex, 0, Math.Max(LoadNumberOptions.Count - 1, 0));
        };
    }

    /// <summary>
    /// The order of the labels matters, because the saved values are positions in these lists
    /// rather than the text.
    /// </summary>
    private void RebuildLocalizedOptions()
    {
        LoadPeriodOptions.Clear();
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period1", "last 3 days"));
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period2", "last 10 days"));
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period3", "last 30 days"));
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period4", "last 90 days"));
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period5", "last 180 days"));
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period6", "last 1 year"));
        LoadPeriodOptions.Add(Loc.Get("lb_auto_load_period7", "all the time"));

        LoadNumberOptions.Clear();
        LoadNumberOptions.Add(Loc.Get("lb_auto_load_number1", "50"));
        LoadNumberOptions.Add(Loc.Get("lb_auto_load_number2", "100"));
        LoadNumberOptions.Add(Loc.Get("lb_auto_load_number3", "150"));
        LoadNumberOptions.Add(Loc.Get("lb_auto_load_number4", "200"));
        LoadNumberOptions.Add(Loc.Get("lb_auto_load_number5", "unlimited"));
    }

    private void Initialize()
    {
        // Makes already selected on the server, trimmed and compared without case; if the client
        // info is not a ClientV3 or has no list, the set is empty and no row starts selected.
        var cloudMakes = new HashSet<string>(
            (_globalState.ClientInfo as ClientV3)?.ApbMakes
            ?.Where(make => !string.IsNullOrWhiteSpace(make))
            .Select(make => make.Trim())
            ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);

        // Each optional make becomes one row, trimmed and deduplicated without case, keeping the
        // first spelling; for example optional [" bmw", "BMW", "Audi"] with server [BMW] gives the
        // rows "bmw" (selected) and "Audi" (not selected).
        foreach (var make in (_globalState.ApbOptionalMakes ?? new List<string>())
            .Where(make => !string.IsNullOrWhiteSpace(make))
            .Select(make => make.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ApbMakes.Add(new ApbMakeViewModel
            {
                Name = make,
                IsSelected = cloudMakes.Contains(make)
            });
        }

        IsCountryUsa = string.Equals(_globalState.Country, "USA", StringComparison.OrdinalIgnoreCase);
        IsExtendLoadingPeriod = _globalState.ExtendLoadingPeriod;
        // The config value may be a real bool or a text that parses as one, such as "False"; any
        // other value leaves the default of true.
        bool allowDiscOverwrite = true;
        if (_globalState.ConfigMap != null && _globalState.ConfigMap.TryGetValue("allow_discount_overwrite", out var disObj))
        {
            if (disObj is bool b) allowDiscOverwrite = b;
            else if (bool.TryParse(disObj?.ToString(), out var tb)) allowDiscOverwrite = tb;
        }
        IsApplyShopDiscountEnabled = allowDiscOverwrite;
        PdfEmsExportPath = _preferencesService.GetString("PDF_EMS_EXPORT_PATH", "");
        AutoDeleteEmsDays = _preferencesService.GetInt("AUTO_RS", 1);
        AutoDeleteAdjDays = _preferencesService.GetInt("AUTO_RT", 1);
        ManualTarget = _preferencesService.GetBoolean("MANUAL_TARGET", false);
        AutoPush = _preferencesService.GetBoolean("AUTO_PUSH", false);
        RunAsAutoPushService = _preferencesService.GetBoolean("RUN_AS_AUTO_PUSH_SERVICE", true);
        ShowStealthCloseNotice = _preferencesService.GetBoolean("SHOW_STEALTH_CLOSE_NOTICE", true);
        AutoPushNotificationEmails = _preferencesService.GetString("AUTO_PUSH_NOTIFICATION_EMAILS", string.Empty);
        ShowSystemNotifications = _preferencesService.GetBoolean("SHOW_SYSTEM_NOTIFICATIONS", false);
        MuteInsurance = _preferencesService.GetBoolean("MUTE_INSURANCE", true);
        EnableOemOnly = _preferencesService.GetBoolean("ENABLE_OEM_ONLY", true);
        ShowEditableCellTooltips = _preferencesService.GetBoolean("SHOW_EDITABLE_CELL_TOOLTIPS", true);
        
        // The indices are read from the global state, even though SaveAsync writes them to the
        // LOAD_PERIOD and LOAD_NUMBER preferences.
        LoadPeriodIndex = _globalState.LoadPeriod;
        LoadNumberIndex = _globalState.LoadNumber;
        ApplyShopDiscount = _preferencesService.GetBoolean("APPLY_SHOP_DISCOUNT", true);
        
        // A stored OVERWRITE_DISCOUNT replaces the global default only if it parses; parsing uses
        // the current culture, as does the ToString used when saving.
        var discount = _globalState.DefaultShopDiscount;
        if (double.TryParse(_preferencesService.GetString("OVERWRITE_DISCOUNT", ""), out var prefDisc))
        {
            discount = prefDisc;
        }
        
        // Setting ApplyShopDiscount above may already have run OnApplyShopDiscountChanged and put
        // the server discount here; this line replaces that with the stored or default discount,
        // or 0 when the discount is off.
        OverwriteDiscount = ApplyShopDiscount ? discount : 0.0; 
        
        PriceThreshold = _globalState.PriceThreshold > 0 ? _globalState.PriceThreshold : 1;
        
        FixMToC = _globalState.FixMtoC;

        // Each global source is copied into an editable row, so edits stay local until the save
        // writes them back.
        foreach (var source in _globalState.EmsSources)
        {
            var vm = new EmsSourceViewModel
            {
                Name = source.Name,
                ExportPath = source.ExportPath,
                TraderPath = source.TraderPath
            };
            vm.PropertyChanged += (s, e) => 
            {
                // Any path change revalidates every row, because a path typed into one row can
                // make another row's path a duplicate.
                if (e.PropertyName == nameof(EmsSourceViewModel.ExportPath) || 
                    e.PropertyName == nameof(EmsSourceViewModel.TraderPath))
                {
                    ValidatePaths();
                }
            };
            EmsSources.Add(vm);
        }
        
        // Runs once so the valid flags are correct before the user edits anything.
        ValidatePaths();

        // Only types that allow keep are listed; a null Id becomes 0, and a type with Enforce set
        // is shown but cannot be toggled.
        if (_globalState.PartsTypes != null)
        {
            foreach (var type in _globalState.PartsTypes.Where(p => p.AllowKeepType))
            {
                PartsTypes.Add(new PartsTypeViewModel
                {
                    Id = type.Id ?? 0,
                    Name = type.Name,
                    IsKeepType = type.KeepType,
                    IsEnabled = !type.Enforce
                });
            }
        }
        OnPropertyChanged(nameof(HasPartsTypes));
        OnPropertyChanged(nameof(HasApbMakes));
        OnPropertyChanged(nameof(HasPartsFilters));
    }

    /// <summary>
    /// Runs validation first, then the server updates, then local persistence; any validation
    /// failure returns early with nothing written.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        SaveError = string.Empty;
        // An empty PDF folder is accepted; otherwise it must be a fully qualified path that can be
        // both read and written, and it is normalized before it is stored.
        var pdfExport = CleanPath(PdfEmsExportPath);
        if (pdfExport.Length > 0 && (!Path.IsPathFullyQualified(pdfExport) ||
            !EmsPathAccess.CanReadDirectory(pdfExport) || !EmsPathAccess.CanWriteDirectory(pdfExport)))
        {
            SaveError = Loc.Get("ems_pdf_folder_invalid", "Choose an existing PDF to EMS folder with read and write access.");
            return;
        }
        if (pdfExport.Length > 0) pdfExport = EmsPathAccess.NormalizeDirectory(pdfExport);
        // Check for duplicates
        var pathCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in EmsSources)
        {
            if (!string.IsNullOrWhiteSpace(source.ExportPath))
            {
                var key = source.ExportPath.Trim().ToLowerInvariant();
                if (pathCounts.ContainsKey(key)) pathCounts[key]++; else pathCounts[key] = 1;
            }
            if (!string.IsNullOrWhiteSpace(source.TraderPath))
            {
                var key = source.TraderPath.Trim().ToLowerInvariant();
                if (pathCounts.ContainsKey(key)) pathCounts[key]++; else pathCounts[key] = 1;
            }
        }

        bool allExportsEmpty = true;
        bool allTradersEmpty = true;
        bool hasInvalidPaths = false;
        
        foreach (var source in EmsSources)
        {
            if (!string.IsNullOrWhiteSpace(source.ExportPath)) 
            {
                allExportsEmpty = false;
                if (!IsValidPath(source.ExportPath, true, pathCounts)) hasInvalidPaths = true;
            }
            if (!string.IsNullOrWhiteSpace(source.TraderPath)) 
            {
                allTradersEmpty = false;
                if (!IsValidPath(source.TraderPath, false, pathCounts)) hasInvalidPaths = true;
            }
        }
        
        // At least one export path or a PDF export folder is required.
        if (allExportsEmpty && pdfExport.Length == 0)
        {
            MessageBox.Show(Loc.Get("ms_export_paths_empty", "Export Paths cannot be all empty."), Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Trader paths are required only when some export path is set; with only a PDF folder they
        // may all be empty.
        if (allTradersEmpty && !allExportsEmpty)
        {
            MessageBox.Show(Loc.Get("ms_trader_paths_empty", "Trader Paths cannot be all empty."), Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (hasInvalidPaths)
        {
             MessageBox.Show(Loc.Get("ms_fix_invalid_paths", "Please fix invalid or duplicate paths."), Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Error);
             return;
        }

        // The server's selection, narrowed to the optional makes, is compared with the checked
        // rows, and the API is called only when they differ; for example server [Ford, BMW],
        // optional {BMW, Audi} and checked [Audi] gives {BMW} versus {Audi}, so the update runs
        // and the local list becomes [Ford, Audi].
        if (HasApbMakes)
        {
            try
            {
                // When the client info is unavailable, this throws into the catch below, which
                // shows SaveError and stops the save.
                var clientInfo = _globalState.ClientInfo as ClientV3 ?? throw new InvalidOperationException("Client information is unavailable.");
                var selectedMakes = ApbMakes.Where(make => make.IsSelected).Select(make => make.Name).ToList();
                var optionalMakes = ApbMakes.Select(make => make.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var serverOptionalMakes = (clientInfo.ApbMakes ?? new List<string>())
                    .Where(make => !string.IsNullOrWhiteSpace(make) && optionalMakes.Contains(make.Trim()))
                    .Select(make => make.Trim())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (!serverOptionalMakes.SetEquals(selectedMakes))
                {
                    await _apiService.UpdateApbOptionalMakesAsync(
                        _preferencesService.GetString("CLIENT", ""),
                        _preferencesService.GetString("STATION", ""),
                        _globalState.MachineId,
                        selectedMakes);

                    // The makes that are not optional are kept as they are, and the optional ones
                    // are replaced by the checked selection.
                    clientInfo.ApbMakes = (clientInfo.ApbMakes ?? new List<string>())
                        .Where(make => !string.IsNullOrWhiteSpace(make) && !optionalMakes.Contains(make.Trim()))
                        .Concat(selectedMakes)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Preferences] APB makes update failed: {ex.Message}");
                SaveError = Loc.Get("ms_apb_makes_save_failed", "Could not save APB makes. Please try again.");
                return;
            }
        }

        // Ids of the checked keep types, compared as a set with the server's keep types so that
        // the order does not matter.
        var selectedKeepTypes = PartsTypes.Where(p => p.IsKeepType).Select(p => p.Id).ToList();

        var serverKeepTypes = (_globalState.PartsTypes ?? new List<PartsType>())
            .Where(p => p.AllowKeepType && p.KeepType)
            .Select(p => p.Id ?? 0)
            .ToHashSet();

        if (PartsTypes.Count > 0 && !serverKeepTypes.SetEquals(selectedKeepTypes))
        {
            // The global parts types are updated before the API call and only for rows that can be
            // toggled; if the call fails, the failure is only logged and the local change stays.
            foreach (var pt in PartsTypes.Where(p => p.IsEnabled))
            {
                var globalType = _globalState.PartsTypes?.FirstOrDefault(p => p.Id == pt.Id);
                if (globalType != null) globalType.KeepType = pt.IsKeepType;
            }

            try 
            {
                var clientId = _preferencesService.GetString("CLIENT", "");
                var station = _preferencesService.GetString("STATION", "");
                var machineId = _globalState.MachineId;
                await _apiService.UpdatePartsPrefAsync(clientId, station, machineId, selectedKeepTypes);
            }
            catch (Exception ex) 
            { 
                Console.WriteLine($"[DEBUG] Parts pref update failed: {ex}"); 
            }
        }

        // Clamps before persisting: the day counts fall back to 1 if negative, the discount to 0,
        // and the threshold to 1 if zero or below.
        int safeRs = AutoDeleteEmsDays < 0 ? 1 : AutoDeleteEmsDays;
        int safeRt = AutoDeleteAdjDays < 0 ? 1 : AutoDeleteAdjDays;
        double safeDisc = OverwriteDiscount < 0 ? 0 : OverwriteDiscount;
        int safeThreshold = PriceThreshold <= 0 ? 1 : PriceThreshold;

        _preferencesService.SetBoolean("AUTO_PUSH", AutoPush);
        _preferencesService.SetBoolean("RUN_AS_AUTO_PUSH_SERVICE", RunAsAutoPushService);
        _preferencesService.SetBoolean("SHOW_STEALTH_CLOSE_NOTICE", ShowStealthCloseNotice);
        _preferencesService.SetString("AUTO_PUSH_NOTIFICATION_EMAILS", AutoPushNotificationEmails);
        _preferencesService.SetBoolean("SHOW_SYSTEM_NOTIFICATIONS", ShowSystemNotifications);
        _preferencesService.SetInt("AUTO_RS", safeRs);
        _preferencesService.SetInt("AUTO_RT", safeRt);
        _preferencesService.SetBoolean("MANUAL_TARGET", ManualTarget);
        _preferencesService.SetInt("LOAD_PERIOD", LoadPeriodIndex);
        _preferencesService.SetInt("LOAD_NUMBER", LoadNumberIndex);
        _preferencesService.SetString("OVERWRITE_DISCOUNT", safeDisc.ToString());
        _preferencesService.SetBoolean("APPLY_SHOP_DISCOUNT", ApplyShopDiscount);
        _preferencesService.SetBoolean("FIX_M_C", FixMToC);
        _preferencesService.SetBoolean("MUTE_INSURANCE", MuteInsurance);
        _preferencesService.SetBoolean("ENABLE_OEM_ONLY", EnableOemOnly);
        _preferencesService.SetBoolean("SHOW_EDITABLE_CELL_TOOLTIPS", ShowEditableCellTooltips);

        var cleanExportPaths = new List<string>();
        var cleanTraderPaths = new List<string>();
        bool emsPathChanged = false;
        
        // Rows are matched to global sources by Name, and a row with no match is skipped; any
        // difference in a cleaned path marks the EMS configuration as changed.
        foreach (var source in EmsSources)
        {
            var globalSource = _globalState.EmsSources.FirstOrDefault(x => x.Name == source.Name);
            if (globalSource != null)
            {
                var cleanExport = CleanPath(source.ExportPath);
                var cleanTrader = CleanPath(source.TraderPath);
                if (globalSource.ExportPath != cleanExport || globalSource.TraderPath != cleanTrader)
                {
                    emsPathChanged = true;
                }
                
                globalSource.ExportPath = cleanExport;
                globalSource.TraderPath = cleanTrader;
                _preferencesService.SetString(PreferenceKeys.ExportPath(source.Name), cleanExport);
                _preferencesService.SetString(PreferenceKeys.TraderPath(source.Name), cleanTrader);
                
                if (!string.IsNullOrWhiteSpace(cleanExport)) cleanExportPaths.Add(cleanExport);
                if (!string.IsNullOrWhiteSpace(cleanTrader)) cleanTraderPaths.Add(cleanTrader);
            }
        }

        // The server receives only the non-empty cleaned paths, and only when some path changed; a
        // failure is logged and the save continues.
        if (emsPathChanged)
        {
            try
            {
                var clientId = _preferencesService.GetString("CLIENT", "");
                var station = _preferencesService.GetString("STATION", "");
                var machineId = _globalState.MachineId;
                await _apiService.UpdateEmsFolderConfigAsync(clientId, station, machineId, cleanExportPaths, cleanTraderPaths);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Failed to update EMS folder config: {ex}");
            }
        }

        // The threshold is stored and sent only when it differs from the global value; the global
        // value is updated before the call, so a failed call still leaves it changed locally.
        if (_globalState.PriceThreshold != safeThreshold)
        {
            _globalState.PriceThreshold = safeThreshold;
            _preferencesService.SetInt("PRICE_THRESHOLD", safeThreshold);
            try
            {
                var clientId = _preferencesService.GetString("CLIENT", "");
                var station = _preferencesService.GetString("STATION", "");
                var machineId = _globalState.MachineId;
                await _apiService.SavePriceThresholdAsync(clientId, station, machineId, safeThreshold);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Failed to save price threshold: {ex}");
            }
        }
        
        _globalState.FixMtoC = FixMToC;
        _globalState.MuteInsurance = MuteInsurance;
        _globalState.EnableOemOnly = EnableOemOnly;
        _globalState.ApplyShopDiscount = ApplyShopDiscount;
        // The load indices reach the global state only when ExtendLoadingPeriod is on, although
        // the preferences above were written either way.
        if(_globalState.ExtendLoadingPeriod)
        {
            _globalState.LoadPeriod = LoadPeriodIndex;
            _globalState.LoadNumber = LoadNumberIndex;
        }
        // The global discount follows the switch: the clamped value when it is on, otherwise 0.
        if (ApplyShopDiscount)
        {
            _globalState.DefaultShopDiscount = safeDisc;
        }
        else
        {
            _globalState.DefaultShopDiscount = 0; 
        }
        // This is the normalized path from the check at the top, or empty when no folder is set.
        _preferencesService.SetString("PDF_EMS_EXPORT_PATH", pdfExport);
        _globalState.PdfEmsExportPath = pdfExport;
        
        CloseAction?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseAction?.Invoke(false);
    }

    /// <summary>
    /// Recounts the cleaned, lowercased paths over all rows, then sets each row's valid flags so
    /// the view can mark bad paths while the user edits.
    /// </summary>
    private void ValidatePaths()
    {
        var pathCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in EmsSources)
        {
            if (!string.IsNullOrWhiteSpace(source.ExportPath)) 
            {
                var key = EmsPathAccess.Clean(source.ExportPath).ToLowerInvariant();
                pathCounts[key] = pathCounts.GetValueOrDefault(key) + 1;
            }
            if (!string.IsNullOrWhiteSpace(source.TraderPath)) 
            {
                var key = EmsPathAccess.Clean(source.TraderPath).ToLowerInvariant();
                pathCounts[key] = pathCounts.GetValueOrDefault(key) + 1;
            }
        }

        foreach (var source in EmsSources)
        {
            source.IsExportPathValid = IsValidPath(source.ExportPath, true, pathCounts);
            source.IsTraderPathValid = IsValidPath(source.TraderPath, false, pathCounts);
            Console.WriteLine($"[DEBUG] EmsSource: {source.Name} - Export: '{source.ExportPath}' (Valid: {source.IsExportPathValid}) - Trader: '{source.TraderPath}' (Valid: {source.IsTraderPathValid})");
        }
    }

    /// <summary>
    /// Checks in order: an empty path is valid, the cleaned path must exist, it must appear only
    /// once in pathCounts, and then an export folder must be readable while a trader folder must be
    /// writable.
    /// </summary>
    private bool IsValidPath(string? path, bool isExport, Dictionary<string, int> pathCounts)
    {
        if (string.IsNullOrWhiteSpace(path)) return true; // Empty is valid 
        var cleanedPath = EmsPathAccess.Clean(path);
        if (!EmsPathAccess.DirectoryExists(cleanedPath, isExport ? "validate estimate path" : "validate trader path")) return false; // Must physically exist
        if (pathCounts.GetValueOrDefault(cleanedPath.ToLowerInvariant()) > 1)
        {
            EmsPathAccess.LogFailure("validate preference path", cleanedPath, $"Duplicate path configured {pathCounts[cleanedPath.ToLowerInvariant()]} times; IsExport={isExport}.", null);
            return false; 
        }
        return isExport ? EmsPathAccess.CanReadDirectory(cleanedPath) : EmsPathAccess.CanWriteDirectory(cleanedPath);
    }

    private static string CleanPath(string? s) => EmsPathAccess.Clean(s);

    /// <summary>
    /// Generated hook for ApplyShopDiscount: switching off sets the discount to 0, and switching on
    /// replaces any typed value with ServerShopDiscount.
    /// </summary>
    partial void OnApplyShopDiscountChanged(bool value)
    {
        if (!value)
        {
            OverwriteDiscount = 0;
            return;
        }
        // Default to server value when switching on
        OverwriteDiscount = _globalState.ServerShopDiscount;
    }
}
