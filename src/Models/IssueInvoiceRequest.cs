/*
 * JSON body for issuing one invoice line: invoice number, date, inventory id, item and
 * quantity/price data, the tax list and a full InvoicePreference. Unlike Invoice, the ids, date,
 * taxes and preference are non-nullable and start at default values, an empty list or a new
 * instance.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class IssueInvoiceRequest
{
    [JsonPropertyName("invoiceNumber")]
    public long InvoiceNumber { get; set; }

    /// <summary>
    /// Serialized with JacksonLocalDateTimeConverter instead of the default DateTime format.
    /// </summary>
    [JsonPropertyName("invoiceDate")]
    [JsonConverter(typeof(JacksonLocalDateTimeConverter))]
    public DateTime InvoiceDate { get; set; }

    [JsonPropertyName("inventoryId")]
    public long InventoryId { get; set; }

    [JsonPropertyName("vin")]
    public string Vin { get; set; } = string.Empty;

    [JsonPropertyName("emsFileName")]
    public string EmsFileName { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("qty")]
    public int Qty { get; set; }

    [JsonPropertyName("price")]
    public double Price { get; set; }

    [JsonPropertyName("cost")]
    public double Cost { get; set; }

    [JsonPropertyName("supplierTaxId")]
    public string? SupplierTaxId { get; set; }

    [JsonPropertyName("taxes")]
    public List<Tax> Taxes { get; set; } = [];

    [JsonPropertyName("invoicePreference")]
    public InvoicePreference InvoicePreference { get; set; } = new();

    /// <summary>
    /// Goes out as "vendorInventory", not as the "isVendorInventory" name that Invoice maps.
    /// </summary>
    [JsonPropertyName("vendorInventory")]
    public bool IsVendorInventory { get; set; }

    /// <summary>
    /// Defaults to true, so it is sent as true unless a caller clears it.
    /// </summary>
    [JsonPropertyName("reduceInventory")]
    public bool ReduceInventory { get; set; } = true;
}
