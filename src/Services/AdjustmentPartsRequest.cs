/*
 * Builds the vehicle and parts payload for a parts search from an estimation, the loaded shop name
 * and its line items. Items without a usable part number are skipped. Each kept item gets a
 * cleaned description and part numbers with quotes removed, and its alternate number is sent only
 * when it differs from the main one.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

internal static class AdjustmentPartsRequest
{
    internal static EmsVehicleDto Create(Estimation estimation, AdjustmentLoadResult load, IEnumerable<LineItemModel> originalItems, bool fromTask = false)
    {
        // These placeholders are matched case-insensitively after trimming. An item whose part
        // number is one of them is dropped, and an alternate number equal to one is sent empty.
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "N.A.", "AFTERMARKET NEW" };
        var fileDate = estimation.FileDate ?? DateTime.MinValue;
        fileDate = fileDate.ToUniversalTime();
        // Adding half a second and then cutting off the sub-second ticks rounds to the nearest
        // second: 10:00:00.600 becomes 10:00:01, and 10:00:00.400 becomes 10:00:00.
        var emsDate = fileDate.AddMilliseconds(500);
        emsDate = new DateTime(emsDate.Ticks - emsDate.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);

        return new EmsVehicleDto
        {
            EmsDate = emsDate,
            FileName = estimation.FileName,
            Year = estimation.Year.Trim(),
            Make = estimation.Make.Trim(),
            Model = estimation.Model.Trim(),
            Vin = estimation.Vin,
            Insurer = estimation.InsuranceCompany,
            ClaimNumber = estimation.ClaimNum,
            ShopName = load.ShopName,
            DoSearch = true,
            FromTask = fromTask,
            PartsItemList = originalItems
                .Where(item => !string.IsNullOrWhiteSpace(item.PartsNum) && !excluded.Contains(item.PartsNum.Trim()))
                .Select(item => new PartsItemDto
                {
                    LineNumber = item.LineNum,
                    Desc = EmsFileService.CleanDescription(item.Description),
                    PartsNum = item.PartsNum.Trim().Replace("\"", string.Empty),
                    AltPartsNum = string.Equals(item.PartsNum.Trim(), item.AltPartsNum?.Trim(), StringComparison.OrdinalIgnoreCase)
                        || excluded.Contains(item.AltPartsNum?.Trim() ?? string.Empty)
                            ? string.Empty
                            : (item.AltPartsNum?.Trim() ?? string.Empty).Replace("\"", string.Empty),
                    Type = item.PartsTypeCode,
                    Price = item.Amount
                })
                .ToList()
        };
    }
}
