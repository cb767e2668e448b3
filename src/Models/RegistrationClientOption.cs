/*
 * A client choice bound from JSON "oid" and "name" keys, with an IsOther flag that is never
 * serialized.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class RegistrationClientOption
{
    [JsonPropertyName("oid")]
    public string? Oid { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonIgnore]
    public bool IsOther { get; set; }

    /// <summary>
    /// Falls back to Oid when Name is null or empty.
    /// </summary>
    public string? DisplayName => string.IsNullOrEmpty(Name) ? Oid : Name;
}
