/*
 * JSON-mapped tax entry with a region, name and rate; each is nullable, so any may be absent from
 * the payload.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class Tax
{
    [JsonPropertyName("provinceState")]
    public string? ProvinceState { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("rate")]
    public double? Rate { get; set; }
}
