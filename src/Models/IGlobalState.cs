/*
 * Contract for the shared settings, plus two default-implemented helpers that decide which folders
 * estimates come from. GetEstimateSources yields the configured EMS sources and uses
 * IsPdfEmsSourcePath to add the PDF export folder only when no configured source already points at
 * it. As interface defaults, both helpers are reachable only through an IGlobalState-typed
 * reference, not through a GlobalState variable.
 */
namespace ZenbeVo.Desktop.Models;

public interface IGlobalState
{
    string? ClientId { get; set; }
    string? MachineId { get; set; }
    string? Workstation { get; set; }
    int? WorkstationId { get; set; }
    bool EnableDebug { get; set; }
    MessageSettings? MessageSettings { get; set; }
    List<string> Provinces { get; set; }
    string? Country { get; set; }
    bool AllowIncludeAll { get; set; }
    bool IncludeAllShowWarning { get; set; }
    List<string> ApbOptionalMakes { get; set; }
    int PriceThreshold { get; set; }
    bool ExtendLoadingPeriod { get; set; }
    int LoadNumber { get; set; }
    int LoadPeriod { get; set; }
    double DefaultShopDiscount { get; set; }
    double ServerShopDiscount { get; set; }
    bool ApplyShopDiscount { get; set; }
    List<EmsSource> EmsSources { get; set; }
    string PdfEmsExportPath { get; set; }
    List<PartsType> PartsTypes { get; set; }
    List<PartsAdjOperation> PartsAdjOperations { get; set; }
    List<string> ApbPatterns { get; set; }
    Client? ClientInfo { get; set; }
    Dictionary<string, object> ConfigMap { get; set; }
    InvoicePreferenceV2 CompanyInvoicePreference { get; set; }
    List<Tax> Taxes { get; set; }
    List<Tax> ClientProvinceTaxes { get; set; }
    bool FixMtoC { get; set; }
    string? FixMtoCType { get; set; }
    bool MuteInsurance { get; set; }
    bool IfRemovePrivacy { get; set; }
    HashSet<string> Ad1RemoveFields { get; set; }
    bool EnableOemOnly { get; set; }
    bool UseClientReferenceAsDefault { get; set; }
    string MarkRemovedType { get; set; }

    /// <summary>
    /// Returns false whenever PdfEmsExportPath is blank, whatever path is passed. Otherwise both
    /// sides go through EmsPathAccess.Clean, lose a trailing separator and are compared ordinally
    /// ignoring case. After cleaning, paths that differ only by a trailing separator or letter case
    /// match.
    /// </summary>
    public bool IsPdfEmsSourcePath(string? path)
    {
        return !string.IsNullOrWhiteSpace(PdfEmsExportPath)
            && string.Equals(
                Path.TrimEndingDirectorySeparator(Helpers.EmsPathAccess.Clean(path)),
                Path.TrimEndingDirectorySeparator(Helpers.EmsPathAccess.Clean(PdfEmsExportPath)),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lazily yields each configured source in list order. It then appends a new "PDF to EMS"
    /// source with an empty TraderPath when a PDF export path is set and no configured ExportPath
    /// matches it, so that folder is never listed twice. Each enumeration rereads EmsSources and
    /// PdfEmsExportPath and creates a fresh synthetic entry.
    /// </summary>
    public IEnumerable<EmsSource> GetEstimateSources()
    {
        foreach (var source in EmsSources)
        {
            yield return source;
        }

        if (!string.IsNullOrWhiteSpace(PdfEmsExportPath) &&
            !EmsSources.Any(source => IsPdfEmsSourcePath(source.ExportPath)))
        {
            yield return new EmsSource
            {
                Name = "PDF to EMS",
                ExportPath = PdfEmsExportPath,
                TraderPath = ""
            };
        }
    }
}
