/*
 * Checks how EmsLoadingPolicy turns period and number indexes into a cutoff date and a file cap.
 * GetEffectiveIndex uses the local value only when an override is allowed and the local value is
 * not -1; otherwise it returns the server value.
 */
using Xunit;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Tests;

public class EmsLoadingPolicyTests
{
    /// <summary>
    /// A fixed Now keeps the expected dates independent of the clock.
    /// </summary>
    private static readonly DateTime Now = new(2024, 3, 15, 10, 0, 0);

    [Fact]
    public void LocalChoiceSetsThePeriodAndNumberWhenTheServerAllowsIt()
    {
        var period = EmsLoadingPolicy.GetEffectiveIndex(true, 1, 3);
        var number = EmsLoadingPolicy.GetEffectiveIndex(true, 0, 4);

        Assert.Equal(Now.AddDays(-90), EmsLoadingPolicy.GetCutoffDate(period, Now));
        Assert.Equal(500, EmsLoadingPolicy.GetMaxFiles(number));
    }

    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, -1)]
    public void ServerDefaultAppliesWithoutOverrideOrLocalChoice(bool allowLocalOverride, int localValue)
    {
        Assert.Equal(2, EmsLoadingPolicy.GetEffectiveIndex(allowLocalOverride, 2, localValue));
    }

    [Theory]
    [InlineData(0, "2024-03-12")]
    [InlineData(1, "2024-03-05")]
    [InlineData(2, "2024-02-14")]
    [InlineData(3, "2023-12-16")]
    [InlineData(4, "2023-09-17")]
    [InlineData(5, "2023-03-15")]
    [InlineData(6, "2014-03-15")]
    [InlineData(7, "2024-03-05")]
    public void CutoffDateFollowsTheLoadPeriod(int loadPeriod, string expectedDate)
    {
        Assert.Equal(DateTime.Parse(expectedDate, System.Globalization.CultureInfo.InvariantCulture).Add(Now.TimeOfDay), EmsLoadingPolicy.GetCutoffDate(loadPeriod, Now));
    }

    /// <summary>
    /// Index 4 gives 500 and 6 gives 9999, and the out-of-range 7 falls back to 50, the cap of
    /// index 0.
    /// </summary>
    [Theory]
    [InlineData(0, 50)]
    [InlineData(1, 100)]
    [InlineData(2, 150)]
    [InlineData(3, 200)]
    [InlineData(5, 1000)]
    [InlineData(6, 9999)]
    [InlineData(7, 50)]
    public void MaxFilesFollowsTheLoadNumber(int loadNumber, int expected)
    {
        Assert.Equal(expected, EmsLoadingPolicy.GetMaxFiles(loadNumber));
    }
}
