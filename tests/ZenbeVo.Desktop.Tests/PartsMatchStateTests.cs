/*
 * Checks that PartsMatchState finds a stored EmsPartsMatchDto by its file path, ignoring case and
 * resolving . and .. segments. Any other path, an empty string and null all find nothing.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class PartsMatchStateTests
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "parts-match", "shop");

    [Theory]
    [InlineData("E001.ENV", true)]
    [InlineData("e001.env", true)]
    [InlineData("../shop/./E001.ENV", true)]
    [InlineData("E002.ENV", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Find_LooksUpTheStoredMatch_ByExactOrNormalizedPath(string? lookup, bool found)
    {
        var state = new PartsMatchState();
        var match = new EmsPartsMatchDto();
        state.Store(Path.Combine(Folder, "E001.ENV"), match);

        // Relative cases are joined to the shop folder, so ../shop/./E001.ENV normalises back to
        // the stored path. Null and empty lookups are passed through unchanged.
        var result = state.Find(lookup is null or "" ? lookup : Path.Combine(Folder, lookup));

        Assert.Equal(found ? match : null, result);
    }
}
