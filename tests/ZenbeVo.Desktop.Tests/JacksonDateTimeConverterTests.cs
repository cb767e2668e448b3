/*
 * Checks how the date fields of OrderedInvoice, EmsInfo and MessageSettings are read from and
 * written to JSON under the web serializer options. Instant dates accept epoch milliseconds as a
 * number, a fractional number or a numeric string, and ISO strings with any offset. They always
 * come back with Utc kind and are written as round-trip ISO text ending in Z. Wall-clock dates
 * such as FileDate drop any offset, keep Unspecified kind and are written without a zone. Null and
 * blank input give null, or the default DateTime where the field is not nullable.
 */
using System.Text.Json;
using Xunit;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Tests;

public class JacksonDateTimeConverterTests
{
    /// <summary>
    /// The single moment that every instant case must reach: 1700000000000 milliseconds after the
    /// Unix epoch. The cases below also spell it as 03:13:20 at +05:00.
    /// </summary>
    private static readonly DateTime Instant = new(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);

    [Fact]
    public void ReadsAndWritesAnInvoiceDate()
    {
        var invoice = JsonSerializer.Deserialize<OrderedInvoice>(
            """{"invoiceNumber":7,"invoiceDate":1700000000000}""", JsonSerializerOptions.Web)!;

        Assert.Equal(Instant, invoice.InvoiceDate);
        Assert.Equal(DateTimeKind.Utc, invoice.InvoiceDate!.Value.Kind);
        // Writing uses a seven-digit fraction and a Z suffix, not milliseconds, so a read followed
        // by a write changes the JSON form of the value.
        Assert.Contains("\"invoiceDate\":\"2023-11-14T22:13:20.0000000Z\"", JsonSerializer.Serialize(invoice, JsonSerializerOptions.Web));
    }

    [Theory]
    [InlineData("1700000000000.9")]
    [InlineData("\"1700000000000\"")]
    [InlineData("\"2023-11-15T03:13:20+05:00\"")]
    [InlineData("\"2023-11-14T22:13:20Z\"")]
    public void ReadsEveryServerFormAsUtc(string json)
    {
        // In this $$ raw string single braces stay literal JSON and double braces splice in the
        // case. The .9 case shows the fraction of a millisecond is dropped, not rounded up. The
        // +05:00 case shows the offset is subtracted: 03:13 minus five hours gives 22:13 on the
        // day before.
        var invoice = JsonSerializer.Deserialize<OrderedInvoice>($$"""{"invoiceDate":{{json}}}""", JsonSerializerOptions.Web)!;

        Assert.Equal(Instant, invoice.InvoiceDate);
        Assert.Equal(DateTimeKind.Utc, invoice.InvoiceDate!.Value.Kind);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("\" \"")]
    public void NullAndBlankReadAsNull(string json)
    {
        // A single space counts as blank, so it yields null and not an error.
        Assert.Null(JsonSerializer.Deserialize<OrderedInvoice>($$"""{"invoiceDate":{{json}}}""", JsonSerializerOptions.Web)!.InvoiceDate);
    }

    [Theory]
    [InlineData("true")]
    [InlineData("\"soon\"")]
    public void OtherValuesThrow(string json)
    {
        // A boolean token or non-date text must fail with JsonException rather than fall back to
        // null.
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<OrderedInvoice>($$"""{"invoiceDate":{{json}}}""", JsonSerializerOptions.Web));
    }

    /// <summary>
    /// The +05:00 offset is discarded, not converted, so 05:00 stays 05:00. Fractions survive. Null
    /// or an empty string gives DateTime.MinValue because FileDate is not nullable.
    /// </summary>
    [Theory]
    [InlineData("\"2020-01-01T05:00:00+05:00\"", "2020-01-01T05:00:00")]
    [InlineData("\"2020-01-01T05:00:00.25\"", "2020-01-01T05:00:00.25")]
    [InlineData("null", "0001-01-01T00:00:00")]
    [InlineData("\"\"", "0001-01-01T00:00:00")]
    public void LocalDateTimeKeepsTheWallClock(string json, string expected)
    {
        var info = JsonSerializer.Deserialize<EmsInfo>($$"""{"fileDate":{{json}}}""", JsonSerializerOptions.Web)!;

        Assert.Equal(DateTimeKind.Unspecified, info.FileDate.Kind);
        Assert.Contains($"\"fileDate\":\"{expected}\"", JsonSerializer.Serialize(info, JsonSerializerOptions.Web));
    }

    [Fact]
    public void NullableLocalDateTimeReadsAndWritesNull()
    {
        // For nullable wall-clock fields, null must be written back as JSON null rather than
        // omitted or turned into MinValue.
        var settings = JsonSerializer.Deserialize<MessageSettings>("""{"messageTime":null}""", JsonSerializerOptions.Web)!;

        Assert.Null(settings.MessageTime);
        Assert.Contains("\"messageTime\":null", JsonSerializer.Serialize(settings, JsonSerializerOptions.Web));
    }
}
