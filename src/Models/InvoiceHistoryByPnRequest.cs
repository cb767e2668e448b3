/*
 * JSON body carrying an EMS file name, a VIN, an optional PnId and the withNextId flag; both
 * strings default to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class InvoiceHistoryByPnRequest
{
    [JsonPropertyName("emsFileName")]
    public string EmsFileName { get; set; } = string.Empty;

    [JsonPropertyName("pnId")]
    public long? PnId { get; set; }

    [JsonPropertyName("vin")]
    public string Vin { get; set; } = string.Empty;

    [JsonPropertyName("withNextId")]
    public bool WithNextId { get; set; }
}
