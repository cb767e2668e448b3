/*
 * ViewModel for a dialog that issues one invoice for an inventory match of an estimate line item.
 * Initialize must run first: it stores the estimate, line item, match, parts-match data and a
 * callback, loads the cloud or workstation invoice preference, and fills the editable text fields
 * and quantity choices. Preview and Issue both run Validate, then build an Invoice or an
 * IssueInvoiceRequest from the parsed fields, the loaded preference and ResolveTaxes, and send it
 * to the API service. Preview opens the returned PDF; Issue refreshes the match's invoice list,
 * runs the callback, saves the issued PDF and closes through CloseAction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.Views;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.ViewModels;

/// <summary>ViewModel for invoice issuing.</summary>
public partial class IssueInvoiceViewModel : ObservableObject
{
    private readonly IZenbeVoApiService _apiService;
    private readonly IGlobalState _globalState;
    private readonly IPreferencesService _preferencesService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Set by Initialize and awaited after a successful issue with the inventory id, quantity,
    /// vendor flag and invoice number; IssueAsync skips it while it is null.
    /// </summary>
    private Func<long, int, bool, long, Task>? _onIssued;
    /// <summary>
    /// Line item quantity captured in Initialize; Validate caps the quantity at the smaller of this
    /// and the match quantity.
    /// </summary>
    private int _itemQty;
    /// <summary>
    /// True only while Initialize assigns UseCloudPreference, so the change handler neither writes
    /// the value back to storage nor reloads the preference partway through setup.
    /// </summary>
    private bool _suppressSourcePersist;

    /// <summary>
    /// Assigned by the view; Cancel and a successful issue invoke it, and both do nothing while it
    /// is null.
    /// </summary>
    public Action? CloseAction { get; set; }

    /// <summary>Raw invoice preference model with source-specific presentation values.</summary>
    public InvoicePreference InvoicePreference { get; private set; } = new();

    // Editable fields
    [ObservableProperty] private string partsNumber = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string location = string.Empty;
    [ObservableProperty] private string invoiceNumberText = string.Empty;
    [ObservableProperty] private int selectedQuantity = 1;
    [ObservableProperty] private string listPriceText = string.Empty;
    [ObservableProperty] private string costText = string.Empty;
    [ObservableProperty] private bool reduceInventory = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseWorkstationPreference))]
    [NotifyPropertyChangedFor(nameof(PreferenceSourceSummary))]
    private bool useCloudPreference = true;
    /// <summary>
    /// Inverse of UseCloudPreference; the setter acts only on true, so assigning false leaves the
    /// cloud flag as it is, and change notification comes from the attributes on
    /// useCloudPreference.
    /// </summary>
    public bool UseWorkstationPreference
    {
        get => !UseCloudPreference;
        set
        {
            if (value)
            {
                UseCloudPreference = false;
            }
        }
    }
    /// <summary>
    /// Shows the company name, or a placeholder when it is blank, followed by the source label,
    /// e.g. "Using: Acme — Cloud profile".
    /// </summary>
    public string PreferenceSourceSummary =>
        Loc.Format(
            "lb_pref_using",
            "Using: {0} — {1}",
            string.IsNullOrWhiteSpace(InvoicePreference.CompanyName) ? Loc.Get("lb_no_company_name", "(no company name)") : InvoicePreference.CompanyName,
            Loc.Get(UseCloudPreference ? "lb_pref_cloud" : "lb_pref_workstation", UseCloudPreference ? "Cloud profile" : "This workstation"));
    /// <summary>
    /// Set once in Initialize from CanChangePrice; IsPriceReadOnly is notified along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPriceReadOnly))]
    private bool canEditPrice;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;

    /// <summary>
    /// These defaults keep the members non-null before Initialize replaces them.
    /// </summary>
    private Estimation _estimation = new();
    private LineItemModel _lineItem = new();
    private InventoryMatchRow _match = new();
    private EmsPartsMatchDto _partsMatch = new();
    private string _allowChangePrice = "CLIENT";

    public ObservableCollection<int> QuantityOptions { get; } = [];

    public bool IsPriceReadOnly => !CanEditPrice;

    /// <summary>
    /// Saves the chosen source to global state and to the preferences key, then reloads the
    /// preference and refreshes the summary.
    /// </summary>
    partial void OnUseCloudPreferenceChanged(bool value)
    {
        if (_suppressSourcePersist) return;
        _globalState.UseClientReferenceAsDefault = value;
        _preferencesService.SetBoolean("default.invoice.preference.client", value);
        ApplySelectedPreference();
        OnPropertyChanged(nameof(PreferenceSourceSummary));
    }

    public IssueInvoiceViewModel(
        IZenbeVoApiService apiService,
        IGlobalState globalState,
        IPreferencesService preferencesService,
        IServiceProvider serviceProvider)
    {
        _apiService = apiService;
        _globalState = globalState;
        _preferencesService = preferencesService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Initialize from parent context.</summary>
    public void Initialize(
        Estimation estimation,
        LineItemModel lineItem,
        InventoryMatchRow match,
        int orderLimit,
        long nextInvoiceNumber,
        string allowChangePrice,
        EmsPartsMatchDto partsMatch,
        Func<long, int, bool, long, Task> onIssued)
    {
        _estimation = estimation;
        _lineItem = lineItem;
        _match = match;
        _partsMatch = partsMatch;
        _itemQty = lineItem.Qty;
        // A null mode falls back to "CLIENT", the same as the field default.
        _allowChangePrice = allowChangePrice ?? "CLIENT";
        _onIssued = onIssued;

        // The stored flag is read with the global default as fallback, and global state is synced
        // to it. ApplySelectedPreference is then called explicitly, because the handler is
        // suppressed here and does not fire at all when the value is unchanged.
        _suppressSourcePersist = true;
        UseCloudPreference = _preferencesService.GetBoolean(
            "default.invoice.preference.client",
            _globalState.UseClientReferenceAsDefault);
        _globalState.UseClientReferenceAsDefault = UseCloudPreference;
        _suppressSourcePersist = false;
        ApplySelectedPreference();

        PartsNumber = match.PartsNumber;
        Description = lineItem.Description;
        Location = match.Location;
        InvoiceNumberText = nextInvoiceNumber.ToString(CultureInfo.InvariantCulture);
        // Formats with a thousands separator, e.g. 1234.5 becomes "1,234.50"; TryParseMoney strips
        // the commas when reading it back.
        ListPriceText = match.ListPrice.ToString("#,##0.00", CultureInfo.InvariantCulture);
        CostText = match.Cost.ToString("#,##0.00", CultureInfo.InvariantCulture);

        CanEditPrice = CanChangePrice(match);

        QuantityOptions.Clear();
        // orderLimit 3 gives options 1, 2 and 3, with 1 selected. A zero or negative limit leaves
        // the list empty, so SelectedQuantity becomes 0, which Validate rejects.
        for (int i = 1; i <= Math.Max(orderLimit, 0); i++)
            QuantityOptions.Add(i);
        SelectedQuantity = QuantityOptions.FirstOrDefault();
    }

    [RelayCommand]
    private void EditPreference()
    {
        // The window comes from the service provider and is owned by the active window, or by
        // none. Tab 0 is the cloud profile and tab 1 the workstation. After the modal dialog
        // closes, the preference is reloaded so the summary matches what is stored then.
        var window = _serviceProvider.GetRequiredService<InvoicePreferencesWindow>();
        window.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive);
        window.SelectTab(UseCloudPreference ? 0 : 1);
        window.ShowDialog();
        ApplySelectedPreference();
        OnPropertyChanged(nameof(PreferenceSourceSummary));
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        string? validation = Validate();
        if (validation is not null)
        {
            StatusMessage = validation;
            MessageBox.Show(validation, Loc.Get("tt_invoice", "Invoice"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            // BuildInvoice calls long.Parse, which only runs after Validate has accepted the
            // invoice number.
            var invoice = BuildInvoice();

            // The server gets the two-letter UI language code, e.g. "en".
            string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            byte[] pdfBytes = await _apiService.PreviewInvoiceAsync(
                _globalState.ClientId, _globalState.Workstation, _globalState.MachineId,
                invoice, lang);

            // An empty byte array is treated as a server failure and nothing is saved.
            if (pdfBytes.Length == 0)
            {
                StatusMessage = Loc.Get("ms_pdf_server_failed", "Failed to generate PDF from server.");
                MessageBox.Show(
                    StatusMessage,
                    Loc.Get("tt_error", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The file name combines the invoice number and a local timestamp, e.g.
            // Invoice_1042_20240101120000.pdf.
            string tempPath = PdfDocumentHelper.Save(
                pdfBytes,
                $"Invoice_{invoice.InvoiceNumber}_{DateTime.Now:yyyyMMddHHmmss}.pdf");
            PdfDocumentHelper.Open(tempPath);
        }
        catch (Exception ex)
        {
            // Any exception ends up as a status and message box; IsBusy is reset in finally
            // whatever path is taken.
            StatusMessage = ex.Message;
            MessageBox.Show(ex.Message, Loc.Get("tt_error", "Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task IssueAsync()
    {
        string? validation = Validate();
        if (validation is not null)
        {
            StatusMessage = validation;
            MessageBox.Show(validation, Loc.Get("tt_invoice", "Invoice"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            var request = BuildIssueRequest();
            var response = await _apiService.IssueInvoiceAsync(
                _globalState.ClientId, _globalState.Workstation, _globalState.MachineId, request);

            if (!response.Success)
            {
                StatusMessage = response.Message;
                MessageBox.Show(response.Message, Loc.Get("tt_invoice", "Invoice"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Replaces the match's invoice list with the server's list, or an empty one when it is
            // null, so later duplicate and quantity checks in Validate see the new invoice.
            _match.Invoices = response.Invoices ?? [];

            // Runs only when a callback exists and the match has an inventory id; it is awaited
            // before the PDF is fetched.
            if (_onIssued is not null && _match.InventoryId is not null)
                await _onIssued(_match.InventoryId.Value, request.Qty, _match.IsVendor, request.InvoiceNumber);

            // Looks up the new invoice by number in the response; if it is missing or has no Id,
            // no PDF is fetched, but the dialog still closes.
            var issued = response.Invoices?.FirstOrDefault(invoice => invoice.InvoiceNumber == request.InvoiceNumber);
            if (issued?.Id is not null)
            {
                string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                byte[] pdf = await _apiService.GetInvoicePdfAsync(
                    _globalState.ClientId,
                    _globalState.Workstation,
                    _globalState.MachineId,
                    issued.Id.Value,
                    lang);
                // An empty PDF is skipped without any message.
                if (pdf.Length > 0)
                {
                    string path = PdfDocumentHelper.Save(
                        pdf,
                        $"Invoice_{issued.InvoiceNumber}_{DateTime.Now:yyyyMMddHHmmss}.pdf");
                    var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
                    PdfDocumentHelper.PromptAfterSave(owner, path);
                }
            }
            CloseAction?.Invoke();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            // The issue path shows the full exception text, while preview shows only the message.
            MessageBox.Show(ex.ToString(), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseAction?.Invoke();

    /// <summary>Loads the invoice preference from the selected cloud or workstation source.</summary>
    internal void ApplySelectedPreference()
    {
        // The cloud source loads from the company invoice preference. The workstation source loads
        // through the preferences service, keyed by the company preference's client, which may be
        // null.
        InvoicePreference = UseCloudPreference
            ? InvoicePreferenceLocalStore.LoadCloud(_globalState.CompanyInvoicePreference)
            : InvoicePreferenceLocalStore.Load(
                _preferencesService,
                _globalState.CompanyInvoicePreference?.Client);
        OnPropertyChanged(nameof(InvoicePreference));
        OnPropertyChanged(nameof(PreferenceSourceSummary));
    }

    /// <summary>Validates input.</summary>
    internal string? Validate()
    {
        // Trims the bound fields and writes them back, so validating also changes what the view
        // shows. Checks run in order and the first failure's message is returned; null means the
        // input is valid.
        Description = Description?.Trim() ?? string.Empty;
        InvoiceNumberText = InvoiceNumberText?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(Description)) return Loc.Get("ms_desc_required", "Description is required.");
        if (Description.Length > 200) return Loc.Get("ms_desc_too_long", "Description is too long.");
        if (string.IsNullOrWhiteSpace(InvoiceNumberText)) return Loc.Get("ms_invoice_num_required", "Invoice number is required.");
        // Integer style accepts a sign and surrounding whitespace, so "-5" parses; only the
        // duplicate check follows for the number.
        if (!long.TryParse(InvoiceNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long invoiceNumber))
            return Loc.Get("ms_invoice_num_number", "Invoice number must be a number");
        // Duplicates are checked against every invoice on the match, voided ones included.
        if (_match.Invoices.Any(invoice => invoice.InvoiceNumber == invoiceNumber))
            return Loc.Get("ms_invoice_num_exists", "Invoice number already exists.");

        if (SelectedQuantity < 1) return Loc.Get("ms_qty_required", "Quantity is required.");

        // Check sum of active invoice Qty <= match Qty
        int maxQty = Math.Min(_itemQty, _match.Qty);
        foreach (var inv in _match.Invoices.Where(invoice => !invoice.IsVoided))
            maxQty -= inv.Qty;
        if (maxQty < SelectedQuantity) return Loc.Get("ms_qty_exceeds", "Quantity exceeds available inventory.");

        // A blank price or cost falls back to the match value and passes.
        if (!TryParseMoney(ListPriceText, _match.ListPrice, out _))
            return Loc.Get("ms_list_price_numeric", "List price must be numeric.");
        if (!TryParseMoney(CostText, _match.Cost, out _))
            return Loc.Get("ms_cost_numeric", "Cost must be numeric.");

        return null;
    }

    /// <summary>Build Invoice for Preview.</summary>
    private Invoice BuildInvoice()
    {
        // The parse result is ignored because Validate has already accepted the text. The preview
        // date is the local date as yyyy-MM-dd.
        TryParseMoney(ListPriceText, _match.ListPrice, out double price);
        var taxes = ResolveTaxes(out double taxRate);
        return new Invoice
        {
            InvoiceNumber = long.Parse(InvoiceNumberText, CultureInfo.InvariantCulture),
            InvoiceDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Description = Description,
            Vin = _estimation.Vin,
            PnId = _match.PnId,
            PartsNumber = _match.PartsNumber,
            Qty = SelectedQuantity,
            Price = price,
            InvoicePreference = InvoicePreference,
            SupplierTaxId = InvoicePreference.SupplierTaxId,
            Taxes = taxes,
            TaxRate = taxRate,
        };
    }

    /// <summary>Build issue request.</summary>
    private IssueInvoiceRequest BuildIssueRequest()
    {
        // Unlike the preview, the request carries cost, ReduceInventory and a full DateTime.
        // InventoryId becomes 0 when the match has none.
        TryParseMoney(ListPriceText, _match.ListPrice, out double price);
        TryParseMoney(CostText, _match.Cost, out double cost);
        var taxes = ResolveTaxes(out double taxRate);

        return new IssueInvoiceRequest
        {
            Vin = _estimation.Vin,
            EmsFileName = _estimation.FileName,
            InvoiceNumber = long.Parse(InvoiceNumberText, CultureInfo.InvariantCulture),
            Description = Description,
            InvoiceDate = DateTime.Now,
            InventoryId = _match.InventoryId ?? 0,
            Price = price,
            Cost = cost,
            Qty = SelectedQuantity,
            InvoicePreference = InvoicePreference,
            ReduceInventory = ReduceInventory,
            SupplierTaxId = InvoicePreference.SupplierTaxId,
            IsVendorInventory = _match.IsVendor,
            Taxes = taxes,
        };
    }

    /// <summary>
    /// For country "CAN", every catalog tax whose province matches the company province is used,
    /// and the rate is their sum, with a null Rate counted as 0; rates 5 and 9.975 give 14.975.
    /// Otherwise one tax is built from the supplier name and rate, and the rate is 0 when it is
    /// unset.
    /// </summary>
    private List<Tax> ResolveTaxes(out double taxRate)
    {
        if (string.Equals(_globalState.Country, "CAN", StringComparison.OrdinalIgnoreCase))
        {
            var catalogTaxes = (_globalState.Taxes ?? []).Where(tax =>
                string.Equals(tax.ProvinceState, InvoicePreference.CompanyProvince, StringComparison.OrdinalIgnoreCase)).ToList();
            taxRate = catalogTaxes.Sum(tax => tax.Rate ?? 0);
            return catalogTaxes;
        }

        taxRate = InvoicePreference.SupplierTaxRate ?? 0;
        return [new Tax { Name = InvoicePreference.SupplierTaxName, Rate = InvoicePreference.SupplierTaxRate }];
    }

    /// <summary>Determine whether price can be edited.</summary>
    private bool CanChangePrice(InventoryMatchRow match)
    {
        // The mode is matched case-insensitively. "CLIENT" allows editing when the match's client
        // id equals the current client id, ignoring case; "SAMEOWNER" defers to IsSameOwner; any
        // other mode forbids editing.
        return _allowChangePrice.ToUpperInvariant() switch
        {
            "CLIENT" => string.Equals(match.ClientId, _globalState.ClientId, StringComparison.OrdinalIgnoreCase),
            "SAMEOWNER" => IsSameOwner(match.ClientId),
            _ => false
        };
    }

    /// <summary>Returns true if the inventory site's client and the current user's client share the same owner.</summary>
    private bool IsSameOwner(string? partsClientId)
    {
        // Returns false when the id is blank, the id is not a parts-match client, the current
        // ClientInfo is not a ClientV3, or either owner id is null.
        if (string.IsNullOrWhiteSpace(partsClientId)) return false;
        if (!_partsMatch.Clients.TryGetValue(partsClientId, out var partsSite)) return false;

        var me = _globalState.ClientInfo as ClientV3;
        return me?.OwnerId is not null
            && partsSite.OwnerId is not null
            && me.OwnerId == partsSite.OwnerId;
    }

    /// <summary>
    /// Blank text yields the fallback and true. Otherwise commas are removed and the rest is parsed
    /// invariantly, so "1,234.50" gives 1234.5.
    /// </summary>
    private static bool TryParseMoney(string? text, double fallback, out double value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = fallback;
            return true;
        }
        return double.TryParse(
            text.Replace(",", "", StringComparison.Ordinal),
            NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
