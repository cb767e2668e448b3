/*
 * Backs a registration screen that links this workstation to a client account using an install
 * key. The constructor fills in the client ID from saved preferences or the clipboard and shows it
 * masked. It also fills in the workstation name and starts loading a client list; once that list
 * is non-empty, it replaces the typed ID. RegisterAsync checks the inputs and turns the masked or
 * selected value back into the real client ID. It then calls the registration API with the machine
 * ID, and on success or a pending license it saves the client and station preferences and shuts
 * the application down.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.ViewModels;

public partial class RegistrationViewModel : ObservableObject
{
    private readonly IZenbeVoApiService _apiService;
    private readonly IPreferencesService _preferencesService;
    private readonly IHardwareInfoService _hardwareInfoService;

    [ObservableProperty]
    private string _clientName;

    [ObservableProperty]
    private string _workstationName;

    [ObservableProperty]
    private string _installKey;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _licenseInfo = "";

    [ObservableProperty]
    private ObservableCollection<RegistrationClientOption> _clients = new();

    [ObservableProperty]
    private RegistrationClientOption _selectedClient;

    /// <summary>
    /// True only after LoadClientsAsync has added at least one client. It decides whether
    /// RegisterAsync checks and uses the selected client or the typed ID.
    /// </summary>
    [ObservableProperty]
    private bool _hasClients;

    /// <summary>
    /// Holds the unmasked client ID. ClientName only ever gets the masked form, so LoadClientsAsync
    /// matching and RegisterAsync recovery read this field instead.
    /// </summary>
    private readonly string _rawClientName = "";

    public RegistrationViewModel(
        IZenbeVoApiService apiService,
        IPreferencesService preferencesService,
        IHardwareInfoService hardwareInfoService)
    {
        _apiService               = apiService;
        _preferencesService       = preferencesService;
        _hardwareInfoService      = hardwareInfoService;
        _rawClientName             =  _preferencesService.GetString("CLIENT", "");
        if (string.IsNullOrWhiteSpace(_rawClientName))
        {
            _rawClientName = RegistrationInputHelper.GetUuidFromClipboard();
        }

        // Shows all but the last four characters as asterisks. For example, a 12-character ID
        // ending in efgh becomes eight asterisks followed by efgh. IDs of four characters or fewer
        // are shown unchanged.
        if (!string.IsNullOrWhiteSpace(_rawClientName) && _rawClientName.Length > 4)
        {
            ClientName = new string('*', _rawClientName.Length - 4) + _rawClientName.Substring(_rawClientName.Length - 4);
        }
        else
        {
            ClientName = _rawClientName;
        }

        WorkstationName          = _preferencesService.GetString("STATION", "");
        if (string.IsNullOrWhiteSpace(WorkstationName))
        {
            // If reading the machine name throws, the name stays empty and RegisterAsync refuses
            // to register until a name is typed.
            try
            {
                WorkstationName = System.Environment.MachineName;
            }
            catch { }
        }
        InstallKey               = "";
        // RegisterAsync writes LicenseInfo into application properties after a successful
        // registration, so it is read back from there here.
        if (Application.Current.Properties.Contains("LicenseInfo"))
            LicenseInfo = Application.Current.Properties["LicenseInfo"] as string ?? "";
        // HasClients stays false until the list arrives, so a registration started before then
        // uses the typed client ID.
        LoadClientsAsync();
    }

    /// <summary>
    /// Declared async void, so the constructor does not wait for it. Clients are appended to the
    /// list without clearing it first. HasClients stays false when there is no group ID, the list
    /// is empty or the request fails, and the screen then falls back to the typed client ID.
    /// </summary>
    private async void LoadClientsAsync()
    {
        if (!string.IsNullOrEmpty(App.ClientGroupId))
        {
            List<RegistrationClientOption> list;
            try
            {
                list = await _apiService.GetRegistrationClientsAsync(App.ClientGroupId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Registration client list failed: {ex.Message}");
                return;
            }
            foreach (var item in list) Clients.Add(item);
            
            if (Clients.Count > 0)
            {
                HasClients = true;
                // Try to find the matched client by oid
                var matched = Clients.FirstOrDefault(c => string.Equals(c.Oid, _rawClientName, StringComparison.OrdinalIgnoreCase));
                if (matched != null)
                {
                    SelectedClient = matched;
                }
                else
                {
                    // The saved ID matches no listed client, so nothing is preselected and the
                    // masked text is cleared.
                    SelectedClient = null;
                    ClientName = string.Empty;
                }
            }
        }
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(WorkstationName))
        {
            ErrorMessage = Loc.Get("ms_ws_name_empty", "Workstation name cannot be empty.");
            return;
        }

        // The checks run in order: workstation name, then a selected client when a list exists,
        // otherwise a typed client ID. Each failure sets ErrorMessage and returns before IsBusy is
        // set.
        if (HasClients && SelectedClient == null)
        {
            ErrorMessage = Loc.Get("ms_select_company", "Please select a company.");
            return;
        }

        if (!HasClients && string.IsNullOrWhiteSpace(ClientName))
        {
            ErrorMessage = Loc.Get("ms_client_id_empty", "Client ID cannot be empty.");
            return;
        }

        IsBusy = true;

        try
        {
            var machineId = _hardwareInfoService.GetMachineId();
            string actualClientName = ClientName?.Trim() ?? string.Empty;

            // Resolve actual masked client name to UUID
            if (HasClients)
            {
                actualClientName = SelectedClient!.Oid;
            }
            else
            {
                // Handle case where user typed masked UUID manually and loaded clients failed/empty
                if (actualClientName.Contains("*") && _rawClientName.Length > 4 && actualClientName.EndsWith(_rawClientName.Substring(_rawClientName.Length - 4)))
                {
                    actualClientName = _rawClientName;
                }
            }

            var response = await _apiService.RegisterWithKeyAsync(
                actualClientName,
                WorkstationName.Trim(),
                InstallKey?.Trim() ?? string.Empty,
                machineId);

            // The 403 check comes before StatusCode, so a license rejection shows the server
            // message and exits without saving preferences.
            if (response.HttpStatusCode == 403)
            {
                MessageBox.Show(
                    response.Message,
                    Loc.Get("tt_license_error", "License Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                App.ShutdownWithoutConfirmation(0);
                return;
            }

            if (response.StatusCode == 1)
            {
                // The constructor reads these saved values to fill in the fields on the next
                // launch.
                _preferencesService.SetString("CLIENT", actualClientName);
                _preferencesService.SetString("STATION", WorkstationName.Trim());

                if (!string.IsNullOrWhiteSpace(response.Message))
                {
                    // Stored in application properties so that a later instance of this view model
                    // picks it up in its constructor.
                    Application.Current.Properties["LicenseInfo"] = response.Message;
                    LicenseInfo = response.Message;
                }

                MessageBox.Show(
                    Loc.Get("ms_register_success", "Register Success, Please restart the application."),
                    Loc.Get("tt_success", "Success"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                App.ShutdownWithoutConfirmation(0);
            }
            else if (response.StatusCode == -2)
            {
                // Workstation created but no license issued yet.
                _preferencesService.SetString("CLIENT", actualClientName);
                _preferencesService.SetString("STATION", WorkstationName.Trim());

                MessageBox.Show(
                    Loc.Get("ms_ws_portal_license", "Your workstation account has been created. Please log in to the portal to issue the license to this workstation before use."),
                    Loc.Get("tt_registration_info", "Registration Information"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                App.ShutdownWithoutConfirmation(0);
            }
            else
            {
                // Any other status keeps the application open. An empty server message is replaced
                // by a generic prompt inside the failure prefix.
                var fullMessage = Loc.Format("ms_reg_failed_prefix", "Registration Failed.\n{0}", string.IsNullOrEmpty(response.Message) ? Loc.Get("ms_reg_info_error", "Please fill all fields") : response.Message);
                
                MessageBox.Show(
                    fullMessage,
                    Loc.Get("tt_error", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                ErrorMessage = fullMessage;
            }
        }
        catch (Exception ex)
        {
            // Thrown errors, including any from GetMachineId, leave preferences unchanged and the
            // screen open.
            ErrorMessage = Loc.Format("ms_error_prefix", "An error occurred:\n{0}", ex.Message);
            MessageBox.Show(
                ErrorMessage,
                Loc.Get("tt_error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path after IsBusy was set, including after the shutdown calls return.
            IsBusy = false;
        }
    }
}
