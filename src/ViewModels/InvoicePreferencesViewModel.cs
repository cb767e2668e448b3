/*
 * Backs an invoice-preferences window with two sets of editable fields. One set is saved to the
 * server through the API service: the supplier list and the client's Bill To and Ship To. The
 * other set is saved locally as string key/value pairs through the preferences service.
 * Construction fills both sets from the global state and the stored preferences. Each command then
 * validates its own set, asks for confirmation where it needs to, saves, and reports the result in
 * a message box. Picking a dropdown entry loads that supplier, or a blank new one, into the
 * Company fields, and for Canadian clients a province choice recomputes the tax name and rate from
 * the global tax table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace ZenbeVo.Desktop.ViewModels;

public partial class InvoicePreferencesViewModel : ObservableObject
{
    /// <summary>
    /// The API service saves and deletes on the server. The global state supplies provinces, taxes,
    /// client identity and the loaded invoice preference. The preferences service reads and writes
    /// the local tab's keys.
    /// </summary>
    private readonly IZenbeVoApiService _apiService;
    private readonly IGlobalState _globalState;
    private readonly IPreferencesService _preferencesService;

    /// <summary>
    /// Set by whoever owns the window; Cancel invokes it, and while it is null Cancel does nothing.
    /// </summary>
    public Action? CloseAction { get; set; }

    public ObservableCollection<InvoicePreferenceSupplier> Suppliers { get; } = new();
    /// <summary>
    /// Kept in step with Suppliers by ReloadSupplierDropdown: entry i names Suppliers[i], and one
    /// extra last entry stands for a new supplier, so after a reload this list holds
    /// Suppliers.Count + 1 items.
    /// </summary>
    public ObservableCollection<string> SupplierDisplayNames { get; } = new();
    public ObservableCollection<string> Provinces { get; } = new();

    /// <summary>
    /// Indexes SupplierDisplayNames. The value -1 means no selection, and the change handler
    /// returns early on it.
    /// </summary>
    [ObservableProperty] private int _selectedSupplierIndex = -1;

    /// <summary>
    /// Editor for the supplier selected on the server tab. PopulateSupplierFields fills these
    /// fields, and SaveSupplierAsync copies them back into _currentSupplier.
    /// </summary>
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _companyAddress1 = string.Empty;
    [ObservableProperty] private string _companyAddress2 = string.Empty;
    [ObservableProperty] private string _companyCity = string.Empty;
    [ObservableProperty] private string _selectedCompanyProvince = string.Empty;
    [ObservableProperty] private string _companyZip = string.Empty;
    [ObservableProperty] private string _companyPhone = string.Empty;
    [ObservableProperty] private string _companyEmail = string.Empty;
    [ObservableProperty] private string _companyTaxId = string.Empty;
    [ObservableProperty] private string _companyTaxName = string.Empty;
    [ObservableProperty] private double _companyTaxRate;
    [ObservableProperty] private bool _isDefaultSupplier;
    [ObservableProperty] private bool _isDeleteSupplierEnabled;
    /// <summary>
    /// Both read-only flags are set once in Initialize from IsCanadian, and nothing else in this
    /// class changes them.
    /// </summary>
    [ObservableProperty] private bool _isTaxFieldsReadOnly;

    [ObservableProperty] private string _billToName = string.Empty;
    [ObservableProperty] private string _billToAddress1 = string.Empty;
    [ObservableProperty] private string _billToAddress2 = string.Empty;
    [ObservableProperty] private string _billToCity = string.Empty;
    [ObservableProperty] private string _selectedBillToProvince = string.Empty;
    [ObservableProperty] private string _billToZip = string.Empty;

    [ObservableProperty] private string _shipToName = string.Empty;
    [ObservableProperty] private string _shipToAddress1 = string.Empty;
    [ObservableProperty] private string _shipToAddress2 = string.Empty;
    [ObservableProperty] private string _shipToCity = string.Empty;
    [ObservableProperty] private string _selectedShipToProvince = string.Empty;
    [ObservableProperty] private string _shipToZip = string.Empty;
    /// <summary>
    /// Checking this copies Bill To into Ship To once and locks Ship To editing; see
    /// OnIsShipToSameAsBillToChanged.
    /// </summary>
    [ObservableProperty] private bool _isShipToSameAsBillTo;
    [ObservableProperty] private bool _isShipToEditable = true;

    /// <summary>
    /// Local-tab counterparts of the fields above. They are loaded from and saved to the
    /// preferences service and are never passed to the API service.
    /// </summary>
    [ObservableProperty] private string _localCompanyName = string.Empty;
    [ObservableProperty] private string _localCompanyAddress1 = string.Empty;
    [ObservableProperty] private string _localCompanyAddress2 = string.Empty;
    [ObservableProperty] private string _localCompanyCity = string.Empty;
    [ObservableProperty] private string _localSelectedCompanyProvince = string.Empty;
    [ObservableProperty] private string _localCompanyZip = string.Empty;
    [ObservableProperty] private string _localCompanyPhone = string.Empty;
    [ObservableProperty] private string _localCompanyEmail = string.Empty;
    [ObservableProperty] private string _localCompanyTaxId = string.Empty;
    [ObservableProperty] private string _localCompanyTaxName = string.Empty;
    [ObservableProperty] private double _localCompanyTaxRate;
    [ObservableProperty] private bool _localIsTaxFieldsReadOnly;

    [ObservableProperty] private string _localBillToName = string.Empty;
    [ObservableProperty] private string _localBillToAddress1 = string.Empty;
    [ObservableProperty] private string _localBillToAddress2 = string.Empty;
    [ObservableProperty] private string _localBillToCity = string.Empty;
    [ObservableProperty] private string _localSelectedBillToProvince = string.Empty;
    [ObservableProperty] private string _localBillToZip = string.Empty;

    [ObservableProperty] private string _localShipToName = string.Empty;
    [ObservableProperty] private string _localShipToAddress1 = string.Empty;
    [ObservableProperty] private string _localShipToAddress2 = string.Empty;
    [ObservableProperty] private string _localShipToCity = string.Empty;
    [ObservableProperty] private string _localSelectedShipToProvince = string.Empty;
    [ObservableProperty] private string _localShipToZip = string.Empty;
    [ObservableProperty] private bool _isLocalShipToSameAsBillTo;
    [ObservableProperty] private bool _isLocalShipToEditable = true;

    /// <summary>
    /// The supplier being edited. It is either an element of Suppliers, the same object, so
    /// property edits show there too, or a fresh object made for the new-supplier entry, which
    /// joins Suppliers only after a successful save.
    /// </summary>
    private InvoicePreferenceSupplier? _currentSupplier;

    public InvoicePreferencesViewModel(
        IZenbeVoApiService apiService, 
        IGlobalState globalState,
        IPreferencesService preferencesService)
    {
        _apiService = apiService;
        _globalState = globalState;
        _preferencesService = preferencesService;
        
        // Everything is filled from in-memory global state and stored preferences; no API call is
        // made during construction.
        Initialize();
    }

    /// <summary>
    /// Order matters here: suppliers and the dropdown are set up before an index is chosen, and
    /// server-side Bill To is loaded before LoadLocalPreferences copies it.
    /// </summary>
    private void Initialize()
    {
        // Set tax fields as read-only for Canadian clients
        IsTaxFieldsReadOnly = IsCanadian;
        LocalIsTaxFieldsReadOnly = IsCanadian;

        // Populate provinces from global state
        if (_globalState.Provinces != null)
        {
            foreach (var province in _globalState.Provinces)
            {
                Provinces.Add(province);
            }
        }

        // Load suppliers
        var preference = _globalState.CompanyInvoicePreference ?? new InvoicePreferenceV2();
        
        if (preference.Suppliers != null)
        {
            foreach (var supplier in preference.Suppliers)
            {
                // Adds the same supplier objects the global preference holds, not copies, so edits
                // made through _currentSupplier also change the global list's entries.
                Suppliers.Add(supplier);
            }
        }
        
        // The dropdown must exist before any index is chosen, because the selection handler
        // compares the index with SupplierDisplayNames.Count - 1 to spot the new-supplier entry.
        ReloadSupplierDropdown();

        // Select default supplier
        if (Suppliers.Count == 0)
        {
            // With no suppliers, the dropdown holds only the new-supplier entry, so Count - 1 is
            // 0. Moving from -1 to 0 fires the change handler, which clears the Company fields and
            // picks a province.
            SelectedSupplierIndex = SupplierDisplayNames.Count - 1; // Select "Add New Supplier" option
        }
        else
        {
            var defaultSupplier = Suppliers.FirstOrDefault(s => s.IsDefault == true);
            if (defaultSupplier != null)
            {
                // The Suppliers index equals the dropdown index because the display list is built
                // in the same order. If several suppliers are marked default, the first one wins.
                SelectedSupplierIndex = Suppliers.IndexOf(defaultSupplier);
            }
            else
            {
                SelectedSupplierIndex = 0; // Select first supplier
            }
        }

        // Load Bill To / Ship To
        var client = preference.Client ?? new InvoicePreferenceClient();
        var clientInfo = _globalState.ClientInfo;

        // Each Bill To field falls back, field by field, to the client record when the saved value
        // is blank. For example, a saved BillToName of only spaces yields the client's ClientName,
        // or an empty string when ClientInfo is null.
        BillToName = string.IsNullOrWhiteSpace(client.BillToName) ? clientInfo?.ClientName ?? string.Empty : client.BillToName;
        BillToAddress1 = string.IsNullOrWhiteSpace(client.BillToAddress1) ? clientInfo?.Address1 ?? string.Empty : client.BillToAddress1;
        BillToAddress2 = string.IsNullOrWhiteSpace(client.BillToAddress2) ? clientInfo?.Address2 ?? string.Empty : client.BillToAddress2;
        BillToCity = string.IsNullOrWhiteSpace(client.BillToCity) ? clientInfo?.City ?? string.Empty : client.BillToCity;
        SelectedBillToProvince = string.IsNullOrWhiteSpace(client.BillToProvince) ? clientInfo?.Province ?? string.Empty : client.BillToProvince;
        BillToZip = string.IsNullOrWhiteSpace(client.BillToZip) ? clientInfo?.PostCode ?? string.Empty : client.BillToZip;

        // Ship To has no fallback to the client record; a null saved value becomes an empty
        // string.
        ShipToName = client.ShipToName ?? string.Empty;
        ShipToAddress1 = client.ShipToAddress1 ?? string.Empty;
        ShipToAddress2 = client.ShipToAddress2 ?? string.Empty;
        ShipToCity = client.ShipToCity ?? string.Empty;
        SelectedShipToProvince = client.ShipToProvince ?? string.Empty;
        ShipToZip = client.ShipToZip ?? string.Empty;

        // Load local preferences
        LoadLocalPreferences();
    }

    /// <summary>
    /// Rebuilds the display list from scratch. It must follow any add, remove or rename in
    /// Suppliers, so that dropdown indices keep matching the collection.
    /// </summary>
    private void ReloadSupplierDropdown()
    {
        SupplierDisplayNames.Clear();
        
        for (int i = 0; i < Suppliers.Count; i++)
        {
            var supplier = Suppliers[i];
            // Unnamed suppliers get a 1-based positional label, so a third supplier with a blank
            // name shows as "Supplier 3" with the default text. The label shifts if earlier
            // suppliers are removed.
            var displayName = string.IsNullOrWhiteSpace(supplier.CompanyName) 
                ? Loc.Format("ms_supplier_n", "Supplier {0}", i + 1)
                : supplier.CompanyName;
            SupplierDisplayNames.Add(displayName);
        }
        
        // Appended last on every rebuild; the selection handler relies on this position to
        // recognise the new-supplier choice.
        SupplierDisplayNames.Add(Loc.Get("lb_new_supplier", "New Supplier...")); // Add option for new supplier
    }

    /// <summary>
    /// Only Canadian clients get derived tax values; for other clients the Company tax name and
    /// rate stay as typed or loaded.
    /// </summary>
    private void UpdateTaxFieldsForSelectedProvince()
    {
        if (IsCanadian)
        {
            var (taxName, rate) = GetTaxesForProvince(SelectedCompanyProvince);
            CompanyTaxName = taxName;
            CompanyTaxRate = rate;
        }
    }

    private void UpdateLocalTaxFieldsForSelectedProvince()
    {
        if (IsCanadian)
        {
            var (taxName, rate) = GetTaxesForProvince(LocalSelectedCompanyProvince);
            LocalCompanyTaxName = taxName;
            LocalCompanyTaxRate = rate;
        }
    }

    /// <summary>
    /// Takes every tax row whose ProvinceState matches the province, ignoring case, and merges the
    /// rows into one name and one summed rate. A blank province, a missing tax table or no matching
    /// rows all give an empty name and 0.
    /// </summary>
    private (string taxName, double rate) GetTaxesForProvince(string province)
    {
        if (string.IsNullOrWhiteSpace(province) || _globalState.Taxes == null)
        {
            return (string.Empty, 0.0);
        }

        var provinceTaxes = _globalState.Taxes
            .Where(t => string.Equals(t.ProvinceState, province, StringComparison.OrdinalIgnoreCase))
            .ToList();
        
        if (provinceTaxes.Count == 0)
        {
            return (string.Empty, 0.0);
        }

        // Join tax names with comma
        var taxName = string.Join(",", provinceTaxes.Select(t => t.Name).Where(n => !string.IsNullOrWhiteSpace(n)));

        // Sum all tax rates
        var totalRate = provinceTaxes.Sum(t => t.Rate ?? 0.0);

        // Example: rows GST with rate 5 and PST with rate 7 give ("GST,PST", 12), with no space
        // after the comma. A row with a null rate adds 0, and a row with a blank name is left out
        // of the name but still counts toward the rate.
        return (taxName, totalRate);
    }

    /// <summary>
    /// Validates the Company fields and writes them into _currentSupplier, then saves through the
    /// API. On success it stores the returned id, adds a new supplier to the lists and refreshes
    /// the dropdown.
    /// </summary>
    [RelayCommand]
    private async Task SaveSupplierAsync()
    {
        // Validate data
        var validationError = ValidateSupplierData();
        if (validationError != null)
        {
            MessageBox.Show(validationError, Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Get or create current supplier
        if (_currentSupplier == null)
        {
            // Covers the case where the selection handler has not yet assigned a supplier object.
            _currentSupplier = new InvoicePreferenceSupplier();
        }

        // Update supplier fields
        _currentSupplier.CompanyName = CompanyName;
        // The fields are written before the API call. If the save then fails or throws, the
        // in-memory supplier still holds the edited values, and so does the shared global entry
        // when the supplier already existed.
        _currentSupplier.CompanyAddress1 = CompanyAddress1;
        _currentSupplier.CompanyAddress2 = CompanyAddress2;
        _currentSupplier.CompanyCity = CompanyCity;
        _currentSupplier.CompanyProvince = SelectedCompanyProvince;
        _currentSupplier.CompanyZip = CompanyZip;
        _currentSupplier.CompanyPhone = CompanyPhone;
        _currentSupplier.CompanyEmail = CompanyEmail;
        _currentSupplier.SupplierTaxId = CompanyTaxId;
        _currentSupplier.SupplierTaxName = CompanyTaxName;
        _currentSupplier.SupplierTaxRate = CompanyTaxRate;
        _currentSupplier.IsDefault = IsDefaultSupplier;

        try
        {
            var clientId = GetClientId();
            var station = GetStation();
            var machineId = _globalState.MachineId;
            
            // The API returns the supplier's id, or null when the save did not succeed; an
            // exception is caught below and shown as a message.
            var supplierId = await _apiService.SaveSupplierAsync(clientId, station, machineId, _currentSupplier);
            
            if (supplierId == null)
            {
                MessageBox.Show(Loc.Get("msg_supplier_save_failed", "Failed to save supplier."), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Storing the id lets the selection handler enable delete for this supplier. Later
            // saves then pass the same object with its id set.
            _currentSupplier.Id = supplierId.Value;
            
            MessageBox.Show(Loc.Get("msg_supplier_saved", "Supplier saved successfully."), Loc.Get("tt_success", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
            
            // Add to collection if new
            if (!Suppliers.Contains(_currentSupplier))
            {
                // The Contains check compares references. Only the freshly created new-supplier
                // object is missing from Suppliers, so existing suppliers are not added twice.
                Suppliers.Add(_currentSupplier);
                // Also added to the global preference's list so global state keeps it after this
                // window closes. If the global preference or its list is null, only the local
                // collection gets it.
                _globalState.CompanyInvoicePreference?.Suppliers?.Add(_currentSupplier);
            }

            // If this is set as default, unset other suppliers
            if (IsDefaultSupplier)
            {
                // Clears IsDefault on the other in-memory suppliers only; no API call is made for
                // them here.
                foreach (var s in Suppliers)
                {
                    if (s != _currentSupplier)
                    {
                        s.IsDefault = false;
                    }
                }
            }

            // Rebuilding the list picks up a changed company name. Re-selecting the saved supplier
            // keeps its fields on screen; the index is cleared first, so the change handler runs
            // even when the index is unchanged.
            ReloadSupplierDropdown();
            SelectedSupplierIndex = -1;
            SelectedSupplierIndex = Suppliers.IndexOf(_currentSupplier);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.Format("ms_error_saving_supplier", "Error saving supplier: {0}", ex.Message), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deletes the selected supplier on the server after a Yes confirmation. A supplier without an
    /// id has never been saved, and the command refuses it.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSupplierAsync()
    {
        if (_currentSupplier == null || !_currentSupplier.Id.HasValue)
        {
            MessageBox.Show(Loc.Get("msg_cannot_delete_unsaved", "Cannot delete an unsaved supplier."), Loc.Get("tt_warning", "***  WARNING ***"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            Loc.Get("msg_confirm_delete_supplier", "Are you sure you want to delete this supplier?"),
            Loc.Get("tt_confirm_delete", "Confirm Delete"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var clientId = GetClientId();
            var station = GetStation();
            var machineId = _globalState.MachineId;
            
            // A false result means the server did not delete, and the lists are left as they are.
            var success = await _apiService.DeleteSupplierAsync(clientId, station, machineId, _currentSupplier.Id.Value);
            
            if (!success)
            {
                MessageBox.Show(Loc.Get("msg_supplier_delete_failed", "Failed to delete supplier."), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            MessageBox.Show(Loc.Get("msg_supplier_deleted", "Supplier deleted successfully."), Loc.Get("tt_success", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
            
            // The list is only updated after the server confirms the delete. Afterwards the first
            // supplier is selected, or "New Supplier..." when none remain; the index is cleared
            // first, so the change handler runs even when the index is unchanged.
            Suppliers.Remove(_currentSupplier);
            _globalState.CompanyInvoicePreference?.Suppliers?.Remove(_currentSupplier);
            ReloadSupplierDropdown();
            SelectedSupplierIndex = -1;
            
            if (Suppliers.Count > 0)
            {
                SelectedSupplierIndex = 0;
            }
            else
            {
                SelectedSupplierIndex = SupplierDisplayNames.Count - 1; // Select "Add New Supplier"
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.Format("ms_error_deleting_supplier", "Error deleting supplier: {0}", ex.Message), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the server-side Bill To and Ship To after validation and an OK confirmation. On
    /// success, the saved object becomes the global preference's Client.
    /// </summary>
    [RelayCommand]
    private async Task SaveCompanyClientPreferenceAsync()
    {
        // Validate data
        var validationError = ValidateBillShipData();
        if (validationError != null)
        {
            MessageBox.Show(validationError, Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var result = MessageBox.Show(
            Loc.Get("ms_confirm_save_company", "Are you sure you want to save Invoice Preference?"),
            Loc.Get("tt_confirm_save", "Confirm Save"),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.OK)
        {
            return;
        }

        // When a global client preference exists, this edits that same object, so global state
        // holds the new values even if the API call then fails. Otherwise a new object is filled,
        // and it is attached to global state only after success.
        var clientPref = _globalState.CompanyInvoicePreference?.Client ?? new InvoicePreferenceClient();
        clientPref.BillToName = BillToName;
        clientPref.BillToAddress1 = BillToAddress1;
        clientPref.BillToAddress2 = BillToAddress2;
        clientPref.BillToCity = BillToCity;
        clientPref.BillToProvince = SelectedBillToProvince;
        clientPref.BillToZip = BillToZip;

        clientPref.ShipToName = ShipToName;
        clientPref.ShipToAddress1 = ShipToAddress1;
        clientPref.ShipToAddress2 = ShipToAddress2;
        clientPref.ShipToCity = ShipToCity;
        clientPref.ShipToProvince = SelectedShipToProvince;
        clientPref.ShipToZip = ShipToZip;

        try
        {
            var clientId = GetClientId();
            var station = GetStation();
            var machineId = _globalState.MachineId;
            
            // A null id counts as failure; the id is written to the object only when a value comes
            // back.
            var preferenceId = await _apiService.SaveInvoicePreferenceClientAsync(clientId, station, machineId, clientPref);
            
            if (!preferenceId.HasValue)
            {
                MessageBox.Show(Loc.Get("ms_billing_save_failed", "Failed to save billing & shipping preferences."), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            clientPref.Id = preferenceId.Value;
            
            // A successful save with no loaded preference creates one, so the Client can always be
            // attached.
            if (_globalState.CompanyInvoicePreference == null)
            {
                _globalState.CompanyInvoicePreference = new InvoicePreferenceV2();
            }
            _globalState.CompanyInvoicePreference.Client = clientPref;

            MessageBox.Show(Loc.Get("ms_billing_save_succ", "Billing & Shipping preferences saved successfully."), Loc.Get("tt_success", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.Format("ms_error_saving_prefs", "Error saving preferences: {0}", ex.Message), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies every server-tab Company, Bill To and Ship To value into the matching local field.
    /// The ship-to-same checkbox and the read-only flags are not copied.
    /// </summary>
    [RelayCommand]
    private void SyncLocalPreference()
    {
        LocalCompanyName = CompanyName;
        LocalCompanyAddress1 = CompanyAddress1;
        LocalCompanyAddress2 = CompanyAddress2;
        LocalCompanyCity = CompanyCity;
        // For Canadian clients, setting the local province fires its handler, which recomputes the
        // local tax name and rate. The tax lines below run afterwards, so the server-tab tax
        // values end up in the local fields.
        LocalSelectedCompanyProvince = SelectedCompanyProvince;
        LocalCompanyZip = CompanyZip;
        LocalCompanyPhone = CompanyPhone;
        LocalCompanyEmail = CompanyEmail;
        LocalCompanyTaxId = CompanyTaxId;
        LocalCompanyTaxName = CompanyTaxName;
        LocalCompanyTaxRate = CompanyTaxRate;

        LocalBillToName = BillToName;
        LocalBillToAddress1 = BillToAddress1;
        LocalBillToAddress2 = BillToAddress2;
        LocalBillToCity = BillToCity;
        LocalSelectedBillToProvince = SelectedBillToProvince;
        LocalBillToZip = BillToZip;

        LocalShipToName = ShipToName;
        LocalShipToAddress1 = ShipToAddress1;
        LocalShipToAddress2 = ShipToAddress2;
        LocalShipToCity = ShipToCity;
        LocalSelectedShipToProvince = SelectedShipToProvince;
        LocalShipToZip = ShipToZip;
    }

    [RelayCommand]
    private void SaveLocalPreference()
    {
        // Validate data
        var validationError = ValidateDataLocal();
        if (validationError != null)
        {
            MessageBox.Show(validationError, Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The rate is written with the invariant culture, for example 13.5 as "13.5", so the
        // invariant parse in LoadLocalPreferences reads it back whatever the current culture is.
        var values = new Dictionary<string, string>
        {
            ["invoice.company.name"] = LocalCompanyName,
            ["invoice.company.address1"] = LocalCompanyAddress1,
            ["invoice.company.address2"] = LocalCompanyAddress2,
            ["invoice.company.city"] = LocalCompanyCity,
            ["invoice.company.province"] = LocalSelectedCompanyProvince,
            ["invoice.company.zip"] = LocalCompanyZip,
            ["invoice.company.phone"] = LocalCompanyPhone,
            ["invoice.company.email"] = LocalCompanyEmail,
            ["invoice.supplier.tax.id"] = LocalCompanyTaxId,
            ["invoice.supplier.tax.name"] = LocalCompanyTaxName,
            ["invoice.supplier.tax.rate"] = LocalCompanyTaxRate.ToString(CultureInfo.InvariantCulture),

            ["invoice.bill.to.name"] = LocalBillToName,
            ["invoice.bill.to.address1"] = LocalBillToAddress1,
            ["invoice.bill.to.address2"] = LocalBillToAddress2,
            ["invoice.bill.to.city"] = LocalBillToCity,
            ["invoice.bill.to.province"] = LocalSelectedBillToProvince,
            ["invoice.bill.to.zip"] = LocalBillToZip,

            ["invoice.ship.to.name"] = LocalShipToName,
            ["invoice.ship.to.address1"] = LocalShipToAddress1,
            ["invoice.ship.to.address2"] = LocalShipToAddress2,
            ["invoice.ship.to.city"] = LocalShipToCity,
            ["invoice.ship.to.province"] = LocalSelectedShipToProvince,
            ["invoice.ship.to.zip"] = LocalShipToZip
        };

        // A false return shows a warning instead of the success message; nothing here closes the
        // window in either case.
        if (!_preferencesService.TrySetStrings(values))
        {
            MessageBox.Show(Loc.Get("ms_local_save_partial", "Some local preferences could not be saved. Previous values were restored where possible."), Loc.Get("tt_save_warning", "Save Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(Loc.Get("ms_local_save_succ", "Local preferences saved successfully."), Loc.Get("tt_success", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Fills the local fields from stored strings, with empty defaults. It must run after Bill To
    /// is loaded in Initialize, because the local Bill To fields are copied from those values, not
    /// read from storage.
    /// </summary>
    private void LoadLocalPreferences()
    {
        LocalCompanyName = _preferencesService.GetString("invoice.company.name", string.Empty);
        LocalCompanyAddress1 = _preferencesService.GetString("invoice.company.address1", string.Empty);
        LocalCompanyAddress2 = _preferencesService.GetString("invoice.company.address2", string.Empty);
        LocalCompanyCity = _preferencesService.GetString("invoice.company.city", string.Empty);
        LocalCompanyZip = _preferencesService.GetString("invoice.company.zip", string.Empty);
        LocalCompanyPhone = _preferencesService.GetString("invoice.company.phone", string.Empty);
        LocalCompanyEmail = _preferencesService.GetString("invoice.company.email", string.Empty);
        LocalCompanyTaxId = _preferencesService.GetString("invoice.supplier.tax.id", string.Empty);
        LocalCompanyTaxName = _preferencesService.GetString("invoice.supplier.tax.name", string.Empty);
        
        // A missing key yields "0", which parses to 0. The invariant parse is tried first. The
        // current-culture parse then accepts local formats: "13,5" fails the invariant parse,
        // since Float allows no group separator, but gives 13.5 under a culture whose decimal
        // separator is a comma. If both parses fail, the rate stays 0.
        var rateStr = _preferencesService.GetString("invoice.supplier.tax.rate", "0");
        if (double.TryParse(rateStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedRate)
            || double.TryParse(rateStr, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedRate))
        {
            LocalCompanyTaxRate = parsedRate;
        }

        // The province is set after the stored tax name and rate, so for Canadian clients its
        // handler replaces them with province-derived values. The explicit call below covers a
        // stored province equal to the current value, where no change event fires.
        LocalSelectedCompanyProvince = _preferencesService.GetString("invoice.company.province", string.Empty);
        UpdateLocalTaxFieldsForSelectedProvince();

        LocalBillToName = BillToName;
        LocalBillToAddress1 = BillToAddress1;
        LocalBillToAddress2 = BillToAddress2;
        LocalBillToCity = BillToCity;
        LocalSelectedBillToProvince = SelectedBillToProvince;
        LocalBillToZip = BillToZip;

        LocalShipToName = _preferencesService.GetString("invoice.ship.to.name", string.Empty);
        LocalShipToAddress1 = _preferencesService.GetString("invoice.ship.to.address1", string.Empty);
        LocalShipToAddress2 = _preferencesService.GetString("invoice.ship.to.address2", string.Empty);
        LocalShipToCity = _preferencesService.GetString("invoice.ship.to.city", string.Empty);
        LocalSelectedShipToProvince = _preferencesService.GetString("invoice.ship.to.province", string.Empty);
        LocalShipToZip = _preferencesService.GetString("invoice.ship.to.zip", string.Empty);
    }

    private string? ValidateSupplierData()
    {
        if (string.IsNullOrWhiteSpace(CompanyName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_company_name", "Company Name"));
        }
        if (string.IsNullOrWhiteSpace(CompanyAddress1))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_address1", "Address Line 1"));
        }
        if (string.IsNullOrWhiteSpace(CompanyCity))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_city", "City"));
        }
        if (string.IsNullOrWhiteSpace(CompanyZip))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_postal", "Postal/Zip"));
        }
        if (string.IsNullOrWhiteSpace(CompanyPhone))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_phone", "Phone"));
        }
        if (string.IsNullOrWhiteSpace(CompanyEmail))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_email", "Email"));
        }
        if (!IsValidEmail(CompanyEmail))
        {
            return Loc.Get("msg_invalid_email", "Invalid email format");
        }
        if (string.IsNullOrWhiteSpace(SelectedCompanyProvince))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_province", "State/Province"));
        }
        // The range is inclusive: 0 and 100 pass, while -0.5 and 100.5 fail.
        if (CompanyTaxRate < 0 || CompanyTaxRate > 100)
        {
            return Loc.Format("ms_invalid_field", "{0} is invalid.", Loc.Get("lb_tax_rate", "Tax Rate"));
        }
        // For Canadian clients the tax name comes from the province. A province with no tax rows
        // leaves the name empty, so this check then blocks the save.
        if (string.IsNullOrWhiteSpace(CompanyTaxName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_inv_tax_name", "Tax Name"));
        }

        return null;
    }

    private string? ValidateBillShipData()
    {
        if (string.IsNullOrWhiteSpace(BillToName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_bill_ship_to_name", "Name") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(BillToAddress1))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_address1", "Address Line 1") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(BillToCity))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_city", "City") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(BillToZip))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_postal", "Postal/Zip") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(SelectedBillToProvince))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_province", "State/Province") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }

        if (string.IsNullOrWhiteSpace(ShipToName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_bill_ship_to_name", "Name") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(ShipToAddress1))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_address1", "Address Line 1") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(ShipToCity))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_city", "City") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(ShipToZip))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_postal", "Postal/Zip") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(SelectedShipToProvince))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_province", "State/Province") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }

        return null;
    }

    /// <summary>
    /// Checks the local Company, Bill To and Ship To fields in that order. Unlike the server-side
    /// checks, it requires no province on any of them.
    /// </summary>
    private string? ValidateDataLocal()
    {
        // Supplier validation
        if (string.IsNullOrWhiteSpace(LocalCompanyName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_company_name", "Company Name"));
        }
        if (string.IsNullOrWhiteSpace(LocalCompanyAddress1))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_address1", "Address Line 1"));
        }
        if (string.IsNullOrWhiteSpace(LocalCompanyCity))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_city", "City"));
        }
        if (string.IsNullOrWhiteSpace(LocalCompanyZip))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_postal", "Postal/Zip"));
        }
        if (string.IsNullOrWhiteSpace(LocalCompanyPhone))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_phone", "Phone"));
        }
        if (string.IsNullOrWhiteSpace(LocalCompanyEmail))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_email", "Email"));
        }
        if (!IsValidEmail(LocalCompanyEmail))
        {
            return Loc.Get("msg_invalid_email", "Invalid email format");
        }
        if (LocalCompanyTaxRate < 0 || LocalCompanyTaxRate > 100)
        {
            return Loc.Format("ms_invalid_field", "{0} is invalid.", Loc.Get("lb_tax_rate", "Tax Rate"));
        }
        if (string.IsNullOrWhiteSpace(LocalCompanyTaxName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_inv_tax_name", "Tax Name"));
        }

        // Bill To validation
        if (string.IsNullOrWhiteSpace(LocalBillToName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_bill_ship_to_name", "Name") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(LocalBillToAddress1))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_address1", "Address Line 1") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(LocalBillToCity))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_city", "City") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }
        if (string.IsNullOrWhiteSpace(LocalBillToZip))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_postal", "Postal/Zip") + Loc.Get("lb_bill_to_suffix", " (Bill To)"));
        }

        // Ship To validation
        if (string.IsNullOrWhiteSpace(LocalShipToName))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_bill_ship_to_name", "Name") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(LocalShipToAddress1))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_address1", "Address Line 1") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(LocalShipToCity))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_city", "City") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }
        if (string.IsNullOrWhiteSpace(LocalShipToZip))
        {
            return Loc.Format("ms_required_field", "{0} is required.", Loc.Get("lb_postal", "Postal/Zip") + Loc.Get("lb_ship_to_suffix", " (Ship To)"));
        }

        return null;
    }

    /// <summary>
    /// Prefers the id held in global state and falls back to the stored CLIENT preference. When
    /// both are empty, an empty string is passed to the API.
    /// </summary>
    private string GetClientId()
    {
        return !string.IsNullOrEmpty(_globalState.ClientId)
            ? _globalState.ClientId
            : _preferencesService.GetString("CLIENT", string.Empty);
    }

    /// <summary>
    /// Same fallback scheme as GetClientId, using the stored STATION preference.
    /// </summary>
    private string GetStation()
    {
        return !string.IsNullOrEmpty(_globalState.Workstation)
            ? _globalState.Workstation
            : _preferencesService.GetString("STATION", string.Empty);
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        return Regex.IsMatch(email, @"^[A-Za-z0-9+_.-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$");
    }

    /// <summary>
    /// Evaluated on every access against the global country code, ignoring case, so "can" also
    /// counts.
    /// </summary>
    private bool IsCanadian => string.Equals(_globalState.Country, "CAN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The generated hook runs only when the index actually changes.
    /// </summary>
    partial void OnSelectedSupplierIndexChanged(int value)
    {
        if (value < 0)
        {
            return;
        }

        // The last dropdown entry maps to a brand-new supplier object, which is not in Suppliers
        // until SaveSupplierAsync succeeds.
        if (value == SupplierDisplayNames.Count - 1) // "New Supplier..."
        {
            _currentSupplier = new InvoicePreferenceSupplier();
            ClearSupplierFields();
            // ClearSupplierFields leaves the province alone, so the previous supplier's province
            // is kept if Provinces still contains it. Otherwise the first province is used, or
            // empty when the list is empty.
            if (string.IsNullOrWhiteSpace(SelectedCompanyProvince)
                || !Provinces.Any(p => string.Equals(p, SelectedCompanyProvince, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedCompanyProvince = Provinces.FirstOrDefault() ?? string.Empty;
            }
            IsDefaultSupplier = false;
            IsDeleteSupplierEnabled = false;
            // Needed when the province stayed the same and no change event fired, because the
            // cleared tax name and rate must still be recomputed for Canadian clients.
            UpdateTaxFieldsForSelectedProvince();
        }
        else if (value >= 0 && value < Suppliers.Count)
        {
            _currentSupplier = Suppliers[value];
            PopulateSupplierFields(_currentSupplier);
            IsDefaultSupplier = _currentSupplier.IsDefault == true;
            // Delete is offered only for suppliers that already have a server id.
            IsDeleteSupplierEnabled = _currentSupplier.Id.HasValue;
        }
    }

    /// <summary>
    /// Copies a supplier's stored values into the Company fields, turning null strings into empty
    /// ones and a null rate into 0.
    /// </summary>
    private void PopulateSupplierFields(InvoicePreferenceSupplier supplier)
    {
        CompanyName = supplier.CompanyName ?? string.Empty;
        CompanyAddress1 = supplier.CompanyAddress1 ?? string.Empty;
        CompanyAddress2 = supplier.CompanyAddress2 ?? string.Empty;
        CompanyCity = supplier.CompanyCity ?? string.Empty;
        CompanyZip = supplier.CompanyZip ?? string.Empty;
        CompanyPhone = supplier.CompanyPhone ?? string.Empty;
        CompanyEmail = supplier.CompanyEmail ?? string.Empty;
        CompanyTaxId = supplier.SupplierTaxId ?? string.Empty;
        CompanyTaxName = supplier.SupplierTaxName ?? string.Empty;
        CompanyTaxRate = supplier.SupplierTaxRate ?? 0;
        // The province is assigned last so that, for Canadian clients, the tax name and rate
        // derived from it replace the stored ones. The explicit update covers a province equal to
        // the previous one, where no change event fires.
        SelectedCompanyProvince = supplier.CompanyProvince ?? string.Empty;
        UpdateTaxFieldsForSelectedProvince();
    }

    /// <summary>
    /// Resets every Company field except the province, which the caller decides.
    /// </summary>
    private void ClearSupplierFields()
    {
        CompanyName = string.Empty;
        CompanyAddress1 = string.Empty;
        CompanyAddress2 = string.Empty;
        CompanyCity = string.Empty;
        CompanyZip = string.Empty;
        CompanyPhone = string.Empty;
        CompanyEmail = string.Empty;
        CompanyTaxId = string.Empty;
        CompanyTaxName = string.Empty;
        CompanyTaxRate = 0;
    }

    /// <summary>
    /// Keeps Canadian tax fields in step with the province, whether the view or code sets it.
    /// </summary>
    partial void OnSelectedCompanyProvinceChanged(string value)
    {
        UpdateTaxFieldsForSelectedProvince();
    }

    /// <summary>
    /// Checking the box copies the current Bill To values once; later Bill To edits are not copied
    /// again. Unchecking only re-enables editing and leaves the copied values in place.
    /// </summary>
    partial void OnIsShipToSameAsBillToChanged(bool value)
    {
        IsShipToEditable = !value;

        if (value)
        {
            ShipToName = BillToName;
            ShipToAddress1 = BillToAddress1;
            ShipToAddress2 = BillToAddress2;
            ShipToCity = BillToCity;
            SelectedShipToProvince = SelectedBillToProvince;
            ShipToZip = BillToZip;
        }
    }

    // Local tab property change handlers
    partial void OnLocalSelectedCompanyProvinceChanged(string value)
    {
        UpdateLocalTaxFieldsForSelectedProvince();
    }

    /// <summary>
    /// Local-tab counterpart: the same one-time copy and lock, applied to the local fields.
    /// </summary>
    partial void OnIsLocalShipToSameAsBillToChanged(bool value)
    {
        IsLocalShipToEditable = !value;

        if (value)
        {
            LocalShipToName = LocalBillToName;
            LocalShipToAddress1 = LocalBillToAddress1;
            LocalShipToAddress2 = LocalBillToAddress2;
            LocalShipToCity = LocalBillToCity;
            LocalSelectedShipToProvince = LocalSelectedBillToProvince;
            LocalShipToZip = LocalBillToZip;
        }
    }
}
