/*
 * Builds invoice preference view models from two sources. Load reads the supplier block and the
 * ship-to address from flat local preference keys, takes only the bill-to address from a cloud
 * client, and merges them through InvoicePreference.From. LoadCloud ignores the local keys and
 * takes both parts from a cloud company record. ParseRate turns the stored tax-rate text into a
 * number for Load.
 */
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Legacy local invoice fields. Cloud-config users use <see cref="LoadCloud"/> instead.
/// </summary>
public static class InvoicePreferenceLocalStore
{
    public const string DefaultPreferenceClientKey = "default.invoice.preference.client";

    /// <summary>
    /// These are the preference names Load reads through GetString, so a value saved under a
    /// different name reads back as empty.
    /// </summary>
    public const string CompanyName = "invoice.company.name";
    public const string CompanyAddress1 = "invoice.company.address1";
    public const string CompanyAddress2 = "invoice.company.address2";
    public const string CompanyCity = "invoice.company.city";
    public const string CompanyProvince = "invoice.company.province";
    public const string CompanyZip = "invoice.company.zip";
    public const string CompanyPhone = "invoice.company.phone";
    public const string CompanyEmail = "invoice.company.email";
    public const string SupplierTaxId = "invoice.supplier.tax.id";
    public const string SupplierTaxRate = "invoice.supplier.tax.rate";
    public const string SupplierTaxName = "invoice.supplier.tax.name";
    public const string ShipToName = "invoice.ship.to.name";
    public const string ShipToAddress1 = "invoice.ship.to.address1";
    public const string ShipToAddress2 = "invoice.ship.to.address2";
    public const string ShipToCity = "invoice.ship.to.city";
    public const string ShipToProvince = "invoice.ship.to.province";
    public const string ShipToZip = "invoice.ship.to.zip";

    public static InvoicePreference Load(
        IPreferencesService preferences,
        InvoicePreferenceClient cloudClient)
    {
        // A null cloud client is replaced by an empty one so the bill-to copies below never
        // dereference null. The bill-to fields then hold whatever that constructor gives.
        cloudClient ??= new InvoicePreferenceClient();

        // Every supplier field comes from local keys. A missing key reads as an empty string, and
        // a missing tax rate reads as "0", which parses to 0.
        var supplier = new InvoicePreferenceSupplier
        {
            CompanyName = preferences.GetString(CompanyName, string.Empty),
            CompanyAddress1 = preferences.GetString(CompanyAddress1, string.Empty),
            CompanyAddress2 = preferences.GetString(CompanyAddress2, string.Empty),
            CompanyCity = preferences.GetString(CompanyCity, string.Empty),
            CompanyProvince = preferences.GetString(CompanyProvince, string.Empty),
            CompanyZip = preferences.GetString(CompanyZip, string.Empty),
            CompanyPhone = preferences.GetString(CompanyPhone, string.Empty),
            CompanyEmail = preferences.GetString(CompanyEmail, string.Empty),
            SupplierTaxId = preferences.GetString(SupplierTaxId, string.Empty),
            SupplierTaxName = preferences.GetString(SupplierTaxName, string.Empty),
            SupplierTaxRate = ParseRate(preferences.GetString(SupplierTaxRate, "0")),
        };

        // The client mixes sources: the bill-to fields are copied from the cloud client and the
        // ship-to fields come from local keys.
        var client = new InvoicePreferenceClient
        {
            BillToName = cloudClient.BillToName,
            BillToAddress1 = cloudClient.BillToAddress1,
            BillToAddress2 = cloudClient.BillToAddress2,
            BillToCity = cloudClient.BillToCity,
            BillToProvince = cloudClient.BillToProvince,
            BillToZip = cloudClient.BillToZip,
            ShipToName = preferences.GetString(ShipToName, string.Empty),
            ShipToAddress1 = preferences.GetString(ShipToAddress1, string.Empty),
            ShipToAddress2 = preferences.GetString(ShipToAddress2, string.Empty),
            ShipToCity = preferences.GetString(ShipToCity, string.Empty),
            ShipToProvince = preferences.GetString(ShipToProvince, string.Empty),
            ShipToZip = preferences.GetString(ShipToZip, string.Empty),
        };

        return InvoicePreference.From(supplier, client);
    }

    /// <summary>
    /// Cloud-only view model: default supplier + cloud client (ignores legacy supplier keys).
    /// </summary>
    public static InvoicePreference LoadCloud(InvoicePreferenceV2 company)
    {
        company ??= new InvoicePreferenceV2();
        var suppliers = company.Suppliers ?? [];
        // The supplier is the first entry with IsDefault true, else the first entry, else a blank
        // supplier. For [A, B(default), C] this picks B, and for [A, B] with none marked it picks
        // A.
        var supplier = suppliers.FirstOrDefault(item => item.IsDefault == true)
            ?? suppliers.FirstOrDefault()
            ?? new InvoicePreferenceSupplier();
        var client = company.Client ?? new InvoicePreferenceClient();
        return InvoicePreference.From(supplier, client);
    }

    private static double ParseRate(string text)
    {
        // Invariant culture is tried first, then the current culture. "7.5" parses as 7.5 at once.
        // "7,5" fails the invariant parse because Float allows no group separator, then parses as
        // 7.5 on the second try under a culture that uses a comma as its decimal separator.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var rate)
            || double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out rate))
        {
            return rate;
        }

        // Text that neither culture can parse yields a rate of 0 instead of an exception.
        return 0;
    }
}
