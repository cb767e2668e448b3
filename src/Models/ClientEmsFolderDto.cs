/*
 * Keeps the JSON "source" and "target" values as raw JsonElement, leaving their shape to whatever
 * code reads them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class ClientEmsFolderDto
{
    [JsonPropertyName("source")]
    public JsonElement Source { get; set; }

    [JsonPropertyName("target")]
    public JsonElement Target { get; set; }
}
