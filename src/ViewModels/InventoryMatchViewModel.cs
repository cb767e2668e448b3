/*
 * Puts client-inventory matches and vendor matches into one row shape and lets the user open an
 * invoice dialog for a chosen row. FromClient and FromVendor map the two source types to
 * InventoryMatchRow; only FromVendor sets VendorId, and IsVendor is derived from it.
 * InventoryMatchViewModel gets the estimation, line item, match rows, per-part counts and issue
 * callback from Initialize, which must run before OpenInvoiceAsync because _onIssued starts as
 * null!. OpenInvoiceAsync fetches the part's invoice history and works out how many units can
 * still be invoiced. If that number is positive, it opens IssueInvoiceWindow with that quantity
 * and the stored context.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.Views;

namespace ZenbeVo.Desktop.ViewModels;

/// <summary>One row of the inventory/vendor match list, normalized so both kinds of match
/// render identically.</summary>
public sealed class InventoryMatchRow
{
    public string PartsNumber { get; init; } = string.Empty;
    /// <summary>
    /// Part names joined with " | "; PartTooltip splits them back into separate lines.
    /// </summary>
    public string Descriptions { get; init; } = string.Empty;
    public string TypeName { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string OwnerName { get; init; } = string.Empty;
    public string ContactPerson { get; init; } = string.Empty;
    public string ContactNumber { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    /// <summary>
    /// InventoryId and PnId are filled for both kinds of match; VendorId is only set by FromVendor.
    /// </summary>
    public long? InventoryId { get; init; }
    public long? PnId { get; init; }
    public int? VendorId { get; init; }
    public int Qty { get; init; }
    public double ListPrice { get; init; }
    public double Cost { get; init; }
    public bool HasPicture { get; init; }
    /// <summary>
    /// Settable, unlike the other members, because OpenInvoiceAsync replaces it with the fetched
    /// history.
    /// </summary>
    public List<Invoice> Invoices { get; set; } = new();

    /// <summary>
    /// Three lines: the localized part-number prefix, the joined names, and the inventory id, which
    /// renders empty when null.
    /// </summary>
    public string PartDisplay
        => $"{Loc.Format("ms_pn_prefix", "PN# {0}", PartsNumber)}\n{Descriptions}\n{InventoryId}";
    public string PartTooltip
    {
        get
        {
            var lines = new List<string>
            {
                Loc.Format("ms_pn_prefix", "PN# {0}", PartsNumber)
            };
            // Empty pieces are removed and each name is trimmed, so "Bumper | Cover" gives the
            // lines "PN# X", "Bumper", "Cover".
            lines.AddRange(Descriptions.Split(
                [" | "],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return string.Join(Environment.NewLine, lines);
        }
    }
    /// <summary>
    /// "C2" formats the list price as currency with two decimals in the current culture.
    /// </summary>
    public string PriceDisplay
        => Loc.Format("ms_list_qty", "List Price: {0}  Qty: {1}", ListPrice.ToString("C2"), Qty);
    public string OwnerDisplay
        => $"{OwnerName}\n{ContactPerson} @ {ContactNumber}\n{Location}";
    public string PhotoDisplay => HasPicture ? Loc.Get("bt_photo", "Photo") : string.Empty;
    public bool IsVendor => VendorId.HasValue;

    /// <summary>
    /// CleanPn wins unless it is null or whitespace. A null PartsNames gives empty Descriptions,
    /// null Qty, ListPrice or Cost become 0, and a null client leaves the owner fields empty.
    /// </summary>
    public static InventoryMatchRow FromClient(
        MatchingPartsInfo part,
        PartsMatchClientInfo? client,
        bool hasPicture) => new()
    {
        InventoryId = part.InventoryId,
        PnId = part.PnId,
        PartsNumber = string.IsNullOrWhiteSpace(part.CleanPn) ? part.PartsNumber : part.CleanPn,
        Descriptions = string.Join(" | ", part.PartsNames ?? new HashSet<string>()),
        TypeName = part.Type,
        ClientId = part.ClientId,
        OwnerName = client?.ClientName ?? string.Empty,
        ContactPerson = client?.ContactPerson ?? string.Empty,
        ContactNumber = client?.ContactNumber ?? string.Empty,
        Location = part.Location,
        Qty = part.Qty ?? 0,
        ListPrice = part.ListPrice ?? 0,
        HasPicture = hasPicture,
        Cost = part.Cost ?? 0
    };

    /// <summary>
    /// Same mapping as FromClient, except it sets VendorId instead of ClientId, which makes
    /// IsVendor true.
    /// </summary>
    public static InventoryMatchRow FromVendor(
        VendorPartsInfo part,
        PartsMatchVendorInfo? vendor,
        bool hasPicture) => new()
    {
        InventoryId = part.InventoryId,
        PnId = part.PnId,
        PartsNumber = string.IsNullOrWhiteSpace(part.CleanPn) ? part.PartsNumber : part.CleanPn,
        Descriptions = string.Join(" | ", part.PartsNames ?? new HashSet<string>()),
        TypeName = part.Type,
        VendorId = part.VendorId,
        OwnerName = vendor?.VendorName ?? string.Empty,
        ContactPerson = vendor?.ContactPerson ?? string.Empty,
        ContactNumber = vendor?.ContactNumber ?? string.Empty,
        Location = part.Location,
        Qty = part.Qty ?? 0,
        ListPrice = part.ListPrice ?? 0,
        HasPicture = hasPicture,
        Cost = part.Cost ?? 0
    };
}

/// <summary>
/// Drives the Inventory/Vendor parts match results and opening the invoice window for a row.
/// </summary>
public partial class InventoryMatchViewModel : ObservableObject
{
    private readonly IZenbeVoApiService _apiService;
    private readonly IGlobalState _globalState;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Stays null until Initialize assigns it, after which it is passed on to the invoice window.
    /// </summary>
    private Func<long, int, bool, long, Task> _onIssued = null!;

    public ObservableCollection<InventoryMatchRow> Matches { get; } = new();
    [ObservableProperty] private InventoryMatchRow? _selectedMatch;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Placeholder instances that Initialize overwrites with the caller's context.
    /// </summary>
    private Estimation _estimation = new();
    private LineItemModel _lineItem = new();
    private EmsPartsMatchDto _partsMatch = new();
    private Dictionary<long, int> _filePartsCount = new();

    public InventoryMatchViewModel(
        IZenbeVoApiService apiService,
        IGlobalState globalState,
        IServiceProvider serviceProvider)
    {
        _apiService = apiService;
        _globalState = globalState;
        _serviceProvider = serviceProvider;
    }

    public void Initialize(
        Estimation estimation,
        LineItemModel lineItem,
        IEnumerable<InventoryMatchRow> rows,
        EmsPartsMatchDto partsMatch,
        IDictionary<long, int> filePartsCount,
        Func<long, int, bool, long, Task> onIssued)
    {
        _estimation = estimation;
        _lineItem = lineItem;
        _partsMatch = partsMatch;
        // Copied into a new dictionary, so later edits to the caller's dictionary do not change
        // the counts used here.
        _filePartsCount = new Dictionary<long, int>(filePartsCount);
        _onIssued = onIssued;
        // The same collection instance is cleared and refilled, so existing bindings keep working.
        Matches.Clear();
        foreach (var row in rows)
            Matches.Add(row);
    }

    /// <summary>
    /// Checks the invoice history of the row's part and, if quantity remains, opens the
    /// invoice window for it.
    /// </summary>
    public async Task OpenInvoiceAsync(InventoryMatchRow row, System.Windows.Window owner)
    {
        // A row with no stock is rejected before any API call.
        if (row.Qty <= 0)
        {
            System.Windows.MessageBox.Show(owner,
                Loc.Get("ms_no_inventory_part", "No inventory is available for this part."),
                Loc.Get("tt_inventory", "Inventory"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        IsLoading = true;
        StatusMessage = string.Empty;
        try
        {
            // WithNextId asks for the next invoice number together with the history; without that
            // number no invoice can be issued.
            var responseInvoice = await _apiService.GetInvoiceHistoryByPnAsync(
                _globalState.ClientId,
                _globalState.Workstation,
                _globalState.MachineId,
                new InvoiceHistoryByPnRequest
                {
                    Vin = _estimation.Vin,
                    EmsFileName = _estimation.FileName,
                    PnId = row.PnId,
                    WithNextId = true
                });

            if (responseInvoice.NextInvoiceNumber == null)
            {
                System.Windows.MessageBox.Show(owner,
                    Loc.Get("ms_no_invoice_number_avail", "No invoice number is available."),
                    Loc.Get("tt_invoice", "Invoice"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            row.Invoices = responseInvoice.Invoices ?? new List<Invoice>();
            // Starts from the file count for the part, or row.Qty when the part is missing, and
            // subtracts non-voided invoice quantities. Example: a count of 5, invoices of 2 and 1,
            // and a voided 4 leave 2. A null PnId is looked up under key 0.
            var fileCount = _filePartsCount.GetValueOrDefault(row.PnId ?? 0, row.Qty);
            foreach (var invoice in row.Invoices.Where(invoice => !invoice.IsVoided))
                fileCount -= invoice.Qty;
            if (fileCount <= 0)
            {
                System.Windows.MessageBox.Show(owner,
                    Loc.Get("ms_part_already_ordered", "This part has already been ordered."),
                    Loc.Get("tt_invoice", "Invoice"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Caps the remaining count by the line item's quantity; with 2 left and a line
            // quantity of 1, the window gets 1. A line quantity of 0 or less ends here.
            fileCount = Math.Min(fileCount, _lineItem.Qty);
            if (fileCount <= 0)
            {
                System.Windows.MessageBox.Show(owner,
                    Loc.Get("ms_no_inventory_part", "No inventory is available for this part."),
                    Loc.Get("tt_invoice", "Invoice"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The window is resolved from the service provider and owned by the caller's window.
            // It receives the capped quantity, the next invoice number, the price-change flag and
            // the issue callback.
            var invoiceWindow = _serviceProvider.GetRequiredService<IssueInvoiceWindow>();
            invoiceWindow.Owner = owner;
            invoiceWindow.ViewModel.Initialize(
                _estimation,
                _lineItem,
                row,
                fileCount,
                responseInvoice.NextInvoiceNumber.Value,
                _partsMatch.AllowChangePrice,
                _partsMatch,
                _onIssued);
            // ShowDialog blocks until the window closes, so IsLoading stays true for as long as
            // the dialog is open.
            invoiceWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            // Errors are kept in StatusMessage as well as shown to the user.
            StatusMessage = ex.Message;
            System.Windows.MessageBox.Show(owner, ex.Message,
                Loc.Get("tt_invoice", "Invoice"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Always clears the loading flag, including after the early returns.
            IsLoading = false;
        }
    }
}
