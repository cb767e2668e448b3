/*
 * Parts pricing and matching settings deserialized from JSON: a default shop discount, the list of
 * parts types, per-type discount tables, replacement and adjustment rules, and EMS source paths.
 * Each list starts empty, so a missing key yields an empty list. An explicit JSON null leaves the
 * list null. Nested classes are plain property bags bound by the camelCase names in their
 * attributes.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class PartsConfig
{
    [JsonPropertyName("defaultShopDiscount")]
    public double DefaultShopDiscount { get; set; }

    [JsonPropertyName("uploadTypes")]
    public List<string> UploadTypes { get; set; } = new();

    /// <summary>
    /// Each type's fields are read independently; no rule here stops Excluded and IsTarget from
    /// both being true.
    /// </summary>
    [JsonPropertyName("partsTypes")]
    public List<PartsType> PartsTypes { get; set; } = new();

    [JsonPropertyName("partsTypeTieredDiscs")]
    public List<PartsTypeTieredDisc> PartsTypeTieredDiscs { get; set; } = new();

    [JsonPropertyName("partsTypeExtraDiscs")]
    public List<PartsTypeExtraDisc> PartsTypeExtraDiscs { get; set; } = new();

    [JsonPropertyName("partsTypeShopDiscs")]
    public List<PartsTypeShopDisc> PartsTypeShopDiscs { get; set; } = new();

    [JsonPropertyName("partsReplaceTypes")]
    public List<PartsReplaceType> PartsReplaceTypes { get; set; } = new();

    [JsonPropertyName("emsSources")]
    public List<EmsSource> EmsSources { get; set; } = new();

    /// <summary>
    /// Same shape as EmsSources, kept as a separate list.
    /// </summary>
    [JsonPropertyName("oldEmsSources")]
    public List<EmsSource> OldEmsSources { get; set; } = new();

    [JsonPropertyName("partsAdjOperations")]
    public List<PartsAdjOperation> PartsAdjOperations { get; set; } = new();

    [JsonPropertyName("apbPatterns")]
    public List<string> ApbPatterns { get; set; } = new();
}

public class PartsType
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("desc")]
    public string? Desc { get; set; }

    [JsonPropertyName("targetPrefix")]
    public string? TargetPrefix { get; set; }

    /// <summary>
    /// Nullable, so a missing discount stays distinct from an explicit 0.
    /// </summary>
    [JsonPropertyName("discount")]
    public double? Discount { get; set; }

    /// <summary>
    /// The JSON keys "target" and "excludeTarget" map to C# names with an "Is" prefix, so renaming
    /// either side breaks the binding.
    /// </summary>
    [JsonPropertyName("target")]
    public bool IsTarget { get; set; }

    [JsonPropertyName("excluded")]
    public bool Excluded { get; set; }

    [JsonPropertyName("excludeTarget")]
    public bool IsExcludeTarget { get; set; }

    [JsonPropertyName("keepType")]
    public bool KeepType { get; set; }

    [JsonPropertyName("allowKeepType")]
    public bool AllowKeepType { get; set; }

    [JsonPropertyName("enforce")]
    public bool Enforce { get; set; }

    [JsonPropertyName("applyShopDiscount")]
    public bool ApplyShopDiscount { get; set; }
}

public class PartsReplaceType
{
    [JsonPropertyName("replaceParts")]
    public string? ReplaceParts { get; set; }

    [JsonPropertyName("replaceWith")]
    public string? ReplaceWith { get; set; }

    /// <summary>
    /// A plain integer code; this class assigns no meaning to its values.
    /// </summary>
    [JsonPropertyName("replaceType")]
    public int ReplaceType { get; set; }
}

public class PartsAdjOperation
{
    [JsonPropertyName("descMatchPattern")]
    public string? DescMatchPattern { get; set; }

    /// <summary>
    /// Held as the raw JSON string, not as the ProcessType enum used by AdjustmentApplyRow.Action.
    /// </summary>
    [JsonPropertyName("processType")]
    public string? ProcessType { get; set; }
}

public class PartsTypeTieredDisc
{
    [JsonPropertyName("partsType")]
    public string? PartsType { get; set; }

    /// <summary>
    /// Tiers are stored in the order the JSON lists them; nothing here sorts or validates them.
    /// </summary>
    [JsonPropertyName("tieredDisc")]
    public List<DiscountTier> TieredDisc { get; set; } = new();
}

public class DiscountTier
{
    /// <summary>
    /// Both values are doubles with no range check, so negative or zero values pass through
    /// unchanged.
    /// </summary>
    [JsonPropertyName("stepAmount")]
    public double StepAmount { get; set; }

    [JsonPropertyName("discIncrease")]
    public double DiscIncrease { get; set; }
}

public class PartsTypeExtraDisc
{
    [JsonPropertyName("partsType")]
    public string? PartsType { get; set; }

    [JsonPropertyName("discount")]
    public double Discount { get; set; }
}

public class PartsTypeShopDisc
{
    [JsonPropertyName("partsType")]
    public string? PartsType { get; set; }

    [JsonPropertyName("discount")]
    public double Discount { get; set; }
}

public class EmsSource
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("exportPath")]
    public string? ExportPath { get; set; }

    [JsonPropertyName("traderPath")]
    public string? TraderPath { get; set; }
}
