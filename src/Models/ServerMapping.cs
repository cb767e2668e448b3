/*
 * Data shapes exchanged as JSON for parts data. They include polling parameters, a vehicle's parts
 * list, a full line-item upload, match results keyed by client, vendor and part identifiers, debug
 * events and an audit record. ScheduledEstimatePayload bundles a vehicle, an upload and an audit
 * under one cache key. Most date properties use JacksonLocalDateTimeConverter, so they travel as
 * offset-less clock text. OrderedInvoice.InvoiceDate instead uses the UTC converter. Collections
 * and strings start non-null, so a freshly constructed object can be enumerated without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models
{
    /// <summary>
    /// Timing and selection settings. The defaults work out to a 100-second start delay, a
    /// 10-minute interval and 0.5 seconds between upload requests.
    /// </summary>
    public sealed class PartsParameters
    {
        /// <summary>
        /// Default is 100000.
        /// </summary>
        public int StartDelayInMilSecs { get; set; } = 100000;

        /// <summary>
        /// Default is 600000.
        /// </summary>
        public int IntervalInMilSecs { get; set; } = 600000;

        public int MaxFileId { get; set; }
        public int DoJob { get; set; }

        public int RetentionId { get; set; } = 2;

        public int MaxAgeId { get; set; } = -1;

        /// <summary>
        /// Represents the time in milliseconds to wait between upload requests, default value is 500 milliseconds.
        /// </summary>
        public int RequestIntervalInMilSecs { get; set; } = 500;
    }

    /// <summary>
    /// Represents the dto of single part coming from EMS
    /// </summary>
    public sealed class PartsItemDto
    {
        public string Desc { get; set; } = string.Empty;
        public string PartsNum { get; set; } = string.Empty;
        public int LineNumber { get; set; }
        public double Price { get; set; }
        public string AltPartsNum { get; set; } = string.Empty;
        /// <summary>
        /// CleanPn is the only nullable string here; the other strings default to empty.
        /// </summary>
        public string? CleanPn { get; set; }
        public string Type { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents the dto of EMS carrying information of parts data.
    /// </summary>
    public sealed class EmsVehicleDto
    {
        public string FileName { get; set; } = string.Empty;
        public string Year { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Vin { get; set; } = string.Empty;
        public string Insurer { get; set; } = string.Empty;
        public string ClaimNumber { get; set; } = string.Empty;
        public string ShopName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so an estimate with no parts serializes as [] rather than null.
        /// </summary>
        public List<PartsItemDto> PartsItemList { get; set; } = new List<PartsItemDto>();

        public int SearchScope { get; set; } = -1;

        /// <summary>
        /// Written as local clock text with no offset. If it is never set it stays
        /// DateTime.MinValue, which is written as "0001-01-01T00:00:00".
        /// </summary>
        [JsonConverter(typeof(JacksonLocalDateTimeConverter))]
        public DateTime EmsDate { get; set; }
        /// <summary>
        /// Set to DateTime.Now at construction, so a deserialized object that lacks this field
        /// keeps its construction time.
        /// </summary>
        [JsonConverter(typeof(JacksonLocalDateTimeConverter))]
        public DateTime LastModified { get; set; } = DateTime.Now;

        public bool DoSearch { get; set; }
        public bool SkipVendorParts { get; set; }
        public bool FromTask { get; set; }
        public bool AllowDuplicate { get; set; }

        /// <summary>
        /// An explicit JSON name. It defaults to true, so payloads that omit the field deserialize
        /// with it set.
        /// </summary>
        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Unlike the other lists, this one is null by default.
        /// </summary>
        public List<string>? NotificationEmails { get; set; }
    }

    /// <summary>
    /// Represents the Info of EMS carrying information of parts data.
    /// </summary>
    public sealed class EmsInfo
    {
        public string FileId { get; set; } = string.Empty;
        /// <summary>
        /// Uses the same offset-less local format as EmsVehicleDto.EmsDate.
        /// </summary>
        [JsonConverter(typeof(JacksonLocalDateTimeConverter))]
        public DateTime FileDate { get; set; }
        public string Vin { get; set; } = string.Empty;
        public string Insurance { get; set; } = string.Empty;
        public string ClaimNo { get; set; } = string.Empty;
        public string ClaimCity { get; set; } = string.Empty;
        public string ClaimCountry { get; set; } = string.Empty;
        public List<LineItemRecordDto> LineItems { get; set; } = new();
    }

    /// <summary>
    /// A flat record of one estimate line. Money and hour amounts are decimal here, whereas
    /// PartsItemDto.Price is a double.
    /// </summary>
    public sealed class LineItemRecordDto
    {
        public int LineNo { get; set; }
        public string? LineInd { get; set; }
        public int LineRef { get; set; }
        public string? TranCode { get; set; }
        public string? DbRef { get; set; }
        public int UnqSeq { get; set; }
        public string? WhoPays { get; set; }
        public string? LineDesc { get; set; }
        public string? PartType { get; set; }
        public bool PartDesJ { get; set; }
        public bool GlassFlag { get; set; }
        public string? OemPartno { get; set; }
        public bool PriceInc { get; set; }
        public bool AltPartI { get; set; }
        public bool TaxPart { get; set; }
        public decimal DbPrice { get; set; }
        public decimal ActPrice { get; set; }
        public bool PriceJ { get; set; }
        public bool CertPart { get; set; }
        public int PartQty { get; set; }
        public string? AltCoId { get; set; }
        public string? AltPartno { get; set; }
        public bool AltOverrd { get; set; }
        public string? AltPartm { get; set; }
        public decimal PrtDsmkP { get; set; }
        public decimal PrtDsmkM { get; set; }
        public string? ModLbrTy { get; set; }
        public decimal DbHrs { get; set; }
        public decimal ModLbHrs { get; set; }
        public bool LbrInc { get; set; }
        public string? LbrOp { get; set; }
        public bool LbrHrsJ { get; set; }
        public bool LbrTypJ { get; set; }
        public bool LbrOpJ { get; set; }
        public int PaintStg { get; set; }
        public int PaintTone { get; set; }
        public bool LbrTax { get; set; }
        public decimal LbrAmt { get; set; }
        public decimal MiscAmt { get; set; }
        public bool MiscSublt { get; set; }
        public bool MiscTax { get; set; }
        public string? BettType { get; set; }
        public decimal BettPctg { get; set; }
        public decimal BettAmt { get; set; }
        public bool BettTax { get; set; }
    }

    /// <summary>
    /// Lookup tables for match results. Clients and part-number mappings are keyed by string, and
    /// vendors, parts, prices and picture lists are keyed by int. System.Text.Json writes int keys
    /// as JSON property names.
    /// </summary>
    public sealed class EmsPartsMatchDto
    {
        public Dictionary<string, PartsMatchClientInfo> Clients { get; set; } = new();
        public Dictionary<int, PartsMatchVendorInfo> Vendors { get; set; } = new();
        public Dictionary<int, PartsMatchPartsInfo> Parts { get; set; } = new();
        public Dictionary<string, PkPnDto> PnMapping { get; set; } = new();
        public Dictionary<int, double> AmPriceMapping { get; set; } = new();
        public Dictionary<string, string> PnAltMapping { get; set; } = new();
        public HashSet<int> NewParts { get; set; } = new();
        public Dictionary<int, List<long>> InventoryWithPicture { get; set; } = new();
        /// <summary>
        /// Under System.Text.Json's default replace handling, an incoming DirectInvoice array
        /// builds a new set with the default case-sensitive comparer. The case-insensitive seeded
        /// set survives only when the field is absent.
        /// </summary>
        public string AllowChangePrice { get; set; } = "CLIENT";
        public HashSet<string> DirectInvoice { get; set; } = new(StringComparer.OrdinalIgnoreCase)
        {
            "CLIENT",
            "SAMEOWNER",
        };

        public List<OrderedInvoice> OrderedInvoices { get; set; } = new();
    }

    public sealed class PartsMatchClientInfo
    {
        public long? OwnerId { get; set; }
        public string ClientId { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string ContactNumber { get; set; } = "";
    }

    public sealed class PartsMatchVendorInfo
    {
        public int VendorId { get; set; }
        public string VendorName { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string ContactNumber { get; set; } = "";
    }

    public sealed class PartsMatchPartsInfo
    {
        public int LineNumber { get; set; }
        public List<MatchingPartsInfo> MatchResult { get; set; } = new();
        public List<VendorPartsInfo> VendorParts { get; set; } = new();
    }

    /// <summary>
    /// Has the same shape as VendorPartsInfo but carries ClientId and an InventorySource that
    /// defaults to "CLIENT" instead of VendorId. Its sets use default case-sensitive comparers.
    /// </summary>
    public sealed class MatchingPartsInfo
    {
        public long? InventoryId { get; set; }
        public long? PnId { get; set; }
        public string ClientId { get; set; } = string.Empty;
        public HashSet<string> PartsNames { get; set; } = new();
        public string PartsNumber { get; set; } = string.Empty;
        public string CleanPn { get; set; } = string.Empty;
        public HashSet<string> AltNumbers { get; set; } = new();
        public string Type { get; set; } = string.Empty;
        public int? Qty { get; set; }
        public string Location { get; set; } = string.Empty;
        public string InventorySource { get; set; } = "CLIENT";
        public double? ListPrice { get; set; }
        public double? Cost { get; set; }
    }

    public sealed class VendorPartsInfo
    {
        public long? InventoryId { get; set; }
        public int? VendorId { get; set; }
        public long? PnId { get; set; }
        public HashSet<string> PartsNames { get; set; } = new();
        public string PartsNumber { get; set; } = string.Empty;
        public string CleanPn { get; set; } = string.Empty;
        public HashSet<string> AltNumbers { get; set; } = new();
        public string Type { get; set; } = string.Empty;
        public int? Qty { get; set; }
        public string Location { get; set; } = string.Empty;
        public double? ListPrice { get; set; }
        public double? Cost { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so an entry can arrive with only some of these fields set.
    /// </summary>
    public sealed class PkPnDto
    {
        public long? Id { get; set; }
        public string? Pn { get; set; }
        public string? Pkpn { get; set; }
        public string? Make { get; set; }
    }


    public sealed class OrderedInvoice
    {
        public long? InvoiceNumber { get; set; }
        /// <summary>
        /// Unlike the other dates in this file, this one accepts epoch milliseconds or ISO text and
        /// is written as UTC ending in Z.
        /// </summary>
        [JsonConverter(typeof(JacksonDateTimeConverter))]
        public DateTime? InvoiceDate { get; set; }
        public string Pn { get; set; } = "";
        public string PartsName { get; set; } = "";
        public int Qty { get; set; }
    }

    public sealed class DebugInfo
    {
        /// <summary>
        /// Events are grouped into lists under string keys, and each event records a description
        /// and a time.
        /// </summary>
        public Dictionary<string, List<DebugEvent>> Events { get; set; } = new();
        public int? WsId { get; set; }
    }

    public sealed class DebugEvent
    {
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Written in the offset-less local format.
        /// </summary>
        [JsonConverter(typeof(JacksonLocalDateTimeConverter))]
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// Its properties are init-only, so the bundle is fixed after construction. Each part defaults
    /// to a fresh empty object rather than null.
    /// </summary>
    public sealed class ScheduledEstimatePayload
    {
        public string CacheKey { get; init; } = string.Empty;
        public EmsVehicleDto Vehicle { get; init; } = new();
        public EmsInfo FullUpload { get; init; } = new();
        public ClientAd2AuditDto Ad2Audit { get; init; } = new();
    }

    /// <summary>
    /// Every string defaults to empty, so an Error of "" is indistinguishable from no error being
    /// set.
    /// </summary>
    public sealed class ClientAd2AuditDto
    {
        public string ClientId { get; set; } = string.Empty;
        public string Workstation { get; set; } = string.Empty;
        public string Estimate { get; set; } = string.Empty;
        public string Vin { get; set; } = string.Empty;
        public string Ad2FileName { get; set; } = string.Empty;
        public string RfCoNm { get; set; } = string.Empty;
        public string RfAddr1 { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }
}
