/*
 * Data shapes returned by the ZenbeVo API: client profile data and invoice preferences. ClientV3
 * extends Client with parts-search, pricing and configuration fields, and inherits every base JSON
 * property. InvoicePreferenceV2 pairs one client billing and shipping record with a list of
 * supplier records. Nullable numbers and bools let absent values stay distinct from zero or false.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class Client
{
    [JsonPropertyName("clientName")]
    public string? ClientName { get; set; }

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("address1")]
    public string? Address1 { get; set; }

    [JsonPropertyName("address2")]
    public string? Address2 { get; set; }

    [JsonPropertyName("city")]
    public string? City { get; set; }

    [JsonPropertyName("province")]
    public string? Province { get; set; }

    [JsonPropertyName("country")]
    public string? Country { get; set; }

    [JsonPropertyName("postCode")]
    public string? PostCode { get; set; }

    [JsonPropertyName("contactPerson")]
    public string? ContactPerson { get; set; }

    [JsonPropertyName("pdContactEmail")]
    public string? PdContactEmail { get; set; }
}

/// <summary>
/// Serializing or deserializing a ClientV3 also covers all of Client's properties under their own
/// JSON names.
/// </summary>
public class ClientV3 : Client
{
    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("ownerId")]
    public long? OwnerId { get; set; }

    [JsonPropertyName("apbMakes")]
    public List<string> ApbMakes { get; set; } = new();

    /// <summary>
    /// Same 300 default as ClientConfig.PriceThreshold, used only when the key is absent.
    /// </summary>
    [JsonPropertyName("priceThreshold")]
    public int PriceThreshold { get; set; } = 300;

    [JsonPropertyName("ownerHasMultipleFacilities")]
    public bool OwnerHasMultipleFacilities { get; set; }

    [JsonPropertyName("enablePartsSearch")]
    public bool EnablePartsSearch { get; set; }

    /// <summary>
    /// With System.Text.Json, values typed as object come back as JsonElement, so callers must
    /// check the JSON kind before converting.
    /// </summary>
    [JsonPropertyName("configuration")]
    public Dictionary<string, object?>? Configuration { get; set; }

    /// <summary>
    /// Nullable, so a missing scope stays distinguishable from 0.
    /// </summary>
    [JsonPropertyName("partsSearchScope")]
    public int? PartsSearchScope { get; set; }

    [JsonPropertyName("allowIncludeAll")]
    public bool AllowIncludeAll { get; set; }

    /// <summary>
    /// The initial empty set compares entries ordinally, ignoring case.
    /// </summary>
    [JsonPropertyName("inventorySources")]
    public HashSet<string> InventorySources { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("searchPartsVendor")]
    public bool SearchPartsVendor { get; set; }

    [JsonPropertyName("extendLoadingPeriod")]
    public bool ExtendLoadingPeriod { get; set; }
}

public class InvoicePreferenceV2
{
    /// <summary>
    /// Starts as a new empty object, so Client is not null when the key is missing; an explicit
    /// JSON null still sets it to null.
    /// </summary>
    [JsonPropertyName("client")]
    public InvoicePreferenceClient Client { get; set; } = new();

    [JsonPropertyName("suppliers")]
    public List<InvoicePreferenceSupplier> Suppliers { get; set; } = new();
}

public class InvoicePreferenceClient
{
    /// <summary>
    /// Both a numeric Id and a string ClientId are carried; they are separate keys in the JSON.
    /// </summary>
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("billToName")]
    public string? BillToName { get; set; }

    [JsonPropertyName("billToAddress1")]
    public string? BillToAddress1 { get; set; }

    [JsonPropertyName("billToAddress2")]
    public string? BillToAddress2 { get; set; }

    [JsonPropertyName("billToCity")]
    public string? BillToCity { get; set; }

    [JsonPropertyName("billToProvince")]
    public string? BillToProvince { get; set; }

    [JsonPropertyName("billToZip")]
    public string? BillToZip { get; set; }

    [JsonPropertyName("shipToName")]
    public string? ShipToName { get; set; }

    [JsonPropertyName("shipToAddress1")]
    public string? ShipToAddress1 { get; set; }

    [JsonPropertyName("shipToAddress2")]
    public string? ShipToAddress2 { get; set; }

    [JsonPropertyName("shipToCity")]
    public string? ShipToCity { get; set; }

    [JsonPropertyName("shipToProvince")]
    public string? ShipToProvince { get; set; }

    [JsonPropertyName("shipToZip")]
    public string? ShipToZip { get; set; }
}

public class InvoicePreferenceSupplier
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("companyName")]
    public string? CompanyName { get; set; }

    [JsonPropertyName("companyAddress1")]
    public string? CompanyAddress1 { get; set; }

    [JsonPropertyName("companyAddress2")]
    public string? CompanyAddress2 { get; set; }

    [JsonPropertyName("companyCity")]
    public string? CompanyCity { get; set; }

    [JsonPropertyName("companyZip")]
    public string? CompanyZip { get; set; }

    [JsonPropertyName("companyProvince")]
    public string? CompanyProvince { get; set; }

    [JsonPropertyName("companyPhone")]
    public string? CompanyPhone { get; set; }

    [JsonPropertyName("companyEmail")]
    public string? CompanyEmail { get; set; }

    [JsonPropertyName("supplierTaxId")]
    public string? SupplierTaxId { get; set; }

    [JsonPropertyName("supplierTaxName")]
    public string? SupplierTaxName { get; set; }

    /// <summary>
    /// Nullable, so an unset rate is distinct from a rate of 0.
    /// </summary>
    [JsonPropertyName("supplierTaxRate")]
    public double? SupplierTaxRate { get; set; }

    /// <summary>
    /// Nullable bool with three states: true, false, or not supplied.
    /// </summary>
    [JsonPropertyName("isDefault")]
    public bool? IsDefault { get; set; }
}
