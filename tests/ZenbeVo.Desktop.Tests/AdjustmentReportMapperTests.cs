/*
 * Checks that building an adjustment report leaves out lines marked not to order. A type with a
 * configured Name shows that name, and other lines keep their own type name. The header fields
 * come from the estimate, with the extension dropped from the file name and the year and make
 * joined into the vehicle.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class AdjustmentReportMapperTests
{
    [Fact]
    public void Create_LeavesOutNotToOrderLines_AndNamesTypesByTheirConfiguredName()
    {
        var estimation = new Estimation { FileName = "EST01.ENV", RoId = "RO-7", ClaimNum = "C1", Vin = "V1", Year = "2020", Make = "Ford" };
        LineItemModel[] items =
        [
            new() { LineNum = 1, PartsTypeCode = "PAN", PartsTypeName = "New", Description = "Hood", PartsNum = "H1", Qty = 2, AmtAfterDisc = 80 },
            new() { LineNum = 2, PartsTypeCode = "PAN", PartsTypeName = "New", Action = ProcessType.Not_To_Order },
            new() { LineNum = 3, PartsTypeCode = "PAX", PartsTypeName = "Other", Action = ProcessType.Not_To_Change },
        ];

        var request = AdjustmentReportMapper.Create(estimation, " ", items, [new PartsType { Type = "PAN", Desc = "New", Name = "OEM new" }]);

        // EST01.ENV gives the estimate id EST01, and 2020 with Ford gives "2020 Ford".
        Assert.Equal(("RO-7", "C1", "EST01", "V1", "2020 Ford"), (request.RoNumber, request.ClaimNumber, request.EstimateId, request.Vin, request.Vehicle));
        Assert.Equal([(1, "OEM new", "Hood", "H1", 2, 80.0), (3, "Other", "", "", 1, 0.0)],
            request.LineItems.Select(line => (line.LineNum, line.PartsTypeName, line.Description, line.PartsNum, line.Qty, line.AmtAfterDisc)));
    }
}
