/*
 * Decides the process action and quantities for each estimate line shown in the adjustment view,
 * using configuration held in IGlobalState. BuildDisplayItems keeps lines with a known parts type
 * and clones them. It derives an action from the PAA code, the price threshold, the part-number
 * digits and regex-configured operations, and lets manual overrides win. It then reduces
 * quantities by invoices already ordered and applies parts-match results. ApplyIncludeAll
 * separately promotes Not_To_Change lines to Include, skipping APB-pattern lines for APB makes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services
{
    public sealed class AdjustmentLineItemRules : IAdjustmentLineItemRules
    {
        private readonly IGlobalState _globalState;

        public AdjustmentLineItemRules(IGlobalState globalState) { _globalState = globalState; }

        public void ApplyIncludeAll(IEnumerable<LineItemModel> items, string vehicleMake)
        {
            // Does nothing unless the global AllowIncludeAll flag is set.
            if (!_globalState.AllowIncludeAll) return;
            // The make counts as APB only when ClientInfo is a ClientV3 whose ApbMakes holds the
            // make, trimmed and compared case-insensitively. A null list or a blank make gives
            // false.
            var isApbMake = !string.IsNullOrWhiteSpace(vehicleMake) && _globalState.ClientInfo is ClientV3 client && client.ApbMakes?.Any(make => string.Equals(make?.Trim(), vehicleMake.Trim(), StringComparison.OrdinalIgnoreCase)) == true;
            foreach (var item in items)
            {
                // Only Not_To_Change lines are promoted, so Include and Not_To_Order choices stay
                // as they are.
                if (item.Action != ProcessType.Not_To_Change) continue;
                if (isApbMake && MatchesApbPattern(item.Description)) continue;
                item.Action = ProcessType.Include;
            }
        }

        private bool MatchesApbPattern(string description)
        {
            // The first matching pattern decides. Blank patterns are skipped, and an invalid regex
            // is logged and skipped rather than stopping the remaining patterns.
            foreach (var pattern in _globalState.ApbPatterns ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(pattern)) continue;
                try { if (Regex.IsMatch(description ?? string.Empty, pattern, RegexOptions.IgnoreCase)) return true; }
                catch (ArgumentException ex) { Console.WriteLine("[AdjustmentLineItemRules] Invalid APB pattern: " + ex.Message); }
            }
            return false;
        }

        public List<LineItemModel> BuildDisplayItems(
            IEnumerable<LineItemModel> originalItems,
            bool supplementOnly,
            IReadOnlyDictionary<int, ProcessType> manualOverrides,
            EmsPartsMatchDto? partsMatch,
            IReadOnlyDictionary<int, int>? preservedRemainingQuantities = null)
        {
            var displayItems = new List<LineItemModel>();
            foreach (var original in originalItems)
            {
                // Uses the last parts type whose code matches exactly and case-sensitively. Lines
                // whose code matches no type are left out of the display.
                var partsType = _globalState.PartsTypes.LastOrDefault(type => string.Equals(type.Type, original.PartsTypeCode, StringComparison.Ordinal));
                // With supplementOnly, lines with a blank LineInd or an "E" indicator are dropped.
                // The && binds before ||.
                if (partsType is null || supplementOnly && (string.IsNullOrWhiteSpace(original.LineInd) || original.LineInd == "E")) continue;

                var item = original.Clone();
                item.PartsTypeName = partsType.Desc;
                // Example: OriginalQty 0 and Qty 3 gives 3. When both are 0, the next line sets
                // Max(0, 1) = 1.
                item.OriginalQty = original.OriginalQty > 0 ? original.OriginalQty : original.Qty;
                if (item.OriginalQty <= 0) item.OriginalQty = Math.Max(item.Qty, 1);

                var derivedAction = DeriveAction(item);
                // A manual override for the line number replaces the derived action entirely.
                if (manualOverrides.TryGetValue(item.LineNum, out var overrideAction)) derivedAction = overrideAction;
                item.SetDerivedAction(derivedAction);
                // The baseline is taken here, before the invoice and parts-match steps can still
                // change the action, quantity and display fields.
                item.CaptureBaseline();
                displayItems.Add(item);
            }

            // Invoices are applied before parts match, so a NewParts line ends as Not_To_Change
            // even if invoices marked it Not_To_Order.
            ApplyOrderedInvoices(displayItems, originalItems, partsMatch?.OrderedInvoices, preservedRemainingQuantities);
            ApplyPartsMatchState(displayItems, partsMatch);
            return displayItems;
        }

        private ProcessType DeriveAction(LineItemModel item)
        {
            // PAA lines (case-insensitive) and lines priced above the threshold are always
            // Include, unless a configured operation yields Not_To_Order. Any other configured
            // result is folded back to Include.
            if (item.PartsTypeCode.Equals("PAA", StringComparison.OrdinalIgnoreCase) || item.Amount > _globalState.PriceThreshold)
            {
                var paaAction = ApplyConfiguredOperation(item.Description, ProcessType.Include);
                return paaAction == ProcessType.Not_To_Order ? paaAction : ProcessType.Include;
            }
            // A line with no part number, or one containing no digit, is Not_To_Change without
            // consulting the operations.
            if (string.IsNullOrWhiteSpace(item.PartsNum) || !Regex.IsMatch(item.PartsNum, "[0-9]")) return ProcessType.Not_To_Change;
            return ApplyConfiguredOperation(item.Description, ProcessType.Include);
        }

        private ProcessType ApplyConfiguredOperation(string description, ProcessType fallback)
        {
            // Operations are tried in order and the first description match decides. An invalid
            // regex is logged and skipped.
            foreach (var operation in _globalState.PartsAdjOperations)
            {
                if (string.IsNullOrWhiteSpace(operation.DescMatchPattern)) continue;
                try
                {
                    if (Regex.IsMatch(description ?? string.Empty, operation.DescMatchPattern, RegexOptions.IgnoreCase))
                    {
                        return ParseProcessType(operation.ProcessType, fallback);
                    }
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine("[AdjustmentLineItemRules] Invalid operation pattern: " + ex.Message);
                }
            }
            return fallback;
        }

        private static ProcessType ParseProcessType(string value, ProcessType fallback)
        {
            // Spaces and hyphens become underscores before a case-insensitive enum parse, so "not
            // to order" or "Not-To-Order" parse. Short forms such as "N/O", "nc" and "incl" come
            // next, and anything else returns the fallback.
            var normalized = (value ?? string.Empty).Trim().Replace(' ', '_').Replace('-', '_');
            if (Enum.TryParse<ProcessType>(normalized, true, out var parsed)) return parsed;
            return normalized.ToUpperInvariant() switch
            {
                "N/O" or "NO" => ProcessType.Not_To_Order,
                "N/C" or "NC" => ProcessType.Not_To_Change,
                "INCL" => ProcessType.Include,
                _ => fallback
            };
        }

        private static void ApplyOrderedInvoices(
            List<LineItemModel> displayItems,
            IEnumerable<LineItemModel> originalItems,
            IEnumerable<OrderedInvoice>? sourceInvoices,
            IReadOnlyDictionary<int, int>? preservedRemainingQuantities)
        {
            // Copies the invoices so the quantity decrements below do not alter the partsMatch
            // data.
            var invoices = sourceInvoices?.Select(invoice => new OrderedInvoice
            {
                Pn = invoice.Pn,
                PartsName = invoice.PartsName,
                InvoiceNumber = invoice.InvoiceNumber,
                InvoiceDate = invoice.InvoiceDate,
                Qty = invoice.Qty
            }).ToList() ?? new List<OrderedInvoice>();
            if (invoices.Count == 0) return;

            // The required quantity per line comes from the first original item with that LineNum:
            // its OriginalQty if positive, otherwise Qty.
            var originalRequired = originalItems.GroupBy(item => item.LineNum)
                .ToDictionary(group => group.Key, group =>
                {
                    var item = group.First();
                    return item.OriginalQty > 0 ? item.OriginalQty : item.Qty;
                });
            // Both maps are keyed by LineNum, so ToDictionary throws if two display items share a
            // line number.
            var orderedByLine = displayItems.ToDictionary(item => item.LineNum, _ => 0);
            var orderedInvoicesByLine = displayItems.ToDictionary(item => item.LineNum, _ => new Dictionary<string, int>());

            // In the first pass, the part number and the description must both match. Exact
            // matches therefore claim invoice quantity before another line with the same part
            // number can.
            foreach (var item in displayItems.Where(candidate => candidate.Action == ProcessType.Include))
                MatchInvoices(item, invoices, orderedByLine, orderedInvoicesByLine, originalRequired[item.LineNum], true);

            // Exhausted invoices are removed before the looser second pass.
            invoices.RemoveAll(invoice => invoice.Qty <= 0);

            // In the second pass, the remaining need is matched on part number alone.
            foreach (var item in displayItems.Where(candidate => candidate.Action == ProcessType.Include))
            {
                var requiredQuantity = originalRequired[item.LineNum] - orderedByLine[item.LineNum];
                if (requiredQuantity > 0) MatchInvoices(item, invoices, orderedByLine, orderedInvoicesByLine, requiredQuantity, false);
            }

            foreach (var item in displayItems.Where(candidate => candidate.Action == ProcessType.Include))
            {
                var originalQty = originalRequired[item.LineNum];
                var orderedQty = orderedByLine[item.LineNum];
                if (orderedQty <= 0) continue;

                item.OriginalQty = originalQty;
                item.OrderedQuantity = orderedQty;
                item.OrderedInvoiceTooltip = "already ordered " + string.Join(", ", orderedInvoicesByLine[item.LineNum]
                    .Select(pair => $"{pair.Value} in invoice {pair.Key}"));

                // The line is fully ordered. Example: 2 required and 2 ordered gives Not_To_Order,
                // Qty 0 and the text "2 - 2 = 0".
                if (orderedQty >= originalQty)
                {
                    item.SetDerivedAction(ProcessType.Not_To_Order);
                    item.OrderMatchBackground = "#FFC896";
                    item.CustomQtyDisplay = $"{originalQty} - {orderedQty} = 0";
                    item.Qty = 0;
                }
                else
                {
                    // Example: 5 required and 2 ordered leaves 3. A preserved quantity of 2, which
                    // lies within 1..3, is kept and shown as "5 - 2 = 2". Preserved values outside
                    // that range are ignored.
                    var remaining = originalQty - orderedQty;
                    var adjustedQty = remaining;
                    if (preservedRemainingQuantities != null
                        && preservedRemainingQuantities.TryGetValue(item.LineNum, out var preservedQty)
                        && preservedQty > 0
                        && preservedQty <= remaining)
                    {
                        adjustedQty = preservedQty;
                    }
                    item.Qty = adjustedQty;
                    item.OrderMatchBackground = "#FFFF00";
                    item.CustomQtyDisplay = $"{originalQty} - {orderedQty} = {adjustedQty}";
                }
            }
        }

        private static void MatchInvoices(
            LineItemModel item,
            List<OrderedInvoice> invoices,
            IDictionary<int, int> orderedByLine,
            IDictionary<int, Dictionary<string, int>> invoicesByLine,
            int requiredQuantity,
            bool requireDescription)
        {
            // A blank cleaned part number matches nothing.
            var clean = CleanPartNumber(item.PartsNum);
            if (string.IsNullOrWhiteSpace(clean)) return;
            foreach (var invoice in invoices)
            {
                // Each match takes the smaller of the need and the invoice quantity and deducts it
                // from the invoice, so quantities are not counted twice across lines. Example: a
                // need of 3 against A(2) and B(5) takes 2 from A and 1 from B, leaving B at 4.
                if (requiredQuantity <= 0) return;
                if (invoice.Qty <= 0 || !clean.Equals(CleanPartNumber(invoice.Pn), StringComparison.Ordinal)) continue;
                if (requireDescription && !string.Equals(item.Description?.Trim(), invoice.PartsName?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                var matched = Math.Min(requiredQuantity, invoice.Qty);
                orderedByLine[item.LineNum] += matched;
                // Amounts are summed per invoice number string, and a null number becomes an empty
                // key.
                var invoiceKey = invoice.InvoiceNumber?.ToString() ?? string.Empty;
                var lineInvoices = invoicesByLine[item.LineNum];
                lineInvoices[invoiceKey] = lineInvoices.GetValueOrDefault(invoiceKey) + matched;
                requiredQuantity -= matched;
                invoice.Qty -= matched;
            }
        }

        private static void ApplyPartsMatchState(IEnumerable<LineItemModel> displayItems, EmsPartsMatchDto? partsMatch)
        {
            if (partsMatch == null) return;
            foreach (var item in displayItems)
            {
                if (partsMatch.Parts.TryGetValue(item.LineNum, out var matchInfo))
                {
                    // Counts the positive quantities from both the match and vendor lists.
                    // Example: quantities 2 and 3 display as "2 (5)".
                    var quantities = (matchInfo.MatchResult ?? new List<MatchingPartsInfo>()).Select(part => part.Qty)
                        .Concat((matchInfo.VendorParts ?? new List<VendorPartsInfo>()).Select(part => part.Qty))
                        .Where(quantity => quantity > 0).Select(quantity => quantity!.Value).ToArray();
                    if (quantities.Length > 0) item.PartsSourceDisplay = $"{quantities.Length} ({quantities.Sum()})";
                }
                // New parts are forced to Not_To_Change, overriding any invoice-derived action.
                if (partsMatch.NewParts.Contains(item.LineNum)) item.SetDerivedAction(ProcessType.Not_To_Change);
            }
        }

        /// <summary>
        /// Example: " 00-12#34# " becomes "0012#34#" after keeping only letters, digits and #.
        /// Stripping leading 0s and #s gives "12#34#", and stripping trailing #s gives "12#34",
        /// then the result is uppercased.
        /// </summary>
        internal static string CleanPartNumber(string partNumber)
        {
            var value = (partNumber ?? string.Empty).Trim();
            value = Regex.Replace(value, "[^a-zA-Z0-9#]", string.Empty);
            value = Regex.Replace(value, "^[0#]*", string.Empty);
            value = Regex.Replace(value, "#*$", string.Empty);
            return value.ToUpperInvariant();
        }
    }
}
