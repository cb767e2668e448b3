/*
 * Reads two meta tags, a timestamp and a message title, from an HTML string and returns them as a
 * MessageMetadata. A tag that is missing or a timestamp that won't parse gives null for that
 * value.
 */
using System.Text.RegularExpressions;

namespace ZenbeVo.Desktop.Services;

internal static partial class MessageMetadataParser
{
    [GeneratedRegex("<meta\\s+name=\"pk-timestamp\"\\s+content=\"([^\"]+)\">")]
    private static partial Regex TimestampPattern();

    [GeneratedRegex("<meta\\s+name=\"pk-message-title\"\\s+content=\"([^\"]+)\">")]
    private static partial Regex TitlePattern();

    internal static MessageMetadata Parse(string html)
    {
        // A null html is matched as an empty string, so both values come back null instead of
        // throwing.
        var timestampMatch = TimestampPattern().Match(html ?? string.Empty);
        var titleMatch = TitlePattern().Match(html ?? string.Empty);
        return new MessageMetadata(
            timestampMatch.Success ? ParseTimestamp(timestampMatch.Groups[1].Value) : null,
            titleMatch.Success ? titleMatch.Groups[1].Value : null);
    }

    private static DateTime? ParseTimestamp(string value)
    {
        // A trailing offset without a colon, such as +0530, is rewritten to +05:30, because the
        // zzz specifier needs the colon form. A value that still doesn't fit the exact pattern
        // yields null.
        var normalised = Regex.Replace(value, @"([+-]\d{2})(\d{2})$", "$1:$2");
        if (DateTimeOffset.TryParseExact(normalised, "yyyy-MM-dd HH:mm:ss zzz",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed.UtcDateTime;

        return null;
    }
}
