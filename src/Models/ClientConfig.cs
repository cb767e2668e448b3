/*
 * Client settings read from JSON, each field bound to the camelCase key in its attribute. Fields
 * missing from the JSON keep the defaults set here. Nested MessageSettings also carries
 * "Effective" accessors that fall back to the same defaults when the JSON explicitly sends null.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class ClientConfig
{
    [JsonPropertyName("enableDebug")]
    public bool EnableDebug { get; set; }

    [JsonPropertyName("provinces")]
    public List<string> Provinces { get; set; } = new();

    [JsonPropertyName("wsId")]
    public int? WsId { get; set; }

    [JsonPropertyName("country")]
    public string? Country { get; set; }

    [JsonPropertyName("apbOptionalMakes")]
    public List<string> ApbOptionalMakes { get; set; } = new();

    /// <summary>
    /// 300 is used only when the key is absent; an explicit value, including 0, replaces it.
    /// </summary>
    [JsonPropertyName("priceThreshold")]
    public int PriceThreshold { get; set; } = 300;

    [JsonPropertyName("messageSettings")]
    public MessageSettings? MessageSettings { get; set; }

    [JsonPropertyName("allowIncludeAll")]
    public bool AllowIncludeAll { get; set; }

    [JsonPropertyName("showIncludeAllWarning")]
    public bool ShowIncludeAllWarning { get; set; }

    [JsonPropertyName("searchPartsVendor")]
    public bool SearchPartsVendor { get; set; }

    [JsonPropertyName("extendLoadingPeriod")]
    public bool ExtendLoadingPeriod { get; set; }

    [JsonPropertyName("defaultLoadingPeriod")]
    public int DefaultLoadingPeriod { get; set; }

    /// <summary>
    /// This starts at 1, while DefaultLoadingPeriod starts at 0 when its key is missing.
    /// </summary>
    [JsonPropertyName("defaultLoadingNumber")]
    public int DefaultLoadingNumber { get; set; } = 1;
}

public class MessageSettings
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sourceUrl")]
    public string? SourceUrl { get; set; }

    [JsonPropertyName("targetUrl")]
    public string? TargetUrl { get; set; }

    [JsonPropertyName("actionName")]
    public string? ActionName { get; set; }

    /// <summary>
    /// The defaults give 13:00:00 when the keys are absent, but an explicit JSON null still stores
    /// null; the Effective properties below cover that case.
    /// </summary>
    [JsonPropertyName("scheduledHour")]
    public int? ScheduledHour { get; set; } = 13;

    [JsonPropertyName("scheduledMinute")]
    public int? ScheduledMinute { get; set; } = 0;

    [JsonPropertyName("scheduledSecond")]
    public int? ScheduledSecond { get; set; } = 0;

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }

    [JsonPropertyName("contentRange")]
    public int? ContentRange { get; set; } = 1024;

    /// <summary>
    /// The custom converter named here parses this value instead of the default DateTime handling.
    /// </summary>
    [JsonPropertyName("messageTime")]
    [JsonConverter(typeof(JacksonLocalDateTimeNullableConverter))]
    public DateTime? MessageTime { get; set; }

    [JsonPropertyName("startDate")]
    public string? StartDate { get; set; }

    [JsonPropertyName("endDate")]
    public string? EndDate { get; set; }

    [JsonPropertyName("normalWindowSourceUrl")]
    public string? NormalWindowSourceUrl { get; set; }

    [JsonPropertyName("openInNativeBrowser")]
    public bool OpenInNativeBrowser { get; set; }

    [JsonPropertyName("nativeBrowserSourceUrl")]
    public string? NativeBrowserSourceUrl { get; set; }

    /// <summary>
    /// Unlike the other bools in this class, this one defaults to true when the key is absent.
    /// </summary>
    [JsonPropertyName("nativeBrowserOpenOnce")]
    public bool NativeBrowserOpenOnce { get; set; } = true;

    /// <summary>
    /// Get-only, so deserialization skips them. For example, a JSON null for ScheduledHour yields
    /// EffectiveScheduledHour 13.
    /// </summary>
    public int EffectiveScheduledHour => ScheduledHour ?? 13;
    public int EffectiveScheduledMinute => ScheduledMinute ?? 0;
    public int EffectiveScheduledSecond => ScheduledSecond ?? 0;
    /// <summary>
    /// Null, zero and negative values all fall back to 1024. For example, 0 gives 1024, -5 gives
    /// 1024 and 512 stays 512.
    /// </summary>
    public int EffectiveContentRange => ContentRange is > 0 ? ContentRange.Value : 1024;
}
