/*
 * JSON reply with a list of invoices, empty by default, and a nullable next invoice number.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class NewInvoiceResponse
{
    [JsonPropertyName("invoices")]
    public List<Invoice> Invoices { get; set; } = [];

    [JsonPropertyName("nextInvoiceNumber")]
    public long? NextInvoiceNumber { get; set; }
}
