/*
 * JSON filter with a VIN, start and end dates held as strings, and an invoice number; every member
 * is nullable, so any of them may be left unset.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class InvoiceSearchRequest
{
    [JsonPropertyName("vin")]
    public string? Vin { get; set; }

    [JsonPropertyName("startDate")]
    public string? StartDate { get; set; }

    [JsonPropertyName("endDate")]
    public string? EndDate { get; set; }

    [JsonPropertyName("invoiceNumber")]
    public long? InvoiceNumber { get; set; }
}
