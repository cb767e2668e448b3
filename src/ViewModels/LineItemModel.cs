/*
 * Holds one line item's values as bindable properties and derives the row's display state from
 * them: quantities, colours, action badges and edited-field highlights. Each stored field's
 * attributes list the computed properties it feeds, so changing a field also raises notifications
 * for those computed properties. CaptureBaseline records the current text fields and discounted
 * amount, and the edited flags compare against that snapshot. Changes to Action take one of three
 * routes, and the route decides which of the two callbacks fire. Clone copies the values and
 * baselines but not the callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.ViewModels;

public partial class LineItemModel : ObservableObject
{
    [ObservableProperty] private int _lineNum;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsQuantityReadOnly), nameof(QuantityDisplay), nameof(QuantityOptions), nameof(RemainingOrderableQuantity))]
    private int _qty = 1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(QuantityDisplay), nameof(QuantityOptions), nameof(RemainingOrderableQuantity))] private int _originalQty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTypeEdited))] private string _partsTypeName = string.Empty;
    [ObservableProperty] private string _partsTypeCode = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DisplayDescription), nameof(IsDescriptionEdited))] private string _description = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPartsNumEdited))] private string _partsNum = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAltPartsNumEdited))] private string _altPartsNum = string.Empty;
    /// <summary>
    /// Amount feeds the edited flags because CanShowEditedHighlights requires a positive Amount, so
    /// every flag that depends on it must be notified again.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RowForeground), nameof(HasNonPositiveAmount), nameof(FormattedAmount), nameof(CanShowEditedHighlights),
        nameof(IsTypeEdited), nameof(IsDescriptionEdited), nameof(IsPartsNumEdited), nameof(IsAltPartsNumEdited), nameof(IsAmtAfterDiscEdited))] private double _amount;
    [ObservableProperty] private double _discOff;
    
    // Explicitly flag FormattedAmtAfterDisc for UI formatting
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(FormattedAmtAfterDisc),
        nameof(IsAmtAfterDiscEdited),
        nameof(IsAmtAfterDiscCritical))]
    private double _amtAfterDisc;

    /// <summary>
    /// The baseline properties are plain properties with no change notification, so CaptureBaseline
    /// notifies the edited flags itself after setting them.
    /// </summary>
    public double BaselineAmtAfterDisc { get; set; }
    [ObservableProperty] private string _orderedInvoiceTooltip = string.Empty;
    [ObservableProperty] private string _customQtyDisplay = string.Empty;

    // Explicitly flag ActionDisplayName AND ActionShortName for dynamic UI updates
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ActionDisplayName),
        nameof(ActionShortName),
        nameof(StatusBadgeBackground),
        nameof(StatusBadgeForeground),
        nameof(IsQuantityReadOnly),
        nameof(QuantityDisplay),
        nameof(RowBackground),
        nameof(IsAmtAfterDiscCritical),
        nameof(CanShowEditedHighlights),
        nameof(IsTypeEdited),
        nameof(IsDescriptionEdited),
        nameof(IsPartsNumEdited),
        nameof(IsAltPartsNumEdited),
        nameof(IsAmtAfterDiscEdited))]
    private ProcessType _action = ProcessType.Include;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RowBackground))] private string _orderMatchBackground = "Transparent";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasOrderedQuantity), nameof(IsQuantityReadOnly), nameof(QuantityDisplay), nameof(QuantityOptions), nameof(RemainingOrderableQuantity))] private int _orderedQuantity;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPartsSources))] private string _partsSourceDisplay = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DisplayDescription), nameof(IsSupplement))] private string _lineInd = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(GlassDisplay))] private bool _isGlass;
    /// <summary>
    /// Set only while SetDerivedAction runs, so OnActionChanged skips both callbacks.
    /// </summary>
    private bool _settingDerivedAction;
    /// <summary>
    /// Set only while SetActionFromUi runs, so OnActionChanged skips ActionChanging but still
    /// raises ManualActionChanged.
    /// </summary>
    private bool _suppressActionChanging;

    public string BaselinePartsTypeName { get; set; } = string.Empty;
    public string BaselineDescription { get; set; } = string.Empty;
    public string BaselinePartsNum { get; set; } = string.Empty;
    public string BaselineAltPartsNum { get; set; } = string.Empty;
    public string GlassDisplay => IsGlass ? "✓" : string.Empty;
    /// <summary>
    /// A blank LineInd or "E" is not a supplement. Any other value, for example "2", makes the
    /// description read "[2] text".
    /// </summary>
    public bool IsSupplement => !string.IsNullOrWhiteSpace(LineInd) && LineInd != "E";
    public string DisplayDescription => IsSupplement ? $"[{LineInd}] {Description}" : Description;
    public bool HasOrderedQuantity => OrderedQuantity > 0;
    /// <summary>
    /// Quantity can be edited only when the line is Include and part of it has already been
    /// ordered. In every other state it is read-only.
    /// </summary>
    public bool IsQuantityReadOnly => Action != ProcessType.Include || !HasOrderedQuantity;
    public bool HasPartsSources => !string.IsNullOrWhiteSpace(PartsSourceDisplay);
    public bool HasNonPositiveAmount => Amount <= 0;
    public string RowForeground => HasNonPositiveAmount ? "#FF0000" : "#000000";
    public bool CanShowEditedHighlights => Action == ProcessType.Include && Amount > 0;
    /// <summary>
    /// The comparison is ordinal, so a change in case alone counts as an edit.
    /// </summary>
    public bool IsTypeEdited => CanShowEditedHighlights && !string.Equals(PartsTypeName, BaselinePartsTypeName, System.StringComparison.Ordinal);
    
    public void ApplyConfiguredType(ZenbeVo.Desktop.Models.PartsType type)
    {
        // A null type leaves both the code and the name unchanged.
        if (type == null)
        {
            return;
        }

        PartsTypeCode = type.Type ?? string.Empty;
        // A non-blank Desc wins. Otherwise Name is used, or an empty string when Name is null.
        PartsTypeName = !string.IsNullOrWhiteSpace(type.Desc) ? type.Desc : type.Name ?? string.Empty;
    }
    public bool IsDescriptionEdited => CanShowEditedHighlights && !string.Equals(Description, BaselineDescription, System.StringComparison.Ordinal);
    public bool IsPartsNumEdited => CanShowEditedHighlights && !string.Equals(PartsNum, BaselinePartsNum, System.StringComparison.Ordinal);
    public bool IsAltPartsNumEdited => CanShowEditedHighlights && !string.Equals(AltPartsNum, BaselineAltPartsNum, System.StringComparison.Ordinal);
    /// <summary>
    /// This is an exact double comparison, so any difference in the stored value counts as an edit.
    /// </summary>
    public bool IsAmtAfterDiscEdited => CanShowEditedHighlights && !AmtAfterDisc.Equals(BaselineAmtAfterDisc);
    public bool IsAmtAfterDiscCritical => Action == ProcessType.Include && AmtAfterDisc <= 0;
    /// <summary>
    /// With nothing ordered, the full Qty remains. Otherwise the ordered count is subtracted from
    /// OriginalQty, or from Qty when OriginalQty is 0. For example, OriginalQty 5 and ordered 3
    /// gives 2, and ordered 7 is clamped to 0.
    /// </summary>
    public int RemainingOrderableQuantity => !HasOrderedQuantity ? Qty : System.Math.Max(0, (OriginalQty > 0 ? OriginalQty : Qty) - OrderedQuantity);

    public string QuantityDisplay
    {
        get
        {
            if (!HasOrderedQuantity) return Qty.ToString();
            // Without an OriginalQty, the full quantity is taken as the remaining Qty plus what
            // was ordered. For example, Qty 2 and ordered 3 gives 5.
            var fullQty = OriginalQty > 0 ? OriginalQty : Qty + OrderedQuantity;
            // A Not_To_Order line whose whole quantity is already ordered shows the full amount.
            // For example, OriginalQty 3 and ordered 3 shows "3" rather than Qty.
            if (Action == ProcessType.Not_To_Order && OrderedQuantity >= fullQty) return fullQty.ToString();
            return Qty.ToString();
        }
    }

    public IReadOnlyList<int> QuantityOptions
    {
        get
        {
            // When OriginalQty is unset, Qty is clamped to at least 1, so the range below is never
            // empty.
            var fullQty = OriginalQty > 0 ? OriginalQty : System.Math.Max(Qty, 1);
            // Once something is ordered, the choices run from 1 to the full quantity (OriginalQty
            // 4 gives 1,2,3,4). Otherwise the only choice is the current Qty.
            return HasOrderedQuantity ? Enumerable.Range(1, System.Math.Max(fullQty, 1)).ToList() : new[] { Qty };
        }
    }

    public string RowBackground
    {
        get
        {
            // Any order-match colour other than "Transparent" overrides the colour chosen by the
            // action.
            if (OrderMatchBackground != "Transparent") return OrderMatchBackground;
            return Action switch { ProcessType.Not_To_Order => "#D3D3D3", ProcessType.Not_To_Change => "#E1E8F0", _ => "#FFFFFF" };
        }
    }

    public string FormattedAmount => Amount.ToString("N2");
    public string FormattedAmtAfterDisc => AmtAfterDisc.ToString("N2");
    public string ActionShortName => Action switch
    {
        ProcessType.Not_To_Order => "N/O",
        ProcessType.Not_To_Change => "N/C",
        _ => "INCL"
    };

    public string ActionDisplayName => Action switch
    {
        ProcessType.Not_To_Order => Loc.Get("lb_process_no", "Not to order"),
        ProcessType.Not_To_Change => Loc.Get("lb_process_nc", "Not to change"),
        _ => Loc.Get("lb_process_include", "Include")
    };

    public string StatusBadgeBackground => Action switch
    {
        ProcessType.Not_To_Order => "#FEE2E2",
        ProcessType.Not_To_Change => "#FEF3C7",
        _ => "#DCFCE7"
    };

    public string StatusBadgeForeground => Action switch
    {
        ProcessType.Not_To_Order => "#991B1B",
        ProcessType.Not_To_Change => "#92400E",
        _ => "#15803D"
    };
    
    /// <summary>
    /// CommunityToolkit calls this only when the new value differs from the old one, so assigning
    /// the same action raises neither callback.
    /// </summary>
    partial void OnActionChanged(ProcessType value)
    {
        if (_settingDerivedAction)
        {
            return;
        }

        if (!_suppressActionChanging)
        {
            // Reached only when Action is set directly rather than through one of the two setter
            // methods, and it passes the new action.
            ActionChanging?.Invoke(this, value);
        }

        // Raised both for direct assignment and for SetActionFromUi.
        ManualActionChanged?.Invoke(this);
    }

    internal System.Action<LineItemModel>? ManualActionChanged { get; set; }
    internal System.Action<LineItemModel, ProcessType>? ActionChanging { get; set; }

    /// <summary>
    /// Use this when the action is computed rather than chosen by a user. Bound properties are
    /// still notified, but neither callback runs.
    /// </summary>
    public void SetDerivedAction(ProcessType action)
    {
        _settingDerivedAction = true;
        // The finally block resets the flag even if a PropertyChanged handler throws, so later
        // manual changes are not silently skipped.
        try
        {
            Action = action;
        }
        finally
        {
            _settingDerivedAction = false;
        }
    }

    /// <summary>
    /// Notifies ManualActionChanged but not ActionChanging.
    /// </summary>
    public void SetActionFromUi(ProcessType action)
    {
        _suppressActionChanging = true;
        try
        {
            Action = action;
        }
        finally
        {
            _suppressActionChanging = false;
        }
    }

    /// <summary>
    /// Call this after loading a line's values so that the edited flags compare against those
    /// values. Until then the baselines are empty strings and 0.
    /// </summary>
    public void CaptureBaseline()
    {
        BaselinePartsTypeName = PartsTypeName;
        BaselineDescription = Description;
        BaselinePartsNum = PartsNum;
        BaselineAltPartsNum = AltPartsNum;
        BaselineAmtAfterDisc = AmtAfterDisc; 

        // Explicit notifications are needed because assigning the baselines raises none.
        OnPropertyChanged(nameof(IsTypeEdited));
        OnPropertyChanged(nameof(IsDescriptionEdited));
        OnPropertyChanged(nameof(IsPartsNumEdited));
        OnPropertyChanged(nameof(IsAltPartsNumEdited));
        OnPropertyChanged(nameof(IsAmtAfterDiscEdited));
    }

    /// <summary>
    /// The new instance has no callbacks, so setting Action in the initializer notifies nobody. The
    /// callbacks are not copied, so a caller must attach them again if the clone needs them.
    /// </summary>
    public LineItemModel Clone() => new()
    {
        LineNum = LineNum,
        Qty = Qty,
        OriginalQty = OriginalQty,
        PartsTypeName = PartsTypeName,
        PartsTypeCode = PartsTypeCode,
        Description = Description,
        PartsNum = PartsNum,
        AltPartsNum = AltPartsNum,
        Amount = Amount,
        DiscOff = DiscOff,
        AmtAfterDisc = AmtAfterDisc,
        Action = Action,
        OrderedQuantity = OrderedQuantity,
        OrderedInvoiceTooltip = OrderedInvoiceTooltip,
        CustomQtyDisplay = CustomQtyDisplay,
        OrderMatchBackground = OrderMatchBackground,
        PartsSourceDisplay = PartsSourceDisplay,
        LineInd = LineInd,
        IsGlass = IsGlass,
        BaselinePartsTypeName = BaselinePartsTypeName,
        BaselineDescription = BaselineDescription,
        BaselinePartsNum = BaselinePartsNum,
        BaselineAltPartsNum = BaselineAltPartsNum,
        BaselineAmtAfterDisc = BaselineAmtAfterDisc
    };
}
