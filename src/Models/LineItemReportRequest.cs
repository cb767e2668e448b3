/*
 * JSON request grouping an estimate's RO, claim and estimate ids, VIN and vehicle text with a list
 * of LineItemReportItemDto rows. Strings start empty and LineItems starts as an empty list, so an
 * unfilled request still serializes without nulls.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class LineItemReportRequest
{
    [JsonPropertyName("roNumber")]
    public string? RoNumber { get; set; } = string.Empty;

    [JsonPropertyName("claimNumber")]
    public string? ClaimNumber { get; set; } = string.Empty;

    [JsonPropertyName("estimateId")]
    public string? EstimateId { get; set; } = string.Empty;

    [JsonPropertyName("vin")]
    public string Vin { get; set; } = string.Empty;

    [JsonPropertyName("vehicle")]
    public string? Vehicle { get; set; } = string.Empty;

    [JsonPropertyName("lineItems")]
    public List<LineItemReportItemDto> LineItems { get; set; } = new();
}

/// <summary>
/// One report row: line number, part type name, description, part number, quantity and the amount
/// after discount as a double.
/// </summary>
public sealed class LineItemReportItemDto
{
    [JsonPropertyName("lineNum")]
    public int LineNum { get; set; }

    [JsonPropertyName("partsTypeName")]
    public string? PartsTypeName { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; } = string.Empty;

    [JsonPropertyName("partsNum")]
    public string? PartsNum { get; set; } = string.Empty;

    [JsonPropertyName("qty")]
    public int Qty { get; set; }

    [JsonPropertyName("amtAfterDisc")]
    public double AmtAfterDisc { get; set; }
}
