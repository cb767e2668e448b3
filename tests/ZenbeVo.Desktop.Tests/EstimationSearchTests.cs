/*
 * Checks EstimationSearch.Matches, which compares the search text with the one field of an
 * estimate chosen by the sort-column index, ignoring case and accepting a substring. Column 1 is
 * the owner's last name; the RO id is matched in a form starting with "RO# ".
 */
using Xunit;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Tests;

public class EstimationSearchTests
{
    private static readonly Estimation Sample = new()
    {
        FileDate = new DateTime(2024, 3, 15, 10, 0, 0),
        OwnerLastName = "Tremblay",
        OwnerFirstName = "Marie",
        ClaimNum = "CLM-889",
        Vin = "1HGCM82633A004352",
        Make = "Honda",
        Model = "Civic",
        RoId = "4521",
        FileName = "EST0042.ENV",
    };

    [Fact]
    public void SearchKeepsTheEstimatesWhoseSortColumnMatches()
    {
        // The third estimate holds "Tremblay" only as a first name, which shows that column 1
        // looks at the last name alone.
        Estimation[] estimations = [Sample, new() { OwnerLastName = "Gagnon" }, new() { OwnerFirstName = "Tremblay" }];

        var results = estimations.Where(e => EstimationSearch.Matches(e, 1, "TREMB")).ToList();

        Assert.Equal([Sample], results);
    }

    [Theory]
    [InlineData(0, "2024")]
    [InlineData(2, "mar")]
    [InlineData(3, "889")]
    [InlineData(4, "a004")]
    [InlineData(5, "hon")]
    [InlineData(6, "CIVIC")]
    [InlineData(7, "ro# 45")]
    [InlineData(8, "est0042")]
    [InlineData(99, "2024")]
    public void EachSortColumnSearchesItsField(int orderBy, string searchFor)
    {
        Assert.True(EstimationSearch.Matches(Sample, orderBy, searchFor));
    }

    [Theory]
    [InlineData(5, "Civic")]
    [InlineData(0, "Honda")]
    [InlineData(1, "  ")]
    public void OtherColumnsAndBlankSearchesDoNotMatch(int orderBy, string searchFor)
    {
        Assert.False(EstimationSearch.Matches(Sample, orderBy, searchFor));
    }
}
