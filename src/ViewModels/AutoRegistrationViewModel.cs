/*
 * Presents a list of clients for registering this workstation and turns the user's choice into one
 * of three outcomes: registered, manual registration, or cancelled. A host calls Initialize with
 * the raw client strings and sets the callbacks first. RegisterAsync then either hands off to the
 * manual path or calls the registration API with the selected client and this machine's
 * identifiers. Depending on the result, it saves the client and station to preferences, falls back
 * to manual registration, or shuts the application down. Outcome is always set before the matching
 * callback runs, so handlers can read it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.ViewModels;

/// <summary>
/// Client picker for workstation registration. Picking a client and confirming registers
/// through <c>RegisterWithKey</c>; the "Other" entry defers to the manual form.
/// </summary>
public partial class AutoRegistrationViewModel : ObservableObject
{
    /// <summary>
    /// Injected services: the API performs the registration, preferences store the registered
    /// client and station, and hardware info supplies the machine id.
    /// </summary>
    private readonly IZenbeVoApiService _apiService;
    private readonly IPreferencesService _preferencesService;
    private readonly IHardwareInfoService _hardwareInfoService;

    /// <summary>
    /// Display name of the sentinel entry that Initialize appends; picking it skips the API and
    /// goes to manual registration.
    /// </summary>
    public static string OtherClientName => Loc.Get("lb_other_client", "Other (register manually)");

    /// <summary>
    /// Records which path closed the picker; it is assigned before OnRegistrationSuccess, OnManual
    /// or OnCancel is invoked.
    /// </summary>
    public AutoRegistrationOutcome Outcome { get; private set; }
    public Action? OnRegistrationSuccess { get; set; }
    public Action? OnManual { get; set; }
    public Action? OnCancel { get; set; }

    [ObservableProperty] private ObservableCollection<RegistrationClientOption> _clients = new();
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    private RegistrationClientOption? _selectedClient;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public AutoRegistrationViewModel(
        IZenbeVoApiService apiService,
        IPreferencesService preferencesService,
        IHardwareInfoService hardwareInfoService)
    {
        _apiService = apiService;
        _preferencesService = preferencesService;
        _hardwareInfoService = hardwareInfoService;
    }

    /// <summary>
    /// Each raw entry with exactly one pipe splits into Oid and Name, so "7|North" gives Oid "7"
    /// and Name "North". Any other shape, such as "1|a|b", uses the whole string for both.
    /// </summary>
    public void Initialize(List<string> rawClients)
    {
        Clients.Clear();
        foreach (var client in rawClients)
        {
            var parts = client.Split('|');
            if (parts.Length == 2)
                Clients.Add(new RegistrationClientOption { Oid = parts[0], Name = parts[1] });
            else
                Clients.Add(new RegistrationClientOption { Oid = client, Name = client });
        }
        // The "Other" entry always goes last, with an empty Oid and IsOther set, so RegisterAsync
        // can tell it apart from a real client.
        Clients.Add(new RegistrationClientOption { Oid = string.Empty, Name = OtherClientName, IsOther = true });
        // Clearing the selection keeps RegisterCommand disabled until the user picks an entry.
        SelectedClient = null;
    }

    /// <summary>
    /// Backs RegisterCommand's CanExecute, which is re-queried whenever SelectedClient or IsBusy
    /// changes.
    /// </summary>
    private bool CanRegister() => SelectedClient != null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRegister))]
    private async Task RegisterAsync()
    {
        if (SelectedClient == null)
        {
            ErrorMessage = Loc.Get("ms_select_client_to_register", "Please select a client to register");
            return;
        }

        // The "Other" entry makes no API call and goes straight to the manual form.
        if (SelectedClient.IsOther)
        {
            Outcome = AutoRegistrationOutcome.Manual;
            OnManual?.Invoke();
            return;
        }

        // Setting IsBusy makes CanRegister false while the request is in flight.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var clientId = SelectedClient.Oid;
            var machineId = _hardwareInfoService.GetMachineId();
            var workstation = Environment.MachineName;

            var result = await _apiService.RegisterWithKeyAsync(
                clientId, workstation, "", machineId);

            if (result.HttpStatusCode == 403)
            {
                System.Windows.MessageBox.Show(
                    result.Message,
                    Loc.Get("tt_license_error", "License Error"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown(0);
                return;
            }

            // Status 1 and status -2 both save CLIENT and STATION and keep any message as
            // LicenseInfo. Only status 1 counts as Registered; -2 tells the user to issue a
            // license in the portal and exits the application.
            if (result.StatusCode is 1 or -2)
            {
                _preferencesService.SetString("CLIENT", clientId);
                _preferencesService.SetString("STATION", workstation);
                if (!string.IsNullOrWhiteSpace(result.Message))
                    System.Windows.Application.Current.Properties["LicenseInfo"] = result.Message;

                if (result.StatusCode == 1)
                {
                    System.Windows.MessageBox.Show(
                        Loc.Get("ms_registration_successful", "Registration successful."),
                        Loc.Get("tt_success", "Success"),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    Outcome = AutoRegistrationOutcome.Registered;
                    OnRegistrationSuccess?.Invoke();
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        Loc.Get("ms_ws_portal_license",
                            "Your workstation account has been created. Please log in to the portal to issue the license to this workstation before use."),
                        Loc.Get("tt_registration_info", "Registration Information"),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    System.Windows.Application.Current.Shutdown(0);
                }
                return;
            }

            // Any other status shows the server message, or a fallback text when the message is
            // empty, and then falls back to manual registration.
            var errMsg = Loc.Format("ms_reg_failed_prefix", "Registration Failed.\n{0}",
                string.IsNullOrEmpty(result.Message)
                    ? Loc.Get("ms_reg_info_error", "Please fill all fields")
                    : result.Message);

            System.Windows.MessageBox.Show(errMsg,
                Loc.Get("tt_error", "Error"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            ErrorMessage = errMsg;

            Outcome = AutoRegistrationOutcome.Manual;
            OnManual?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("ms_error_prefix", "An error occurred:\n{0}", ex.Message);
            System.Windows.MessageBox.Show(ErrorMessage,
                Loc.Get("tt_error", "Error"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Outcome = AutoRegistrationOutcome.Manual;
            OnManual?.Invoke();
        }
        finally
        {
            // Runs on every path, including the shutdown branches, so the command is re-enabled.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel needs no busy check and just reports the Cancelled outcome.
        Outcome = AutoRegistrationOutcome.Cancelled;
        OnCancel?.Invoke();
    }
}
