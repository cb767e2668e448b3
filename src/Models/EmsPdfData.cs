/*
 * JSON-mapped line read from a PDF: optional supplement tag, line number, part number and
 * description; the two strings default to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class EmsPdfData
{
    [JsonPropertyName("supplement")]
    public string? Supplement { get; set; }

    [JsonPropertyName("lineNumber")]
    public int LineNumber { get; set; }

    [JsonPropertyName("partNumber")]
    public string PartNumber { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}
