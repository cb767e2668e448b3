/*
 * Builds a line-item report request from an estimation and its line items. Header fields come from
 * the estimation, and each orderable item becomes one report row. Create is the entry point, and
 * ResolveTypeName supplies each row's parts-type label from the configured types.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

public static class AdjustmentReportMapper
{
    public static LineItemReportRequest Create(
        Estimation estimation,
        string roId,
        IEnumerable<LineItemModel> items,
        IReadOnlyCollection<PartsType> configuredTypes)
    {
        return new LineItemReportRequest
        {
            RoNumber = string.IsNullOrWhiteSpace(roId)
                ? estimation.RoId ?? string.Empty
                : roId,
            ClaimNumber = estimation.ClaimNum ?? string.Empty,
            EstimateId = Path.GetFileNameWithoutExtension(
                estimation.FileName ?? string.Empty),
            Vin = estimation.Vin ?? string.Empty,
            Vehicle = string.Join(
                " ",
                new[] { estimation.Year, estimation.Make, estimation.Model }
                    .Where(part => !string.IsNullOrWhiteSpace(part))),
            LineItems = items
                .Where(item => item.Action != ProcessType.Not_To_Order)
                .Select(item => new LineItemReportItemDto
                {
                    LineNum = item.LineNum,
                    PartsTypeName = ResolveTypeName(item, configuredTypes),
                    Description = item.Description,
                    PartsNum = item.PartsNum,
                    Qty = item.Qty,
                    AmtAfterDisc = item.AmtAfterDisc
                })
                .ToList()
        };
    }

    private static string ResolveTypeName(
        LineItemModel item,
        IReadOnlyCollection<PartsType> configuredTypes)
    {
        // Takes the last configured type whose Desc matches the item's name or whose Type matches
        // its code, both compared case-sensitively; with no match, or a null Name, the item's own
        // PartsTypeName is used.
        return configuredTypes.LastOrDefault(candidate =>
                   string.Equals(
                       candidate.Desc,
                       item.PartsTypeName,
                       StringComparison.Ordinal)
                   || string.Equals(
                       candidate.Type,
                       item.PartsTypeCode,
                       StringComparison.Ordinal))
               ?.Name
               ?? item.PartsTypeName;
    }
}
