/*
 * Drives the adjustment window for one estimate: it loads its line items, checks the shop with the
 * server, searches for alternative prices and pushes the result. LoadEstimationAsync fills a
 * private list of cloned original items. RebuildDisplayItems derives the visible LineItems from
 * that list, the manual overrides, the SupplementOnly flag and any parts match, so every rebuild
 * drops prices added by Apply. Apply swaps in server-priced rows and sets IsApplied, Push needs
 * that state and sets IsPushed, and the Can* properties follow those two flags plus shop
 * authorization. Cancel, RestoreAll, supplement toggling, PDF import and inventory issues can
 * rebuild from the originals and then clear IsApplied.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.Views;

namespace ZenbeVo.Desktop.ViewModels;

public partial class AdjustmentViewModel : ObservableObject
{
    /// <summary>
    /// Floor for how long each progress phase of Apply stays on screen, enforced by
    /// WaitForMinimumProgressPeriodAsync.
    /// </summary>
    private static readonly TimeSpan MinimumApplyProgressPeriod = TimeSpan.FromSeconds(2);

    private readonly IZenbeVoApiService _apiService;
    private readonly IPreferencesService _preferencesService;
    private readonly IHardwareInfoService _hardwareInfoService;
    private readonly IGlobalState _globalState;
    private readonly IEmsFileService _emsFileService;
    private readonly IAdjustmentLineItemRules _lineItemRules;
    private readonly IAdjustmentPushService _pushService;
    private readonly IPartsMatchState _partsMatchState;
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Clones of the loaded items with OriginalQty set to the loaded Qty; every rebuild starts from
    /// these, and PDF import may patch their description and part number.
    /// </summary>
    private readonly List<LineItemModel> _originalItems = [];
    /// <summary>
    /// Action chosen by hand for each line number, recorded by HandleManualActionChanged and fed
    /// into each rebuild; only a reload or RestoreAll clears it.
    /// </summary>
    private readonly Dictionary<int, ProcessType> _manualOverrides = [];
    /// <summary>
    /// Total displayed quantity per matched part id, recomputed on each rebuild and handed to the
    /// inventory window.
    /// </summary>
    private readonly Dictionary<long, int> _filePartsCount = [];
    /// <summary>
    /// Result of the parts search for this estimate, either found in the shared parts-match state
    /// or collected from the server; null when no match is known.
    /// </summary>
    private EmsPartsMatchDto? _partsMatch;
    private string _emsFullPath = string.Empty;
    /// <summary>
    /// Set once a parts match exists or the full upload succeeded; PDF import refuses to run while
    /// it is false.
    /// </summary>
    private bool _estimateUploaded;
    /// <summary>
    /// Only set through SetShopAuthorized so that CanApply and CanPush are re-evaluated with it.
    /// </summary>
    private bool _isShopAuthorized;

    [ObservableProperty]
    public partial Estimation Estimation { get; set; } = new();

    /// <summary>
    /// Changing RoId also refreshes its background brush, which flags an empty value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoIdBackgroundBrush))]
    public partial string RoId { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstimateIdBackgroundBrush))]
    public partial string EstimateId { get; set; } = string.Empty;

    /// <summary>
    /// IsApplied feeds several derived flags, so each of them is announced whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyPropertyChangedFor(nameof(CanPush))]
    [NotifyPropertyChangedFor(nameof(HasUnpushedChanges))]
    [NotifyPropertyChangedFor(nameof(IsTypeColumnReadOnly))]
    public partial bool IsApplied { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyPropertyChangedFor(nameof(CanPush))]
    [NotifyPropertyChangedFor(nameof(HasUnpushedChanges))]
    public partial bool IsPushed { get; set; }

    [ObservableProperty]
    public partial double ShopDiscount { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<LineItemModel> LineItems { get; set; } = [];

    [ObservableProperty]
    public partial LineItemModel? SelectedLineItem { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string ProgressMessage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool SupplementOnly { get; set; }

    [ObservableProperty]
    public partial string LoadMessage { get; set; } = string.Empty;

    /// <summary>
    /// Optional callback the host supplies; it is awaited after a successful push so the estimate
    /// list can reload.
    /// </summary>
    public Func<Task>? RefreshEstimationsAsync { get; set; }
    /// <summary>
    /// Blank or whitespace-only values get the tinted brush, anything else gets white.
    /// </summary>
    public string RoIdBackgroundBrush => string.IsNullOrWhiteSpace(RoId) ? "#FEE2E2" : "#FFFFFF";
    public string EstimateIdBackgroundBrush => string.IsNullOrWhiteSpace(EstimateId) ? "#FEE2E2" : "#FFFFFF";
    public bool IsReadOnly => Estimation.IsAdjusted;
    public bool CanIncludeAll => !IsReadOnly && _globalState.AllowIncludeAll;
    public bool IsOemOnlyVisible => _globalState.EnableOemOnly;
    /// <summary>
    /// Apply is possible only for an authorized shop, an estimate not yet adjusted, and while no
    /// applied prices are on screen.
    /// </summary>
    public bool CanApply => _isShopAuthorized && !IsReadOnly && !IsApplied;
    public bool CanCancel => !IsReadOnly && IsApplied && !IsPushed;
    /// <summary>
    /// Push requires applied prices that have not been pushed yet, on top of the same authorization
    /// and read-only checks as Apply.
    /// </summary>
    public bool CanPush => _isShopAuthorized && !IsReadOnly && IsApplied && !IsPushed;
    public bool HasUnpushedChanges => CanCancel;
    /// <summary>
    /// The Type column can be edited only after Apply and never on an adjusted estimate.
    /// </summary>
    public bool IsTypeColumnReadOnly => IsReadOnly || !IsApplied;
    /// <summary>
    /// Read once from preferences in the constructor, defaulting to true; later preference changes
    /// do not reach an existing instance.
    /// </summary>
    public bool ShowEditableCellTooltips { get; }

    /// <summary>
    /// Builds a new list on every read, so it reflects the current global parts types minus
    /// excluded ones.
    /// </summary>
    public IReadOnlyList<PartsType> ConfiguredPartTypes =>
        _globalState.PartsTypes.Where(type => !type.Excluded).ToList();

    public enum AdjustmentFocusTarget
    {
        RoId,
        EstimateId,
        ShopDiscount,
    }

    /// <summary>
    /// The service provider is optional; without it the trespass dialog and the inventory match
    /// window cannot be opened, and those paths return early.
    /// </summary>
    public AdjustmentViewModel(
        IZenbeVoApiService apiService,
        IPreferencesService preferencesService,
        IHardwareInfoService hardwareInfoService,
        IGlobalState globalState,
        IEmsFileService emsFileService,
        IAdjustmentLineItemRules lineItemRules,
        IAdjustmentPushService pushService,
        IPartsMatchState partsMatchState,
        IServiceProvider? serviceProvider = null)
    {
        _apiService = apiService;
        _preferencesService = preferencesService;
        _hardwareInfoService = hardwareInfoService;
        _globalState = globalState;
        _emsFileService = emsFileService;
        _lineItemRules = lineItemRules;
        _pushService = pushService;
        _partsMatchState = partsMatchState;
        _serviceProvider = serviceProvider;
        ShowEditableCellTooltips = _preferencesService.GetBoolean("SHOW_EDITABLE_CELL_TOOLTIPS", true);
        ProgressMessage = Loc.Get("lb_working", "Working...");
    }

    public event EventHandler? CloseRequested;
    public event EventHandler<AdjustmentFocusTarget>? FocusRequested;

    /// <summary>
    /// Fire-and-forget wrapper for callers that cannot await; the returned task is discarded, so
    /// the caller does not wait for the load to finish.
    /// </summary>
    public void LoadEstimation(Estimation estimation)
    {
        _ = LoadEstimationAsync(estimation);
    }

    /// <summary>
    /// Resets all per-estimate state, loads the items, has the server check the shop, and only for
    /// an authorized shop keeps the items and starts the parts search and full upload.
    /// Authorization is cleared first so Apply and Push stay disabled for the whole load.
    /// </summary>
    public async Task LoadEstimationAsync(Estimation estimation)
    {
        SetShopAuthorized(false);
        Estimation = estimation;
        RoId = estimation.RoId ?? string.Empty;
        // The shown estimate id prefers NewFileId, then EstimateId, then FileId, then empty; for
        // example, blank NewFileId, blank EstimateId and FileId "A1" show "A1".
        EstimateId = string.IsNullOrWhiteSpace(estimation.NewFileId)
            ? string.IsNullOrWhiteSpace(estimation.EstimateId) ? estimation.FileId ?? string.Empty : estimation.EstimateId
            : estimation.NewFileId;
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanIncludeAll));
        OnPropertyChanged(nameof(IsOemOnlyVisible));
        OnPropertyChanged(nameof(IsTypeColumnReadOnly));
        // An estimate that is already adjusted opens as both applied and pushed, which disables
        // Apply, Cancel and Push.
        IsApplied = estimation.IsAdjusted;
        IsPushed = estimation.IsAdjusted;

        var applyExistingDiscount = _preferencesService.GetBoolean("APPLY_SHOP_DISCOUNT", true);
        if (applyExistingDiscount)
        {
            // A parsable OVERWRITE_DISCOUNT wins, for example "15" gives 15; a blank or unparsable
            // value falls back to the global default discount.
            ShopDiscount = double.TryParse(_preferencesService.GetString("OVERWRITE_DISCOUNT", ""), out var overwriteDiscount)
                ? overwriteDiscount
                : _globalState.DefaultShopDiscount;
        }
        else
        {
            ShopDiscount = 0;
        }

        IsLoading = true;
        LoadMessage = string.Empty;
        // Clearing these before the awaits keeps a reload, such as the one from ResetAsync, from
        // carrying over overrides, counts or a match from the previous load.
        _originalItems.Clear();
        _manualOverrides.Clear();
        _filePartsCount.Clear();
        _partsMatch = null;
        _estimateUploaded = false;

        try
        {
            var loadResult = await _emsFileService.LoadLineItemsAsync(estimation);
            // A load error leaves the item list empty and shop authorization off; the finally
            // block still clears IsLoading.
            if (!string.IsNullOrWhiteSpace(loadResult.ErrorMessage))
            {
                SetShopAuthorized(false);
                LoadMessage = loadResult.ErrorMessage;
                return;
            }

            // The loaded file may carry header values missing from the estimate record, so they
            // are copied in before the shop audit.
            ApplyLateHeaderValues(estimation, loadResult);

            var auditResult = await _apiService.SaveAd2AuditAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                loadResult.Ad2Audit);
            var shopAuthorized = auditResult.Outcome == Ad2AuditOutcome.Success;
            // Forbidden starts the trespass flow: if it is not resolved the window asks to close,
            // otherwise the shop counts as authorized. Any other non-success outcome only shows
            // the connection message and keeps the items out.
            if (auditResult.Outcome == Ad2AuditOutcome.Forbidden)
            {
                // The company name is preferred as the shop name; the first address line stands in
                // when it is blank.
                var shopName = !string.IsNullOrWhiteSpace(loadResult.Ad2Audit.RfCoNm)
                    ? loadResult.Ad2Audit.RfCoNm
                    : loadResult.Ad2Audit.RfAddr1;
                if (!await ResolveTrespassAsync(shopName, loadResult.Ad2Audit.RfAddr1))
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                shopAuthorized = true;
            }
            else if (!shopAuthorized)
            {
                LoadMessage = Loc.Get("ms_network_error", "Connection to server failed, please check internet connection.");
            }

            if (shopAuthorized)
            {
                SetShopAuthorized(true);
                // Each clone keeps its loaded Qty as OriginalQty, which the ordered-quantity
                // checks later use as the base amount.
                _originalItems.AddRange(loadResult.Items.Select(item =>
                {
                    var clone = item.Clone();
                    clone.OriginalQty = clone.Qty;
                    return clone;
                }));
                _partsMatch = FindPartsMatch(loadResult.EmsFullPath);
                _emsFullPath = loadResult.EmsFullPath;
                _estimateUploaded = _partsMatch is not null;
            }

            // Runs in every path that gets here, so an unauthorized shop still gets a rebuild,
            // from an empty original list.
            RebuildDisplayItems();
            RequestInitialFocus();
            if (shopAuthorized)
            {
                // Awaited while IsLoading is still true, so the busy state lasts through the parts
                // search and upload.
                await RunPostLoadPartsAndUploadAsync(estimation, loadResult);
            }
        }
        catch (Exception ex)
        {
            SetShopAuthorized(false);
            LineItems.Clear();
            LoadMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Raises CanApply and CanPush because both read the private flag, which the generated property
    /// notifications do not cover.
    /// </summary>
    private void SetShopAuthorized(bool authorized)
    {
        _isShopAuthorized = authorized;
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanPush));
    }

    /// <summary>
    /// Only an empty RO number asks the view to focus that field; otherwise focus is left alone.
    /// </summary>
    private void RequestInitialFocus()
    {
        if (string.IsNullOrWhiteSpace(RoId))
        {
            FocusRequested?.Invoke(this, AdjustmentFocusTarget.RoId);
        }
    }

    /// <summary>
    /// Collects a parts match only when some original item has code PAA or PAN, in any case, then
    /// attempts the full upload regardless. A new match is stored in the shared state under the EMS
    /// path, so a later load of the same file can find it without searching again.
    /// </summary>
    private async Task RunPostLoadPartsAndUploadAsync(Estimation estimation, AdjustmentLoadResult loadResult)
    {
        if (_originalItems.Any(item =>
                item.PartsTypeCode.Equals("PAA", StringComparison.OrdinalIgnoreCase) ||
                item.PartsTypeCode.Equals("PAN", StringComparison.OrdinalIgnoreCase)))
        {
            var collected = await TryCollectPartsMatchAsync(estimation, loadResult);
            if (collected is not null)
            {
                _partsMatch = collected;
                _partsMatchState.Store(loadResult.EmsFullPath, collected);
                _estimateUploaded = true;
                RebuildDisplayItems();
            }
        }

        // An upload failure is only written to the console; _estimateUploaded then keeps whatever
        // value the parts steps gave it.
        try
        {
            var fullUpload = await BuildFullUploadAsync(estimation);
            if (fullUpload is not null)
            {
                await _apiService.FullUploadAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, fullUpload);
                _estimateUploaded = true;
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AdjustmentViewModel] Full upload failed: {ex.Message}");
        }
    }

    private async Task<EmsInfo?> BuildFullUploadAsync(Estimation estimation)
    {
        try
        {
            var payload = await _emsFileService.BuildScheduledPayloadAsync(estimation);
            // Returns null when there is no payload, or its VIN or file id is blank, or it has no
            // line items; the first check short-circuits, so the later ones never see a null
            // payload.
            return string.IsNullOrWhiteSpace(payload?.FullUpload.Vin) ||
                   string.IsNullOrWhiteSpace(payload.FullUpload.FileId) ||
                   payload.FullUpload.LineItems.Count == 0
                ? null
                : payload.FullUpload;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AdjustmentViewModel] Full upload payload failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A line counts as PAN if its code or type name is PAN directly, or if its type name matches
    /// the description or type of a configured parts type whose type is PAN. LastOrDefault makes
    /// the last matching configured entry decide when several match.
    /// </summary>
    private bool IsPanItem(LineItemModel item)
    {
        if (item.PartsTypeCode.Equals("PAN", StringComparison.OrdinalIgnoreCase) ||
            item.PartsTypeName.Equals("PAN", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var mappedType = _globalState.PartsTypes.LastOrDefault(type =>
            string.Equals(type.Desc, item.PartsTypeName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(type.Type, item.PartsTypeName, StringComparison.OrdinalIgnoreCase));

        return mappedType?.Type.Equals("PAN", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Returns true without a dialog when the server reports a pending registration or an exemption
    /// for the shop. Otherwise it shows the trespass request dialog modally and returns whether it
    /// closed with a true result; with no service provider there is no dialog and the result is
    /// false.
    /// </summary>
    private async Task<bool> ResolveTrespassAsync(string? shopName, string? shopAddress)
    {
        var status = await _apiService.GetTrespassPendingAsync(
            _globalState.ClientId,
            _globalState.Workstation,
            _globalState.MachineId,
            shopName);
        if (status?.PendingRegister == true || status?.ExemptionForShop == true)
        {
            return true;
        }

        if (_serviceProvider is null)
        {
            return false;
        }

        var window = _serviceProvider.GetRequiredService<TrespassRequestWindow>();
        var viewModel = _serviceProvider.GetRequiredService<TrespassRequestViewModel>();
        viewModel.Initialize(shopName, shopAddress);
        await viewModel.LoadLocationOptionsAsync();
        window.DataContext = viewModel;
        WindowBoundsManager.Bind(window, _preferencesService);
        // The dialog is owned by the first visible adjustment window so it stays on top of it; if
        // none is visible it opens unowned.
        if (Application.Current?.Windows.OfType<AdjustmentWindow>().FirstOrDefault(item => item.IsVisible) is { } owner)
        {
            window.Owner = owner;
        }

        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Only non-blank values overwrite the estimate, so the loaded file never erases data the
    /// record already holds.
    /// </summary>
    private void ApplyLateHeaderValues(Estimation estimation, AdjustmentLoadResult loadResult)
    {
        if (!string.IsNullOrWhiteSpace(loadResult.ShopName))
        {
            estimation.ShopName = loadResult.ShopName;
        }

        if (!string.IsNullOrWhiteSpace(loadResult.RoId))
        {
            estimation.RoId = loadResult.RoId;
            RoId = loadResult.RoId;
        }

        if (!string.IsNullOrWhiteSpace(loadResult.EstimateId))
        {
            estimation.EstimateId = loadResult.EstimateId;
            // A NewFileId set by an earlier Apply or Push still wins over the file's estimate id
            // for display.
            EstimateId = !string.IsNullOrWhiteSpace(estimation.NewFileId) ? estimation.NewFileId : loadResult.EstimateId;
        }

        if (!string.IsNullOrWhiteSpace(loadResult.FileId))
        {
            estimation.FileId = loadResult.FileId;
        }

        // The fields changed belong to the same Estimation instance, so the property setter never
        // fires and the change has to be announced by hand.
        OnPropertyChanged(nameof(Estimation));
    }

    private EmsPartsMatchDto? FindPartsMatch(string emsFullPath)
    {
        return _partsMatchState.Find(emsFullPath);
    }

    private async Task<EmsPartsMatchDto?> TryCollectPartsMatchAsync(Estimation estimation, AdjustmentLoadResult loadResult)
    {
        // The request is built from the current originals, so PDF import can call this again after
        // patching part numbers.
        var request = AdjustmentPartsRequest.Create(estimation, loadResult, _originalItems);
        try
        {
            // A server error is logged and turned into null, so callers keep their previous match.
            return await _apiService.CollectPartsAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                request);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AdjustmentViewModel] Parts search failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Replaces LineItems with rows built by the line-item rules from the originals, carrying over
    /// the remaining quantity of included rows that already have ordered quantities. Two such rows
    /// sharing a line number would make ToDictionary throw.
    /// </summary>
    private void RebuildDisplayItems()
    {
        var preservedRemainingQuantities = LineItems
            .Where(item => item.HasOrderedQuantity && item.Action == ProcessType.Include)
            .ToDictionary(item => item.LineNum, item => item.Qty);
        var displayItems = _lineItemRules.BuildDisplayItems(
            _originalItems,
            SupplementOnly,
            _manualOverrides,
            _partsMatch,
            preservedRemainingQuantities);

        LineItems.Clear();
        foreach (var item in displayItems)
        {
            // Rows that arrive without a positive original quantity use their current Qty as the
            // base for ordered-quantity math.
            if (item.OriginalQty <= 0)
            {
                item.OriginalQty = item.Qty;
            }
            // Each new row needs both callbacks re-attached, or manual choices and the
            // already-ordered warning stop working for it.
            item.ManualActionChanged = HandleManualActionChanged;
            item.ActionChanging = HandleActionChanging;
            LineItems.Add(item);
        }
        OnPropertyChanged(nameof(HasAnyPartsSources));
        RefreshFilePartsCount();
    }

    public bool HasAnyPartsSources => LineItems.Any(item => item.HasPartsSources);

    /// <summary>
    /// Warns, without blocking the change, when a line is switched to Include although everything
    /// has been ordered. With OriginalQty 0, Qty 0 and 2 ordered, the base is 0 + 2 = 2 and 2 ≥ 2
    /// shows the warning; with OriginalQty 4 and 2 ordered it stays silent.
    /// </summary>
    private void HandleActionChanging(LineItemModel item, ProcessType newAction)
    {
        if (newAction != ProcessType.Include || !item.HasOrderedQuantity)
        {
            return;
        }

        // A missing original quantity is rebuilt as remaining plus ordered.
        var original = item.OriginalQty > 0 ? item.OriginalQty : item.Qty + item.OrderedQuantity;
        if (item.OrderedQuantity < original)
        {
            return;
        }

        ShowMessage(
            Loc.Get("ms_part_already_ordered", $"Warning: You have already ordered all of this item (Ordered: {item.OrderedQuantity}, Original: {original})."),
            Loc.Get("tt_warning", "***  WARNING ***"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Applies a quantity chosen for a line that has ordered quantities and records the sum in the
    /// display text. With original 4 and 1 ordered the maximum is 3: choosing 2 sets Qty 2 and
    /// shows "4 - 1 = 2"; choosing 5 shows a warning and is still applied.
    /// </summary>
    public void NotifyQuantitySelection(LineItemModel item, int selectedQuantity)
    {
        if (!item.HasOrderedQuantity)
        {
            return;
        }

        var original = item.OriginalQty > 0 ? item.OriginalQty : item.Qty + item.OrderedQuantity;
        // Math.Max keeps the limit at zero when more has been ordered than the original quantity.
        var maximum = Math.Max(0, original - item.OrderedQuantity);
        if (selectedQuantity <= maximum)
        {
            item.Qty = selectedQuantity;
            item.CustomQtyDisplay = $"{original} - {item.OrderedQuantity} = {selectedQuantity}";
            return;
        }

        ShowMessage(Loc.Get("ms_part_already_ordered", $"Warning: You have already ordered some of this item (Ordered: {item.OrderedQuantity}, Original: {original}, Remaining orderable: {maximum})."),
            Loc.Get("tt_warning", "***  WARNING ***"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        item.Qty = selectedQuantity;
        item.CustomQtyDisplay = $"{original} - {item.OrderedQuantity} = {selectedQuantity}";
    }

    private void RefreshFilePartsCount()
    {
        _filePartsCount.Clear();
        if (_partsMatch is null)
        {
            return;
        }

        foreach (var item in LineItems)
        {
            if (_partsMatch.Parts.TryGetValue(item.LineNum, out var match))
            {
                var matchKey = match.MatchResult.FirstOrDefault()?.PnId ?? match.VendorParts.FirstOrDefault()?.PnId;
                if (matchKey.HasValue)
                {
                    _filePartsCount[matchKey.Value] = _filePartsCount.GetValueOrDefault(matchKey.Value) + item.Qty;
                }
            }
        }
    }

    /// <summary>
    /// Keyed by line number, so a later choice for the same line replaces the earlier one.
    /// </summary>
    private void HandleManualActionChanged(LineItemModel item)
    {
        _manualOverrides[item.LineNum] = item.Action;
    }

    [RelayCommand]
    private void IncludeAll()
    {
        if (!CanIncludeAll)
        {
            return;
        }

        // When the warning is enabled, anything other than an explicit Yes stops the command; No
        // is the default button.
        if (_globalState.IncludeAllShowWarning &&
            !ConfirmWithCancelDefault(Loc.Get("ms_include_all_warning", "Include all items may disqualify you from receiving price matching discount from certain dealerships."), Loc.Get("tt_confirmation", "Confirmation")))
        {
            return;
        }

        // The estimate's make is passed on, so the rules can take the make into account when
        // choosing each row's action.
        _lineItemRules.ApplyIncludeAll(LineItems, Estimation.Make);
    }

    [RelayCommand]
    private void NotToChangeAll()
    {
        // Lines marked Not_To_Order keep that action; every other line becomes Not_To_Change.
        foreach (var item in LineItems)
        {
            if (item.Action != ProcessType.Not_To_Order)
            {
                item.Action = ProcessType.Not_To_Change;
            }
        }
    }

    [RelayCommand]
    private void NotToOrderAll()
    {
        foreach (var item in LineItems)
        {
            item.Action = ProcessType.Not_To_Order;
        }
    }

    [RelayCommand]
    private void OemOnly()
    {
        // Does nothing on an adjusted estimate or when the OEM-only option is disabled globally.
        if (IsReadOnly || !IsOemOnlyVisible)
        {
            return;
        }

        foreach (var item in LineItems)
        {
            // Only lines recognized by IsPanItem keep their action; all others are set to
            // Not_To_Order.
            if (!IsPanItem(item))
            {
                item.Action = ProcessType.Not_To_Order;
            }
        }
    }

    [RelayCommand]
    private void RestoreAll()
    {
        // Overrides are cleared first so the rebuild, from either path, shows the rule-based
        // actions again. When SupplementOnly is on, switching it off triggers its change handler,
        // which rebuilds and clears IsApplied, so returning avoids a second rebuild.
        _manualOverrides.Clear();
        if (SupplementOnly)
        {
            SupplementOnly = false;
            return;
        }

        RebuildDisplayItems();
        // The rebuild drops applied prices, so Apply has to run again.
        IsApplied = false;
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        // Only an adjusted, read-only estimate can be reset.
        if (!IsReadOnly)
        {
            return;
        }

        // The flag is cleared before the reload, so the reload opens the estimate as neither
        // applied nor pushed.
        Estimation.IsAdjusted = false;
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanIncludeAll));
        OnPropertyChanged(nameof(IsTypeColumnReadOnly));
        await LoadEstimationAsync(Estimation);
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Validation runs only after CanApply passes, so its messages and focus requests appear
        // only when Apply is possible.
        if (!CanApply || !ValidateEditableHeader())
        {
            return;
        }

        // The trimmed header values are stored on the estimate before the request, so a failed
        // Apply still keeps them.
        Estimation.NewRoId = RoId.Trim();
        Estimation.NewFileId = EstimateId.Trim();
        ProgressMessage = Loc.Get("ms_search_apply", "Searching for alternative prices...");
        IsLoading = true;
        // Timestamps mark the start of each progress phase; applyPeriodStarted stays null until
        // the second phase begins.
        var searchPeriodStarted = Stopwatch.GetTimestamp();
        long? applyPeriodStarted = null;
        try
        {
            // The rows are copied before the call, so the merge later pairs the server result with
            // exactly the list that was sent.
            var snapshot = LineItems.ToList();
            AdjustmentApplyResponse? result = null;
            Exception? requestException = null;
            try
            {
                result = await _apiService.ApplyAdjustmentAsync(
                    _globalState.ClientId,
                    _globalState.Workstation,
                    _globalState.MachineId,
                    snapshot,
                    ShopDiscount,
                    _partsMatch,
                    Estimation.Make);
            }
            catch (Exception ex)
            {
                requestException = ex;
            }

            // The search message stays up for at least the minimum period, even when the request
            // fails quickly.
            await WaitForMinimumProgressPeriodAsync(searchPeriodStarted);

            if (requestException is not null)
            {
                var message = Loc.Format("ms_apply_failed_detail", "Could not apply prices: {0}", requestException.Message);
                LoadMessage = message;
                ShowMessage(message, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (result is null || !result.Success)
            {
                var message = string.IsNullOrWhiteSpace(result?.ErrorMessage) ? Loc.Get("ms_apply_failed", "Could not apply prices.") : result.ErrorMessage;
                LoadMessage = message;
                ShowMessage(message, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProgressMessage = Loc.Get("ms_final_word_apply", "Applying shop discount ...");
            applyPeriodStarted = Stopwatch.GetTimestamp();
            // Yielding lets the UI render the new progress message before the rows are replaced.
            await Task.Yield();

            LineItems.Clear();
            foreach (var item in AdjustmentApplyMapper.Merge(snapshot, result))
            {
                item.ManualActionChanged = HandleManualActionChanged;
                item.ActionChanging = HandleActionChanging;
                LineItems.Add(item);
            }
            OnPropertyChanged(nameof(HasAnyPartsSources));
            LoadMessage = string.Empty;
            IsApplied = true;
            OnPropertyChanged(nameof(IsTypeColumnReadOnly));
            // Clearing applyPeriodStarted afterwards keeps the finally block from waiting a second
            // time; if the merge or anything before this throws, the finally still holds the apply
            // message up to the minimum.
            await WaitForMinimumProgressPeriodAsync(applyPeriodStarted.Value);
            applyPeriodStarted = null;
            // With AUTO_PUSH set, the push starts right away; IsApplied is already true here, so
            // its CanPush check can pass.
            if (_preferencesService.GetBoolean("AUTO_PUSH", false))
            {
                ProgressMessage = Loc.Get("lb_working", "Working...");
                await PushAsync();
            }
        }
        finally
        {
            if (applyPeriodStarted.HasValue)
            {
                await WaitForMinimumProgressPeriodAsync(applyPeriodStarted.Value);
            }

            IsLoading = false;
            ProgressMessage = Loc.Get("lb_working", "Working...");
        }
    }

    /// <summary>
    /// Waits out whatever is left of the minimum period since the given timestamp: started 0.5
    /// seconds ago gives a 1.5 second delay, and 3 seconds ago gives none.
    /// </summary>
    private static async Task WaitForMinimumProgressPeriodAsync(long startedTimestamp)
    {
        var remaining = MinimumApplyProgressPeriod - Stopwatch.GetElapsedTime(startedTimestamp);
        if (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only unpushed applied prices can be cancelled.
        if (!CanCancel)
        {
            return;
        }

        // Rebuilding from the originals discards the applied prices, while manual overrides are
        // kept.
        RebuildDisplayItems();
        IsApplied = false;
        OnPropertyChanged(nameof(IsTypeColumnReadOnly));
        LoadMessage = string.Empty;
    }

    [RelayCommand]
    private async Task PushAsync()
    {
        if (!CanPush || !ValidateEditableHeader())
        {
            return;
        }

        Estimation.NewRoId = RoId.Trim();
        Estimation.NewFileId = EstimateId.Trim();
        // A negative amount after discount on any included line blocks the push and names the
        // first such line.
        var negativePart = LineItems.FirstOrDefault(item => item.Action == ProcessType.Include && item.AmtAfterDisc < 0);
        if (negativePart is not null)
        {
            LoadMessage = Loc.Format("ms_negative_adjusted", "Cannot push a negative adjusted amount for line #{0}.", negativePart.LineNum);
            ShowMessage(LoadMessage, Loc.Get("tt_push", "Push"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Included lines with a zero or negative amount need explicit confirmation, with No as the
        // default.
        var hasZeroPriceItem = LineItems.Any(item => item.Action == ProcessType.Include && item.Amount <= 0);
        if (hasZeroPriceItem &&
            !ConfirmWithCancelDefault(Loc.Get("ms_0_warning", "Found parts with 0 price, do you want to continue?"), Loc.Get("tt_warning", "***  WARNING ***")))
        {
            return;
        }

        // Null means a configured trader folder exists and no target list is passed; an empty list
        // means there is nowhere to push, so the push stops.
        var targets = ResolveManualTraderTargets();
        if (targets is not null && targets.Count == 0)
        {
            LoadMessage = Loc.Get("ms_target_empty", "Trader path is not defined");
            return;
        }

        IsLoading = true;
        LoadMessage = string.Empty;
        try
        {
            var pushResult = await _pushService.PushAsync(
                Estimation,
                [.. LineItems],
                RoId.Trim(),
                EstimateId.Trim(),
                targets);
            // A failed push leaves IsPushed false and shows the service's error message.
            if (!pushResult.Success)
            {
                LoadMessage = pushResult.ErrorMessage;
                return;
            }

            IsPushed = true;
            // These are raised by hand because the push may change the estimate in ways the
            // IsPushed notifications alone do not cover.
            OnPropertyChanged(nameof(IsReadOnly));
            OnPropertyChanged(nameof(CanIncludeAll));
            OnPropertyChanged(nameof(CanApply));
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanPush));
            OnPropertyChanged(nameof(IsTypeColumnReadOnly));
            // First throws when no estimate source has the estimation's source name; that
            // exception lands in the catch below.
            await _apiService.AuditAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, "PUSH", Path.Combine(_globalState.GetEstimateSources().First(source => source.Name == Estimation.Source).ExportPath, Estimation.FileName));
            if (RefreshEstimationsAsync is not null)
            {
                await RefreshEstimationsAsync();
            }
        }
        catch (Exception ex)
        {
            // Every exception thrown inside the try ends here with this message, including one
            // from the push call itself.
            LoadMessage = Loc.Format("ms_error_prefix", "The EMS files were pushed, but final refresh/audit failed: {0}", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Uploads a PDF of the estimate, copies the parsed descriptions and part numbers onto matching
    /// lines, and then searches for parts again. It does nothing for a blank or missing path and
    /// refuses to run until the estimate has been uploaded.
    /// </summary>
    public async Task ImportEstimatePdfAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        if (!_estimateUploaded)
        {
            LoadMessage = Loc.Get("ms_file_expired", "The session has expired, please close this windows and reload the estimate.");
            ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        IsLoading = true;
        try
        {
            var pdfBytes = await File.ReadAllBytesAsync(filePath);
            var pdfData = await _apiService.UploadEmsPdfAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                Path.GetFileName(filePath),
                pdfBytes);
            // An empty result is treated the same as an expired session.
            if (pdfData.Count == 0)
            {
                LoadMessage = Loc.Get("ms_file_expired", "The session has expired, please close this windows and reload the estimate.");
                ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            foreach (var item in LineItems)
            {
                if (!pdfData.TryGetValue(item.LineNum, out var parsed))
                {
                    continue;
                }
                // Read before the overwrite below, so the check sees the part number the row had
                // before import.
                var partsNumberStillBlank = item.PartsNum.Equals("ORDER FROM DEALER", StringComparison.OrdinalIgnoreCase);
                item.Description = parsed.Description;
                item.PartsNum = parsed.PartNumber;

                var original = _originalItems.FirstOrDefault(candidate => candidate.LineNum == item.LineNum);
                // The original copy is updated only when the row or the original still had the
                // ORDER FROM DEALER placeholder, so a real part number stays in the originals.
                if (original is not null && (partsNumberStillBlank || original.PartsNum.Equals("ORDER FROM DEALER", StringComparison.OrdinalIgnoreCase)))
                {
                    original.Description = parsed.Description;
                    original.PartsNum = parsed.PartNumber;
                }
            }

            // A minimal load result carrying only the EMS path and shop name is enough for the
            // parts request.
            var searchResult = new AdjustmentLoadResult { EmsFullPath = _emsFullPath, ShopName = Estimation.ShopName ?? string.Empty };
            var collected = await TryCollectPartsMatchAsync(Estimation, searchResult);
            if (collected is not null)
            {
                _partsMatch = collected;
                // The match is stored in the shared state only when the path is known, since the
                // path is its key.
                if (!string.IsNullOrWhiteSpace(_emsFullPath))
                {
                    _partsMatchState.Store(_emsFullPath, collected);
                }
                RebuildDisplayItems();
                // The rebuild starts again from the original items, so applied prices are gone and
                // Apply has to run again, as after Cancel.
                IsApplied = false;
            }

            LoadMessage = string.Empty;
        }
        catch (Exception ex)
        {
            LoadMessage = Loc.Get("ms_error_processing_pdf", "Error processing PDF file: ") + ex.Message;
            ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        IsLoading = true;
        try
        {
            // The report is built from the rows on screen, applied or not, with the trimmed RO
            // number.
            var request = AdjustmentReportMapper.Create(Estimation, RoId.Trim(), LineItems, _globalState.PartsTypes);
            // The two-letter UI language code asks the server for a report in the user's language.
            var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var pdfBytes = await _apiService.GetLineItemPdfAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                request,
                culture);

            if (pdfBytes.Length == 0)
            {
                LoadMessage = Loc.Get("ms_pdf_server_failed", "Failed to generate PDF from server.");
                ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The file is named after the request's estimate id; the active window, if there is
            // one, owns the prompt shown after saving.
            var filePath = PdfDocumentHelper.Save(pdfBytes, $"{request.EstimateId}.pdf");
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
            PdfDocumentHelper.PromptAfterSave(owner, filePath);
            LoadMessage = string.Empty;
        }
        catch (Exception ex)
        {
            LoadMessage = Loc.Format("ms_error_prefix", "Error generating PDF: {0}", ex.Message);
            ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens the inventory match dialog modally for a line with parts sources, a known match and a
    /// service provider; otherwise, or when no rows can be built, nothing happens. The dialog gets
    /// a callback bound to this line number for issuing parts.
    /// </summary>
    public async Task ShowInventoryMatchesAsync(LineItemModel? item)
    {
        if (item is not null &&
            item.HasPartsSources &&
            _partsMatch is not null &&
            _partsMatch.Parts.TryGetValue(item.LineNum, out var match) &&
            _serviceProvider is not null)
        {
            var rows = BuildMatchRows(match);
            if (rows.Count > 0)
            {
                var window = _serviceProvider.GetRequiredService<InventoryMatchWindow>();
                window.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive);
                window.ViewModel.Initialize(Estimation, item, rows, _partsMatch, _filePartsCount,
                    (inventoryId, quantity, isVendor, invoiceNumber) => ApplyIssuedInvoiceAsync(item.LineNum, inventoryId, quantity, isVendor, invoiceNumber));
                window.ShowDialog();
            }
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Takes the issued quantity off the chosen client or vendor row and drops rows left at zero or
    /// less, with a missing quantity counting as zero. For example, Qty 3 with 3 issued becomes 0
    /// and is removed, and 2 issued leaves 1.
    /// </summary>
    private async Task ApplyIssuedInvoiceAsync(int lineNumber, long inventoryId, int quantity, bool isVendor, long invoiceNumber)
    {
        if (_partsMatch?.Parts.TryGetValue(lineNumber, out var selectedMatch) == true)
        {
            if (isVendor)
            {
                var vendorMatch = selectedMatch.VendorParts.FirstOrDefault(part => part.InventoryId == inventoryId);
                if (vendorMatch is not null)
                {
                    vendorMatch.Qty = (vendorMatch.Qty ?? 0) - quantity;
                }
                selectedMatch.VendorParts.RemoveAll(part => (part.Qty ?? 0) <= 0);
            }
            else
            {
                var clientMatch = selectedMatch.MatchResult.FirstOrDefault(part => part.InventoryId == inventoryId);
                if (clientMatch is not null)
                {
                    clientMatch.Qty = (clientMatch.Qty ?? 0) - quantity;
                }
                selectedMatch.MatchResult.RemoveAll(part => (part.Qty ?? 0) <= 0);
            }
        }

        var displayedLine = LineItems.FirstOrDefault(line => line.LineNum == lineNumber);
        if (displayedLine is not null && _partsMatch is not null)
        {
            // The invoice is recorded with the part number and description of the row on screen at
            // issue time.
            _partsMatch.OrderedInvoices.Add(new OrderedInvoice
            {
                Pn = displayedLine.PartsNum,
                PartsName = displayedLine.Description,
                Qty = quantity,
                InvoiceDate = DateTime.Now,
                InvoiceNumber = invoiceNumber,
            });
        }

        RebuildDisplayItems();
        // The rebuild starts again from the original items, so applied prices are gone and Apply
        // has to run again, as after Cancel.
        IsApplied = false;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Lists client matches first and vendor matches after them. Clients are looked up by id, with
    /// a null id treated as the empty key, and vendors only when a vendor id is present; a missing
    /// entry passes null to the row factory.
    /// </summary>
    private List<InventoryMatchRow> BuildMatchRows(PartsMatchPartsInfo match)
    {
        var rows = new List<InventoryMatchRow>();
        foreach (var part in match.MatchResult ?? [])
        {
            // The caller has already checked that _partsMatch is not null.
            _partsMatch!.Clients.TryGetValue(part.ClientId ?? string.Empty, out var client);
            rows.Add(InventoryMatchRow.FromClient(part, client, HasPicture(part.InventoryId)));
        }

        foreach (var part in match.VendorParts ?? [])
        {
            PartsMatchVendorInfo? vendor = null;
            if (part.VendorId.HasValue)
            {
                _partsMatch!.Vendors.TryGetValue(part.VendorId.Value, out vendor);
            }
            rows.Add(InventoryMatchRow.FromVendor(part, vendor, HasPicture(part.InventoryId)));
        }

        return rows;
    }

    /// <summary>
    /// True when the inventory id appears in any of the id sets of the picture map; a null id or no
    /// match gives false.
    /// </summary>
    private bool HasPicture(long? inventoryId) =>
        inventoryId is not null && (_partsMatch?.InventoryWithPicture.Values.Any(ids => ids.Contains(inventoryId.Value)) ?? false);

    /// <summary>
    /// Returns null when some EMS source has a trader path that exists on disk. Otherwise, with
    /// MANUAL_TARGET off it returns an empty list, and with it on it asks for a folder and returns
    /// that one folder, or an empty list if the dialog is cancelled.
    /// </summary>
    private IReadOnlyCollection<string>? ResolveManualTraderTargets()
    {
        var hasConfiguredTrader = _globalState.EmsSources.Any(source =>
            !string.IsNullOrWhiteSpace(source.TraderPath) && Directory.Exists(source.TraderPath));
        if (hasConfiguredTrader)
        {
            return null;
        }

        if (!_preferencesService.GetBoolean("MANUAL_TARGET", false))
        {
            return [];
        }

        var dialog = new OpenFolderDialog
        {
            Title = Loc.Get("ms_select_trader_folder", "Select EMS trader folder"),
        };
        return dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName)
            ? [dialog.FolderName]
            : [];
    }

    /// <summary>
    /// Without a running WPF application nothing is shown, so the view model can run headless.
    /// </summary>
    private static void ShowMessage(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        if (Application.Current is not null)
        {
            MessageBox.Show(message, title, buttons, image);
        }
    }

    /// <summary>
    /// Without a running application the answer counts as Yes.
    /// </summary>
    private static bool Confirm(string message, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        Application.Current is null || MessageBox.Show(message, title, buttons, image) == MessageBoxResult.Yes;

    /// <summary>
    /// As Confirm, but always Yes/No with a warning icon and No preselected.
    /// </summary>
    private static bool ConfirmWithCancelDefault(string message, string title) =>
        Application.Current is null ||
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Checks the RO number, then the estimate id, then the discount, and stops at the first
    /// failure with a message and a focus request for that field.
    /// </summary>
    private bool ValidateEditableHeader()
    {
        if (string.IsNullOrWhiteSpace(RoId))
        {
            LoadMessage = Loc.Get("ms_ro_empty", "Please provide RO Number");
            ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            FocusRequested?.Invoke(this, AdjustmentFocusTarget.RoId);
            return false;
        }

        if (string.IsNullOrWhiteSpace(EstimateId))
        {
            LoadMessage = Loc.Get("ms_est_id_empty", "Please provide Estimate ID");
            ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            FocusRequested?.Invoke(this, AdjustmentFocusTarget.EstimateId);
            return false;
        }

        // Accepts values from 0 up to but not including 100; NaN fails every comparison, so it is
        // listed by name.
        if (ShopDiscount is < 0 or >= 100 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
        {
            LoadMessage = Loc.Get("ms_invalid_disc", "Shop discount must be a number between 0 and 99");
            ShowMessage(LoadMessage, Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            FocusRequested?.Invoke(this, AdjustmentFocusTarget.ShopDiscount);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs on every change of SupplementOnly, including the reset done by RestoreAll.
    /// </summary>
    partial void OnSupplementOnlyChanged(bool value)
    {
        // The rebuild drops applied prices, so Apply has to run again.
        RebuildDisplayItems();
        IsApplied = false;
    }
}
