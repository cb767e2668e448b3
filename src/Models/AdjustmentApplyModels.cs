/*
 * Request and response shapes for applying adjustments to estimate rows. The request carries the
 * shop discount, the make, an optional parts match and the rows to process. The response reports
 * success or an error, and returns one result row per processed line, matched back to the input by
 * LineNum.
 */
using ZenbeVo.Desktop.ViewModels;
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public sealed class AdjustmentApplyRequest
{
    public double ShopDiscount { get; set; }
    public string? Make { get; set; }
    public EmsPartsMatchDto? PartsMatch { get; set; }
    public List<AdjustmentApplyRow> Rows { get; set; } = [];
}

public sealed class AdjustmentApplyRow
{
    public int LineNum { get; set; }
    /// <summary>
    /// The enum is read and written as its member name rather than its number, so the JSON text
    /// must match a ProcessType member name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ProcessType Action { get; set; }
    public string? PartsTypeCode { get; set; }
    public string? PartsTypeName { get; set; }
    public string? Description { get; set; }
    public string? PartsNum { get; set; }
    public string? AltPartsNum { get; set; }
    public double Amount { get; set; }
}

public sealed class AdjustmentApplyResponse
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public List<AdjustmentApplyResultRow> Rows { get; set; } = [];
    /// <summary>
    /// The next two properties are JsonIgnore, so they never come from the response body and are
    /// only ever set by code after the call.
    /// </summary>
    [JsonIgnore]
    public int? HttpStatusCode { get; set; }
    [JsonIgnore]
    public bool InvalidServerResponse { get; set; }
}

public sealed class AdjustmentApplyResultRow
{
    public int LineNum { get; set; }
    public bool Calculated { get; set; }
    public double AmtAfterDisc { get; set; }
    public string? PartsTypeCode { get; set; }
    public string? PartsTypeName { get; set; }
    public string? PartsNum { get; set; }
    public string? AltPartsNum { get; set; }
}
