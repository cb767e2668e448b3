/*
 * Checks the static LaunchArgs helpers that read key=value launch arguments. FindParameter picks
 * the raw value for a key. ParseBoolean and ParseClientGroupId then turn that value into a flag or
 * a normalised group id.
 */
using Xunit;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Tests;

/// <summary>
/// Reads each launch option with the calls that App.ParseLaunchArgs makes.
/// </summary>
public class LaunchArgsTests
{
    [Fact]
    public void ReadsEveryLaunchOption()
    {
        // Key matching ignores case, so NO-IP-AUTO-REGISTER is found by its lowercase key. The
        // group id 007 comes back as 7, so the value is parsed as a number rather than passed
        // through as text.
        string[] args =
        [
            "client-group-id=007",
            "NO-IP-AUTO-REGISTER=True",
            "registry-local-machine=false",
            "start-in-background=true",
            "fix-m-c=C",
        ];

        Assert.Equal("7", LaunchArgs.ParseClientGroupId(LaunchArgs.FindParameter(args, "client-group-id")));
        Assert.True(LaunchArgs.ParseBoolean(LaunchArgs.FindParameter(args, "no-ip-auto-register")));
        Assert.False(LaunchArgs.ParseBoolean(LaunchArgs.FindParameter(args, "registry-local-machine")));
        Assert.True(LaunchArgs.ParseBoolean(LaunchArgs.FindParameter(args, "start-in-background")));
        Assert.Equal("C", LaunchArgs.FindParameter(args, "fix-m-c"));
    }

    [Theory]
    [InlineData(new[] { "fix-m-c=A", "fix-m-c=B" }, "A")]
    [InlineData(new[] { "fix-m-c=" }, "")]
    [InlineData(new[] { "fix-m-c", "fix-m-cx=1", "/fix-m-c=1" }, null)]
    [InlineData(new[] { null, "fix-m-c=a=b" }, "a=b")]
    [InlineData(null, null)]
    public void FindParameterTakesTheFirstKeyValueMatch(string?[]? args, string? expected)
    {
        Assert.Equal(expected, LaunchArgs.FindParameter(args!, "fix-m-c"));
    }

    [Theory]
    [InlineData(" TRUE ", true)]
    [InlineData("1", false)]
    [InlineData(null, false)]
    public void ParseBooleanAcceptsOnlyTrue(string? value, bool expected)
    {
        Assert.Equal(expected, LaunchArgs.ParseBoolean(value));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("-3")]
    [InlineData("abc")]
    [InlineData("99999999999")]
    public void ParseClientGroupIdRejectsAllButPositiveIntegers(string value)
    {
        Assert.Null(LaunchArgs.ParseClientGroupId(value));
    }
}
