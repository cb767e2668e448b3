/*
 * Three System.Text.Json converters for DateTime properties. JacksonDateTimeConverter treats
 * values as UTC instants: it reads Unix epoch milliseconds or ISO text and writes round-trip ISO
 * text ending in Z. The other two converters share the static ReadLocal/WriteLocal helpers. These
 * treat values as offset-less wall-clock time and always return Kind Unspecified. The nullable
 * local converter handles JSON null itself before delegating, because ReadLocal turns null into
 * default(DateTime).
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

/// <summary>
/// Reads <see cref="DateTime"/> from Unix milliseconds (number or digit string) or ISO text as UTC; writes ISO 8601 round-trip text in UTC.
/// </summary>
public sealed class JacksonDateTimeConverter : JsonConverter<DateTime?>
{
    /// <summary>
    /// Number tokens are tried as Int64 first, then as a double truncated toward zero, so 1500.9 ms
    /// reads as 1500 ms. FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for values
    /// outside the DateTimeOffset range.
    /// </summary>
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case System.Text.Json.JsonTokenType.Null:
                return null;
            case System.Text.Json.JsonTokenType.Number:
                if (reader.TryGetInt64(out long asLong))
                    return DateTimeOffset.FromUnixTimeMilliseconds(asLong).UtcDateTime;
                if (reader.TryGetDouble(out double asDouble))
                    return DateTimeOffset.FromUnixTimeMilliseconds((long)asDouble).UtcDateTime;
                break;
            case System.Text.Json.JsonTokenType.String:
                string? str = reader.GetString();
                if (string.IsNullOrWhiteSpace(str))
                    return null;
                // The all-digits check makes signed strings such as "-5" or "+5", which
                // long.TryParse accepts, skip the epoch path and fall through to date parsing.
                if (long.TryParse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parsedLong)
                    && str.All(char.IsDigit))
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(parsedLong).UtcDateTime;
                }
                // Text carrying an offset is shifted to the matching UTC instant, so
                // "T08:00:00+02:00" reads as 06:00 UTC.
                if (DateTimeOffset.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dto))
                    return dto.UtcDateTime;
                // This fallback keeps the parsed clock time and only relabels it as UTC, with no
                // shift.
                if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                    return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                break;
        }

        // Booleans, arrays, objects, and numbers or strings that matched no branch all end here.
        throw new JsonException($"Unable to convert JSON token {reader.TokenType} to DateTime.");
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Local and Unspecified values are shifted by ToUniversalTime, which treats Unspecified as
        // local, so the output always has seven fractional digits and a trailing Z.
        writer.WriteStringValue(value.Value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// LocalDateTime-style JSON: ISO text parsed as local <see cref="DateTime"/>; local values → `yyyy-MM-dd'T'HH:mm:ss` or with up to 7 fractional digits (trailing zeros trimmed).
/// </summary>
public sealed class JacksonLocalDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Null tokens and blank strings give default(DateTime), which is MinValue, rather than
    /// throwing. Every parsed result is relabelled Unspecified.
    /// </summary>
    internal static DateTime ReadLocal(ref Utf8JsonReader reader)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
            return default;

        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            string? str = reader.GetString();
            if (string.IsNullOrWhiteSpace(str))
                return default;

            // The offset is dropped and the clock time is kept as written, so "T08:00:00+05:00"
            // reads as 08:00 and not as a converted local time.
            if (DateTimeOffset.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dto))
                return DateTime.SpecifyKind(dto.DateTime, DateTimeKind.Unspecified);

            if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
        }

        // Numbers, booleans and unparseable strings throw, because epoch milliseconds are not
        // accepted on this path.
        throw new JsonException($"Unable to convert JSON token {reader.TokenType} to LocalDateTime-style DateTime.");
    }

    internal static void WriteLocal(Utf8JsonWriter writer, DateTime value)
    {
        // Utc values are converted to the machine's local clock. Local and Unspecified values keep
        // their clock time unchanged.
        DateTime local = value.Kind == DateTimeKind.Utc
            ? value.ToLocalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Unspecified);

        // When the value is exactly on a whole second, the fraction is omitted entirely, giving
        // for example "T12:30:45".
        if (local.Ticks % TimeSpan.TicksPerSecond == 0)
        {
            writer.WriteStringValue(local.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            // Trailing zeros are trimmed from the seven-digit fraction, so 12:30:45.1200000
            // becomes "T12:30:45.12".
            writer.WriteStringValue(local.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.'));
        }
    }

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => ReadLocal(ref reader);

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => WriteLocal(writer, value);
}

/// <summary>
/// JSON null becomes null here, but a blank string still reaches ReadLocal and becomes
/// default(DateTime), not null.
/// </summary>
public sealed class JacksonLocalDateTimeNullableConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
            return null;
        return JacksonLocalDateTimeConverter.ReadLocal(ref reader);
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        JacksonLocalDateTimeConverter.WriteLocal(writer, value.Value);
    }
}
