/*
 * Turns display line items into an adjustment-apply request and folds the response rows back onto
 * copies of those items. ToRequest maps each item to a row and attaches a reduced copy of the
 * parts-match data. Merge matches response rows to items by line number and returns new item
 * objects, leaving the inputs unchanged.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services
{
    public static class AdjustmentApplyMapper
    {
        public static AdjustmentApplyRequest ToRequest(
            IEnumerable<LineItemModel> items,
            double shopDiscount,
            EmsPartsMatchDto? partsMatch,
            string? make = null)
        {
            return new AdjustmentApplyRequest
            {
                ShopDiscount = shopDiscount,
                Make = make,
                Rows = items.Select(ToRow).ToList(),
                PartsMatch = CompactPartsMatch(partsMatch),
            };
        }

        public static IReadOnlyList<LineItemModel> Merge(
            IEnumerable<LineItemModel> sourceItems,
            AdjustmentApplyResponse response)
        {
            // Response rows are indexed by LineNum, and the last row wins when a line repeats. A
            // null Rows list gives an empty index, so every item comes back as an unchanged clone.
            var byLine = (response.Rows ?? new List<AdjustmentApplyResultRow>())
                .GroupBy(row => row.LineNum)
                .ToDictionary(group => group.Key, group => group.Last());
            return sourceItems.Select(item =>
            {
                // Work on a clone so the caller's source items are never changed by the merge.
                var clone = item.Clone();
                if (byLine.TryGetValue(clone.LineNum, out var result))
                {
                    clone.AmtAfterDisc = result.AmtAfterDisc;
                    // Type code and name change only when the response gives a non-blank value.
                    // Part numbers are always replaced, and a null becomes an empty string.
                    if (!string.IsNullOrWhiteSpace(result.PartsTypeCode)) clone.PartsTypeCode = result.PartsTypeCode;
                    if (!string.IsNullOrWhiteSpace(result.PartsTypeName)) clone.PartsTypeName = result.PartsTypeName;
                    clone.PartsNum = result.PartsNum ?? string.Empty;
                    clone.AltPartsNum = result.AltPartsNum ?? string.Empty;
                }
                return clone;
            }).ToList();
        }

        private static AdjustmentApplyRow ToRow(LineItemModel item)
        {
            return new AdjustmentApplyRow
            {
                LineNum = item.LineNum,
                Action = item.Action,
                PartsTypeCode = item.PartsTypeCode,
                PartsTypeName = item.PartsTypeName,
                Description = item.Description,
                PartsNum = item.PartsNum,
                AltPartsNum = item.AltPartsNum,
                Amount = item.Amount
            };
        }

        private static EmsPartsMatchDto? CompactPartsMatch(EmsPartsMatchDto? partsMatch)
        {
            // A missing parts match gives the request a null PartsMatch.
            if (partsMatch == null)
            {
                return null;
            }
            // Only the three mappings are copied, into new dictionaries. Other members such as
            // Parts, NewParts and OrderedInvoices are not carried into the request.
            return new EmsPartsMatchDto
            {
                AmPriceMapping = new Dictionary<int, double>(partsMatch.AmPriceMapping),
                PnAltMapping = new Dictionary<string, string>(partsMatch.PnAltMapping),
                PnMapping = new Dictionary<string, PkPnDto>(partsMatch.PnMapping)
            };
        }
    }
}
