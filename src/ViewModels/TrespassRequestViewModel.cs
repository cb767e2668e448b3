/*
 * Backs a request form that files either a registration (tab 0, with contact and card details) or
 * an exemption (any other tab, with contact details and a reason) for a shop. Callers run
 * Initialize to reset every field and then LoadLocationOptionsAsync to fill the country list.
 * Picking a country refills the province list through the generated change hook. SubmitAsync
 * checks the inputs in a fixed order and stops at the first failure, showing one localized
 * message. It builds one payload, sends it with the client, workstation and machine ids from
 * global state, and raises CloseRequested with true only when the service reports success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace ZenbeVo.Desktop.ViewModels;

public partial class TrespassRequestViewModel : ObservableObject
{
    /// <summary>
    /// Both API calls go through this service, and each is passed the ClientId, Workstation and
    /// MachineId read from _globalState at call time.
    /// </summary>
    private readonly IZenbeVoApiService _apiService;
    private readonly IGlobalState _globalState;

    /// <summary>
    /// Filled only by LoadLocationOptionsAsync; Provinces is refilled from the selected country
    /// each time SelectedCountry changes.
    /// </summary>
    public ObservableCollection<TrespassCountryOption> Countries { get; } = new();
    public ObservableCollection<TrespassProvinceOption> Provinces { get; } = new();

    [ObservableProperty] private string _shopName = string.Empty;
    [ObservableProperty] private string _shopAddress = string.Empty;
    /// <summary>
    /// Index 0 is treated as the registration request; every other index is treated as an exemption
    /// request.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private string _requestedClientName = string.Empty;
    [ObservableProperty] private string _contactPerson = string.Empty;
    [ObservableProperty] private string _contactPhone = string.Empty;
    [ObservableProperty] private string _contactEmail = string.Empty;
    [ObservableProperty] private string _streetAddress = string.Empty;
    [ObservableProperty] private TrespassCountryOption? _selectedCountry;
    [ObservableProperty] private TrespassProvinceOption? _selectedProvince;
    [ObservableProperty] private string _cardHolderName = string.Empty;
    [ObservableProperty] private string _cardNumber = string.Empty;
    [ObservableProperty] private string _cardExpiryDate = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isBusy;

    public event EventHandler<bool>? CloseRequested;

    public TrespassRequestViewModel(IZenbeVoApiService apiService, IGlobalState globalState)
    {
        _apiService = apiService;
        _globalState = globalState;
    }

    /// <summary>
    /// Resets every input, including the location lists and selections, so a reused instance starts
    /// empty; the lists stay empty until LoadLocationOptionsAsync runs. Null shop values become
    /// empty strings.
    /// </summary>
    public void Initialize(string shopName, string shopAddress)
    {
        ShopName = shopName ?? string.Empty;
        ShopAddress = shopAddress ?? string.Empty;
        ErrorMessage = string.Empty;
        SelectedTabIndex = 0;
        RequestedClientName = string.Empty;
        ContactPerson = string.Empty;
        ContactPhone = string.Empty;
        ContactEmail = string.Empty;
        StreetAddress = string.Empty;
        Countries.Clear();
        Provinces.Clear();
        SelectedCountry = null;
        SelectedProvince = null;
        CardHolderName = string.Empty;
        CardNumber = string.Empty;
        CardExpiryDate = string.Empty;
        Reason = string.Empty;
    }

    /// <summary>
    /// Replaces the country list and preselects a country. It matches the global Country setting
    /// against either code or name, ignoring case, then falls back to code "CAN", then name
    /// "Canada", then the first entry. With Country set to " can ", the trimmed value matches code
    /// "CAN".
    /// </summary>
    public async Task LoadLocationOptionsAsync()
    {
        TrespassLocationOptions? options = await _apiService.GetTrespassLocationOptionsAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId);
        Countries.Clear();
        Provinces.Clear();
        SelectedCountry = null;
        SelectedProvince = null;

        // A null response, a null list and an empty list all land here, which also keeps the
        // First() fallback below from running on an empty collection.
        if (options?.Countries == null || options.Countries.Count == 0)
        {
            ErrorMessage = Loc.Get("ms_trespass_locations_failed", "Could not load countries and provinces. Please try again.");
            return;
        }

        foreach (TrespassCountryOption country in options.Countries)
            Countries.Add(country);

        string preferredCountry = (_globalState.Country ?? string.Empty).Trim();
        TrespassCountryOption? preferredOption = Countries.FirstOrDefault(
            country => string.Equals(country.Code, preferredCountry, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(country.Name, preferredCountry, StringComparison.OrdinalIgnoreCase));
        // Assigning here runs OnSelectedCountryChanged, which loads that country's provinces and
        // leaves no province selected.
        SelectedCountry = preferredOption
            ?? Countries.FirstOrDefault(country => string.Equals(country.Code, "CAN", StringComparison.OrdinalIgnoreCase))
            ?? Countries.FirstOrDefault(country => string.Equals(country.Name, "Canada", StringComparison.OrdinalIgnoreCase))
            ?? Countries.First();
    }

    /// <summary>
    /// Rebuilds Provinces from the new country; a null country or a null province list leaves it
    /// empty. SelectedProvince is cleared, so the user must pick a province again after any country
    /// change.
    /// </summary>
    partial void OnSelectedCountryChanged(TrespassCountryOption? value)
    {
        Provinces.Clear();
        if (value?.Provinces != null)
        {
            foreach (TrespassProvinceOption province in value.Provinces)
                Provinces.Add(province);
        }

        SelectedProvince = null;
    }

    /// <summary>
    /// Re-queries CanSubmit so the submit button is disabled while a request is in flight.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        SubmitCommand.NotifyCanExecuteChanged();
    }

    private bool CanSubmit() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        ErrorMessage = string.Empty;
        TrespassRequestPayload payload = new()
        {
            ShopName = ShopName,
            ShopAddress = ShopAddress
        };

        string requestedClientName = RequestedClientName.Trim();
        string contactPerson = ContactPerson.Trim();
        string contactPhone = ContactPhone.Trim();
        string contactEmail = ContactEmail.Trim();
        string streetAddress = StreetAddress.Trim();

        // The client name is checked first and only on the registration tab, so a missing name
        // shows the registration message before the shared contact checks run.
        if (SelectedTabIndex == 0 && string.IsNullOrWhiteSpace(requestedClientName))
        {
            ErrorMessage = Loc.Get("ms_trespass_register_required", "Enter the client name, contact person, phone or email, street address, province/state, and country.");
            return;
        }

        // Phone and email are each optional, but at least one must be non-blank. Both validators
        // below accept an empty string for this reason.
        if (string.IsNullOrWhiteSpace(contactPerson) ||
            (string.IsNullOrWhiteSpace(contactPhone) && string.IsNullOrWhiteSpace(contactEmail)) ||
            string.IsNullOrWhiteSpace(streetAddress) ||
            SelectedCountry == null ||
            SelectedProvince == null)
        {
            ErrorMessage = SelectedTabIndex == 0
                ? Loc.Get("ms_trespass_register_required", "Enter the client name, contact person, phone or email, street address, province/state, and country.")
                : Loc.Get("ms_trespass_exemption_contact_required", "Enter the contact person, phone or email, street address, province/state, and country.");
            return;
        }

        if (!IsValidPhone(contactPhone))
        {
            ErrorMessage = Loc.Get("ms_trespass_phone_invalid", "Enter a valid phone number.");
            return;
        }

        if (!IsValidEmail(contactEmail))
        {
            ErrorMessage = Loc.Get("ms_trespass_email_invalid", "Enter a valid email address.");
            return;
        }

        // An exemption sends a null client name. Province and country are sent as their codes, not
        // their display names.
        payload.RequestedClientName = SelectedTabIndex == 0 ? requestedClientName : null;
        payload.ContactPerson = contactPerson;
        payload.ContactPhone = contactPhone;
        payload.ContactEmail = contactEmail;
        payload.StreetAddress = streetAddress;
        payload.ProvinceState = SelectedProvince.Code;
        payload.Country = SelectedCountry.Code;

        if (SelectedTabIndex == 0)
        {
            string cardHolderName = CardHolderName.Trim();
            string cardNumber = NormalizeCardNumber(CardNumber);
            // Spaces are removed before the format check, so "07 / 27" is checked and sent as
            // "07/27".
            string cardExpiryDate = CardExpiryDate.Replace(" ", string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(cardHolderName) ||
                !IsValidCardNumber(cardNumber) ||
                !IsValidExpiryDate(cardExpiryDate))
            {
                ErrorMessage = Loc.Get("ms_trespass_card_required", "Enter a valid cardholder name, card number, and expiry date (MM/YY or MM/YYYY).");
                return;
            }

            payload.RequestType = "REGISTER";
            payload.CardHolderName = cardHolderName;
            payload.CardNumber = cardNumber;
            payload.CardExpiryDate = cardExpiryDate;
        }
        else
        {
            string reason = Reason.Trim();
            // The length is measured after trimming, so surrounding whitespace does not count
            // toward the 3000-character limit.
            if (string.IsNullOrWhiteSpace(reason) || reason.Length > 3000)
            {
                ErrorMessage = Loc.Get("ms_trespass_reason_required", "Enter a reason (maximum 3000 characters).");
                return;
            }

            payload.RequestType = "EXEMPTION";
            payload.Reason = reason;
        }

        IsBusy = true;
        try
        {
            bool success = await _apiService.SubmitTrespassRequestAsync(_globalState.ClientId, _globalState.Workstation, _globalState.MachineId, payload);
            if (!success)
            {
                ErrorMessage = Loc.Get("ms_trespass_submit_failed", "Could not submit the request. Please try again.");
                return;
            }

            // Clears the busy flag before CloseRequested fires, so handlers see an enabled
            // command. The card number is also cleared from the view model once the request has
            // been accepted.
            IsBusy = false;
            CardNumber = string.Empty;
            CloseRequested?.Invoke(this, true);
        }
        finally
        {
            // Runs on failure, on early return and on exceptions, so a rejected or throwing submit
            // leaves the form usable again.
            IsBusy = false;
        }
    }

    private static string NormalizeCardNumber(string value)
    {
        // Strips spaces and hyphens, so "4111-1111 1111-1111" becomes "4111111111111111". A null
        // value yields an empty string, which then fails the length check.
        return (value ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
    }

    private static bool IsValidEmail(string email)
    {
        return string.IsNullOrEmpty(email) || Regex.IsMatch(email, @"^[A-Za-z0-9+_.-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$");
    }

    private static bool IsValidPhone(string phone)
    {
        if (string.IsNullOrEmpty(phone))
            return true;

        // An optional leading '+' is followed by digits, parentheses, dots, hyphens and
        // whitespace, with an optional "x" or "ext" suffix of up to six digits. For "+1 (555)
        // 123-4567 ext. 89", the lazy number group stops before the suffix and holds 11 digits, so
        // the number is accepted.
        Match match = Regex.Match(phone, @"^\+?(?<number>[0-9().\-\s]+?)(?:\s*(?:x|ext\.?)\s*\d{1,6})?$", RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        // Only the digits in the main number are counted; extension digits do not count toward the
        // 7 to 15 range.
        int digitCount = match.Groups["number"].Value.Count(char.IsAsciiDigit);
        return digitCount is >= 7 and <= 15;
    }

    /// <summary>
    /// Accepts 12 to 19 ASCII digits that pass the Luhn checksum. Going right to left, every second
    /// digit is doubled, and 9 is subtracted when the result exceeds 9. For "4111111111111111": 8
    /// undoubled ones give 8, 7 doubled ones give 14 and the doubled 4 gives 8, so the sum is 30
    /// and 30 % 10 is 0.
    /// </summary>
    private static bool IsValidCardNumber(string cardNumber)
    {
        if (cardNumber.Length is < 12 or > 19)
            return false;

        int sum = 0;
        bool doubleDigit = false;
        for (int index = cardNumber.Length - 1; index >= 0; index--)
        {
            if (!char.IsAsciiDigit(cardNumber[index]))
                return false;

            int digit = cardNumber[index] - '0';
            if (doubleDigit)
            {
                digit *= 2;
                if (digit > 9)
                    digit -= 9;
            }

            sum += digit;
            doubleDigit = !doubleDigit;
        }

        return sum % 10 == 0;
    }

    /// <summary>
    /// Checks only the shape and the month: "07/27" and "12/2030" pass, while "13/27", "7/27" and
    /// "07/202" fail. The year only has to parse as an integer.
    /// </summary>
    private static bool IsValidExpiryDate(string value)
    {
        string[] parts = value.Split('/');
        if (parts.Length != 2 ||
            parts[0].Length != 2 ||
            (parts[1].Length != 2 && parts[1].Length != 4) ||
            !int.TryParse(parts[0], out int month) ||
            month is < 1 or > 12 ||
            !int.TryParse(parts[1], out _))
        {
            return false;
        }

        return true;
    }
}
