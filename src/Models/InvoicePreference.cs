/*
 * Invoice header settings serialized to JSON, split into a seller half (company contact and
 * supplier tax fields) and a bill-to/ship-to half. From builds a whole instance from a supplier
 * part and a client part. ApplySupplier and ApplyClient overwrite one half of an existing instance
 * in place and leave the other half alone. A new property must be added to From and to the
 * matching Apply method, or copying will drop it.
 */
using System.Text.Json.Serialization;

namespace ZenbeVo.Desktop.Models;

public class InvoicePreference
{
    /// <summary>
    /// Neither From nor the Apply methods set Id, so an instance built by From has a null Id and an
    /// updated one keeps its own.
    /// </summary>
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("companyName")]
    public string CompanyName { get; set; } = string.Empty;

    [JsonPropertyName("companyAddress1")]
    public string CompanyAddress1 { get; set; } = string.Empty;

    [JsonPropertyName("companyAddress2")]
    public string CompanyAddress2 { get; set; } = string.Empty;

    [JsonPropertyName("companyCity")]
    public string CompanyCity { get; set; } = string.Empty;

    [JsonPropertyName("companyZip")]
    public string CompanyZip { get; set; } = string.Empty;

    [JsonPropertyName("companyProvince")]
    public string CompanyProvince { get; set; } = string.Empty;

    [JsonPropertyName("companyPhone")]
    public string CompanyPhone { get; set; } = string.Empty;

    [JsonPropertyName("companyEmail")]
    public string CompanyEmail { get; set; } = string.Empty;

    [JsonPropertyName("supplierTaxId")]
    public string SupplierTaxId { get; set; } = string.Empty;

    [JsonPropertyName("supplierTaxName")]
    public string SupplierTaxName { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other fields this one is nullable, and a null rate on the supplier is copied
    /// through unchanged.
    /// </summary>
    [JsonPropertyName("supplierTaxRate")]
    public double? SupplierTaxRate { get; set; }

    [JsonPropertyName("billToName")]
    public string BillToName { get; set; } = string.Empty;

    [JsonPropertyName("billToAddress1")]
    public string BillToAddress1 { get; set; } = string.Empty;

    [JsonPropertyName("billToAddress2")]
    public string BillToAddress2 { get; set; } = string.Empty;

    [JsonPropertyName("billToCity")]
    public string BillToCity { get; set; } = string.Empty;

    [JsonPropertyName("billToProvince")]
    public string BillToProvince { get; set; } = string.Empty;

    [JsonPropertyName("billToZip")]
    public string BillToZip { get; set; } = string.Empty;

    [JsonPropertyName("shipToName")]
    public string ShipToName { get; set; } = string.Empty;

    [JsonPropertyName("shipToAddress1")]
    public string ShipToAddress1 { get; set; } = string.Empty;

    [JsonPropertyName("shipToAddress2")]
    public string ShipToAddress2 { get; set; } = string.Empty;

    [JsonPropertyName("shipToCity")]
    public string ShipToCity { get; set; } = string.Empty;

    [JsonPropertyName("shipToProvince")]
    public string ShipToProvince { get; set; } = string.Empty;

    [JsonPropertyName("shipToZip")]
    public string ShipToZip { get; set; } = string.Empty;

    /// <summary>
    /// Copies every supplier field into the company side and every client field into the bill-to
    /// and ship-to side of a fresh instance. The result keeps no reference to either argument
    /// object.
    /// </summary>
    public static InvoicePreference From(InvoicePreferenceSupplier? supplier, InvoicePreferenceClient? client)
    {
        // A null argument is replaced by a newly constructed object, so that half takes whatever
        // such an object holds instead of throwing.
        supplier ??= new InvoicePreferenceSupplier();
        client ??= new InvoicePreferenceClient();

        return new InvoicePreference
        {
            CompanyName = supplier.CompanyName,
            CompanyAddress1 = supplier.CompanyAddress1,
            CompanyAddress2 = supplier.CompanyAddress2,
            CompanyCity = supplier.CompanyCity,
            CompanyZip = supplier.CompanyZip,
            CompanyProvince = supplier.CompanyProvince,
            CompanyPhone = supplier.CompanyPhone,
            CompanyEmail = supplier.CompanyEmail,
            SupplierTaxId = supplier.SupplierTaxId,
            SupplierTaxName = supplier.SupplierTaxName,
            SupplierTaxRate = supplier.SupplierTaxRate,
            BillToName = client.BillToName,
            BillToAddress1 = client.BillToAddress1,
            BillToAddress2 = client.BillToAddress2,
            BillToCity = client.BillToCity,
            BillToProvince = client.BillToProvince,
            BillToZip = client.BillToZip,
            ShipToName = client.ShipToName,
            ShipToAddress1 = client.ShipToAddress1,
            ShipToAddress2 = client.ShipToAddress2,
            ShipToCity = client.ShipToCity,
            ShipToProvince = client.ShipToProvince,
            ShipToZip = client.ShipToZip
        };
    }

    /// <summary>
    /// Overwrites only the eleven company and supplier tax fields; bill-to, ship-to and Id keep
    /// their values. Unlike From there is no null fallback, so a null supplier throws
    /// NullReferenceException on the first read.
    /// </summary>
    public void ApplySupplier(InvoicePreferenceSupplier supplier)
    {
        CompanyName = supplier.CompanyName;
        CompanyAddress1 = supplier.CompanyAddress1;
        CompanyAddress2 = supplier.CompanyAddress2;
        CompanyCity = supplier.CompanyCity;
        CompanyZip = supplier.CompanyZip;
        CompanyProvince = supplier.CompanyProvince;
        CompanyPhone = supplier.CompanyPhone;
        CompanyEmail = supplier.CompanyEmail;
        SupplierTaxId = supplier.SupplierTaxId;
        SupplierTaxName = supplier.SupplierTaxName;
        SupplierTaxRate = supplier.SupplierTaxRate;
    }

    /// <summary>
    /// Overwrites only the six bill-to and six ship-to fields, leaving the company, tax and Id
    /// fields as they were. A null client throws just as in ApplySupplier.
    /// </summary>
    public void ApplyClient(InvoicePreferenceClient client)
    {
        BillToName = client.BillToName;
        BillToAddress1 = client.BillToAddress1;
        BillToAddress2 = client.BillToAddress2;
        BillToCity = client.BillToCity;
        BillToProvince = client.BillToProvince;
        BillToZip = client.BillToZip;
        ShipToName = client.ShipToName;
        ShipToAddress1 = client.ShipToAddress1;
        ShipToAddress2 = client.ShipToAddress2;
        ShipToCity = client.ShipToCity;
        ShipToProvince = client.ShipToProvince;
        ShipToZip = client.ShipToZip;
    }
}
