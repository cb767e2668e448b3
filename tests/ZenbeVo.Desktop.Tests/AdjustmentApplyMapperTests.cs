/*
 * Checks that merging an apply-adjustment response into line items takes the last response row for
 * each line number and skips rows for lines not in the list. It also checks that the merge returns
 * new copies and leaves the input items unchanged.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class AdjustmentApplyMapperTests
{
    [Fact]
    public void Merge_AppliesTheLastResultRowOfEachLine_ToCopies()
    {
        var priced = new LineItemModel { LineNum = 1, AmtAfterDisc = 10, PartsTypeCode = "PAN", PartsTypeName = "New", PartsNum = "A1", AltPartsNum = "B1" };
        var untouched = new LineItemModel { LineNum = 2, AmtAfterDisc = 20, PartsTypeCode = "PAA", PartsNum = "C1" };
        var response = new AdjustmentApplyResponse
        {
            Rows =
            [
                new() { LineNum = 1, AmtAfterDisc = 5, PartsTypeCode = "PAL", PartsNum = "X" },
                new() { LineNum = 1, AmtAfterDisc = 8, PartsTypeCode = " ", PartsTypeName = "Used", PartsNum = null, AltPartsNum = "Z9" },
                new() { LineNum = 3, AmtAfterDisc = 99 },
            ],
        };

        var merged = AdjustmentApplyMapper.Merge([priced, untouched], response);

        Assert.Equal((8.0, "PAN", "Used", "", "Z9"),
            (merged[0].AmtAfterDisc, merged[0].PartsTypeCode, merged[0].PartsTypeName, merged[0].PartsNum, merged[0].AltPartsNum));
        Assert.Equal((20.0, "PAA", "C1"), (merged[1].AmtAfterDisc, merged[1].PartsTypeCode, merged[1].PartsNum));
        Assert.Equal((10.0, "A1"), (priced.AmtAfterDisc, priced.PartsNum));
        Assert.Equal(2, merged.Count);
        // Even a line with no response row comes back as a new object.
        Assert.NotSame(untouched, merged[1]);
    }
}
