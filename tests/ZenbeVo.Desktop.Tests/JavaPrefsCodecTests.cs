/*
 * Checks the codec for Java preference key names and the mapping of decoded keys to this program's
 * preference names. In the encoded form a slash before a letter marks it as uppercase, a doubled
 * slash is a literal slash, and a slash plus u plus four hex digits is that character.
 */
using Xunit;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Tests;

public class JavaPrefsCodecTests
{
    [Fact]
    public void DecodesAndMapsAJavaPreferenceName()
    {
        var key = JavaPrefsCodec.Decode("/c/l/i/e/n/t");

        // TryMap hands the mapped name back through its out parameter; here CLIENT maps to itself.
        Assert.True(JavaPreferenceMap.TryMap(key, out var mapped));
        Assert.Equal("CLIENT", mapped);
        Assert.Equal("/c/l/i/e/n/t", JavaPrefsCodec.Encode("CLIENT"));
    }

    [Theory]
    [InlineData("/shop///a1", "Shop/A1")]
    [InlineData("/u00e9t/u00e9", "été")]
    [InlineData("/u00g1", "U00g1")]
    [InlineData("abc/", "abc")]
    [InlineData(null, "")]
    public void DecodeReadsEachEscape(string? encoded, string expected)
    {
        Assert.Equal(expected, JavaPrefsCodec.Decode(encoded));
    }

    [Theory]
    [InlineData("Shop/A1 été")]
    [InlineData("")]
    public void EncodeRoundTripsThroughDecode(string value)
    {
        Assert.Equal(value, JavaPrefsCodec.Decode(JavaPrefsCodec.Encode(value)));
    }

    [Theory]
    [InlineData(" STATION ", true, "STATION")]
    [InlineData("installpath", false, "")]
    [InlineData("migration_completed", false, "")]
    [InlineData("  ", false, "")]
    public void TryMapTrimsAndSkipsInstallKeys(string? javaKey, bool expected, string expectedKey)
    {
        Assert.Equal(expected, JavaPreferenceMap.TryMap(javaKey, out var mapped));
        Assert.Equal(expectedKey, mapped);
    }
}
