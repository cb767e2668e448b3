/*
 * Checks MessageMetadataParser.Parse, which pulls the pk-timestamp and pk-message-title meta
 * values out of raw HTML and converts the timestamp to UTC. The parse is strict: only the
 * name-then-content tag order and a space-separated date, time and offset are recognised.
 */
using Xunit;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Tests;

public class MessageMetadataParserTests
{
    [Fact]
    public void ReadsTheTimestampAndTitleOfAMessage()
    {
        var html = """
            <html><head>
            <meta name="pk-timestamp" content="2024-03-15 13:00:00 -0500">
            <meta name="pk-message-title" content="Spring parts sale">
            </head></html>
            """;

        var metadata = MessageMetadataParser.Parse(html);

        // 13:00 at -0500 is 18:00 UTC. The kind must be Utc as well, not just the same ticks.
        Assert.Equal(new DateTime(2024, 3, 15, 18, 0, 0, DateTimeKind.Utc), metadata.TimestampUtc);
        Assert.Equal(DateTimeKind.Utc, metadata.TimestampUtc!.Value.Kind);
        Assert.Equal("Spring parts sale", metadata.Title);
    }

    [Theory]
    [InlineData("2024-03-15 18:30:00 +05:30")]
    [InlineData("2024-03-15 13:00:00 +0000")]
    public void TimestampOffsetIsReadWithOrWithoutAColon(string timestamp)
    {
        var metadata = MessageMetadataParser.Parse($"<meta name=\"pk-timestamp\" content=\"{timestamp}\">");

        Assert.Equal(new DateTime(2024, 3, 15, 13, 0, 0, DateTimeKind.Utc), metadata.TimestampUtc);
        Assert.Null(metadata.Title);
    }

    [Theory]
    [InlineData("<meta name=\"pk-timestamp\" content=\"2024-03-15 13:00:00 +0000\"/>")]
    [InlineData("<meta content=\"2024-03-15 13:00:00 +0000\" name=\"pk-timestamp\">")]
    [InlineData("<meta name=\"pk-timestamp\" content=\"2024-03-15T13:00:00Z\">")]
    [InlineData(null)]
    public void OtherMarkupOrFormatsGiveNoTimestamp(string? html)
    {
        Assert.Null(MessageMetadataParser.Parse(html!).TimestampUtc);
    }
}
