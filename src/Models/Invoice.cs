/*
 * JSON-mapped invoice line that also serves as a bindable row. Only IsVoided raises change
 * notifications, and each change also announces StatusText, the localized label derived from it.
 * TotalPrice and FormattedTotal are recomputed on every read from Qty, Price and TaxRate.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Models;

public class Invoice : INotifyPropertyChanged
{
    /// <summary>
    /// Written only through the IsVoided setter, which raises the change events.
    /// </summary>
    private bool _isVoided;

    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("vin")]
    public string? Vin { get; set; }

    [JsonPropertyName("emsFileName")]
    public string? EmsFileName { get; set; }

    [JsonPropertyName("pnId")]
    public long? PnId { get; set; }

    [JsonPropertyName("inventoryId")]
    public long? InventoryId { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("partsNumber")]
    public string? PartsNumber { get; set; }

    [JsonPropertyName("invoiceNumber")]
    public long? InvoiceNumber { get; set; }

    [JsonPropertyName("invoiceDate")]
    public string? InvoiceDate { get; set; }

    [JsonPropertyName("qty")]
    public int Qty { get; set; }

    [JsonPropertyName("price")]
    public double Price { get; set; }

    [JsonPropertyName("cost")]
    public double Cost { get; set; }

    [JsonPropertyName("taxRate")]
    public double TaxRate { get; set; }

    [JsonPropertyName("reducedQty")]
    public int ReducedQty { get; set; }

    [JsonPropertyName("voided")]
    public bool IsVoided
    {
        get => _isVoided;
        set
        {
            // Setting the value it already holds returns early, so no events fire.
            if (_isVoided == value)
                return;

            _isVoided = value;
            OnPropertyChanged();
            // StatusText has no setter of its own, so bound views learn of its change only from
            // this second notification.
            OnPropertyChanged(nameof(StatusText));
        }
    }

    [JsonPropertyName("supplierTaxId")]
    public string? SupplierTaxId { get; set; }

    [JsonPropertyName("isVendorInventory")]
    public bool? IsVendorInventory { get; set; }

    [JsonPropertyName("invoicePreference")]
    public InvoicePreference InvoicePreference { get; set; } = new();

    [JsonPropertyName("taxes")]
    public List<Tax>? Taxes { get; set; } = [];

    /// <summary>
    /// Applies TaxRate as a percent to the extended price: Qty 2, Price 10.00 and TaxRate 13 give 2
    /// × 10 × 1.13 = 22.60. The Taxes list does not enter this total.
    /// </summary>
    public double TotalPrice => Qty * Price * (1 + TaxRate / 100d);

    public string StatusText =>
        IsVoided
            ? Loc.Get("ms_status_voided", "VOIDED")
            : Loc.Get("ms_status_active", "ACTIVE");

    /// <summary>
    /// "C2" uses the current culture's currency symbol with two decimals.
    /// </summary>
    public string FormattedTotal => TotalPrice.ToString("C2");

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in "IsVoided" when the setter calls this without an argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
