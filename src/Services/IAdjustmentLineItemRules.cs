using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Derives each line item's action and the list shown in the adjustment window.
/// </summary>
public interface IAdjustmentLineItemRules
{
    void ApplyIncludeAll(IEnumerable<LineItemModel> items, string vehicleMake);

    List<LineItemModel> BuildDisplayItems(
        IEnumerable<LineItemModel> originalItems,
        bool supplementOnly,
        IReadOnlyDictionary<int, ProcessType> manualOverrides,
        EmsPartsMatchDto? partsMatch,
        IReadOnlyDictionary<int, int>? preservedRemainingQuantities = null);
}
