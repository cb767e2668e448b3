/*
 * Mutable in-memory holder of client, workstation, tax, invoice and EMS settings behind
 * IGlobalState. Most members start at type defaults or empty collections. The exceptions are
 * LoadNumber 1, MuteInsurance, EnableOemOnly and UseClientReferenceAsDefault true, MarkRemovedType
 * "PAE", and Ad1RemoveFields seeded from DefaultAd1RemoveList.
 */
namespace ZenbeVo.Desktop.Models;

public class GlobalState : IGlobalState
{
    /// <summary>
    /// Fallback list that ParseAd1RemoveFields uses whenever its input is null, empty or
    /// whitespace.
    /// </summary>
    public const string DefaultAd1RemoveList =
        "INS_CO_ID,INS_CO_NM,CLM_OFC_ID,CLM_OFC_NM";

    public string? ClientId { get; set; }
    public string? MachineId { get; set; }
    public string? Workstation { get; set; }
    public int? WorkstationId { get; set; }
    public bool EnableDebug { get; set; }
    public MessageSettings? MessageSettings { get; set; }
    public List<string> Provinces { get; set; } = [];
    public string? Country { get; set; }
    public bool AllowIncludeAll { get; set; }
    public bool IncludeAllShowWarning { get; set; }
    public List<string> ApbOptionalMakes { get; set; } = [];
    public int PriceThreshold { get; set; }
    public bool ExtendLoadingPeriod { get; set; }
    public int LoadNumber { get; set; } = 1;
    public int LoadPeriod { get; set; }
    public double DefaultShopDiscount { get; set; }
    public double ServerShopDiscount { get; set; }
    public bool ApplyShopDiscount { get; set; }
    public string PdfEmsExportPath { get; set; } = "";
    public List<EmsSource> EmsSources { get; set; } = [];
    public List<PartsType> PartsTypes { get; set; } = [];
    public List<PartsAdjOperation> PartsAdjOperations { get; set; } = [];
    public List<string> ApbPatterns { get; set; } = [];
    public Client? ClientInfo { get; set; }
    public Dictionary<string, object> ConfigMap { get; set; } = [];
    public InvoicePreferenceV2 CompanyInvoicePreference { get; set; } = new();
    public List<Tax> Taxes { get; set; } = [];
    public List<Tax> ClientProvinceTaxes { get; set; } = [];
    public bool FixMtoC { get; set; }
    public string? FixMtoCType { get; set; }
    public bool MuteInsurance { get; set; } = true;
    public bool IfRemovePrivacy { get; set; }
    /// <summary>
    /// Passing null seeds the set from the default list, so a new instance starts with those four
    /// fields rather than an empty set.
    /// </summary>
    public HashSet<string> Ad1RemoveFields { get; set; } = ParseAd1RemoveFields(null);
    public bool EnableOemOnly { get; set; } = true;
    public bool UseClientReferenceAsDefault { get; set; } = true;
    public string MarkRemovedType { get; set; } = "PAE";

    /// <summary>
    /// Splits on commas, trims each entry, drops empty ones and builds a case-insensitive set, so
    /// duplicates differing only in case collapse. Example: "ins_co_id, ,CLM_OFC_NM" yields two
    /// entries, and Contains("INS_CO_ID") is true. A non-blank list replaces the defaults entirely
    /// instead of adding to them.
    /// </summary>
    public static HashSet<string> ParseAd1RemoveFields(string? list)
    {
        return (string.IsNullOrWhiteSpace(list) ? DefaultAd1RemoveList : list)
            .Split(',')
            .Select(field => field.Trim())
            .Where(field => field.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
