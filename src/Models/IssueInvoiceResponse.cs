/*
 * JSON reply with a success flag, a message, invoices and ids. Invoices and Message are nullable,
 * so a JSON null replaces their non-null defaults and readers should check them.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class IssueInvoiceResponse
{
    [JsonPropertyName("invoices")]
    public List<Invoice>? Invoices { get; set; } = [];

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; } = string.Empty;

    [JsonPropertyName("invoiceId")]
    public long? InvoiceId { get; set; }

    [JsonPropertyName("pnId")]
    public long? PnId { get; set; }
}
