/*
 * JSON body naming an invoice by Id and invoice number. ReturnQty is a plain flag that defaults to
 * false, while InventoryId and Qty are nullable and may be omitted.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class InvoiceVoidRequest
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("invoiceNumber")]
    public long? InvoiceNumber { get; set; }

    [JsonPropertyName("returnQty")]
    public bool ReturnQty { get; set; }

    [JsonPropertyName("inventoryId")]
    public long? InventoryId { get; set; }

    [JsonPropertyName("qty")]
    public int? Qty { get; set; }
}
