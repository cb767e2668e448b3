/*
 * Backs an invoice history screen: it checks the search criteria, asks the API service for
 * matching invoices, and lets the user void or print the selected one. Every API call sends the
 * client and station read from preferences and the machine id from the hardware service. IsLoading
 * is shared by all commands: each returns early while it is set, sets it before awaiting the
 * service and clears it in finally, so one operation cannot start while another is pending.
 * Selecting an invoice sets ReturnQty from that invoice. A successful void marks the invoice
 * voided and refreshes whether voiding is still offered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ZenbeVo.Desktop.ViewModels
{
    public partial class InvoiceHistoryViewModel : ObservableObject
    {
        /// <summary>
        /// The preferences and hardware services supply the identity values sent with each API
        /// request; the API service does the searching, voiding and PDF retrieval.
        /// </summary>
        private readonly IZenbeVoApiService _apiService;
        private readonly IPreferencesService _preferencesService;
        private readonly IHardwareInfoService _hardwareInfoService;

        [ObservableProperty]
        public partial string VinSearchText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string InvoiceNumberSearchText { get; set; } = string.Empty;

        /// <summary>
        /// With these defaults, a fresh screen can search the last three days up to today without
        /// any other criterion.
        /// </summary>
        [ObservableProperty]
        public partial DateTime? StartDate { get; set; } = DateTime.Today.AddDays(-3);

        [ObservableProperty]
        public partial DateTime? EndDate { get; set; } = DateTime.Today;

        [ObservableProperty]
        public partial ObservableCollection<Invoice> Invoices { get; set; } = [];

        /// <summary>
        /// Changing the selection recomputes IsVoidEnabled and IsPrintEnabled. A change to IsVoided
        /// on the same invoice does not do this, so ApplyVoidOutcome raises the notification
        /// itself.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsVoidEnabled))]
        [NotifyPropertyChangedFor(nameof(IsPrintEnabled))]
        public partial Invoice? SelectedInvoice { get; set; }

        /// <summary>
        /// Runs after SelectedInvoice changes. Return is pre-checked only for an unvoided invoice
        /// with a nonzero ReducedQty: 2 gives true and 0 gives false. A voided invoice or no
        /// selection always gives false.
        /// </summary>
        partial void OnSelectedInvoiceChanged(Invoice? value)
        {
            if (value != null && !value.IsVoided)
            {
                ReturnQty = value.ReducedQty != 0;
            }
            else
            {
                ReturnQty = false;
            }
        }

        public bool IsVoidEnabled => SelectedInvoice != null && !SelectedInvoice.IsVoided;
        public bool IsPrintEnabled => SelectedInvoice != null;

        [ObservableProperty]
        public partial bool ReturnQty { get; set; } = false;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsInteractionEnabled))]
        public partial bool IsLoading { get; set; } = false;
        /// <summary>
        /// Refreshed through the NotifyPropertyChangedFor on IsLoading, so controls bound to it
        /// turn off while a call is pending.
        /// </summary>
        public bool IsInteractionEnabled => !IsLoading;

        [ObservableProperty]
        public partial string StatusMessage { get; set; } = string.Empty;

        public InvoiceHistoryViewModel(
            IZenbeVoApiService apiService,
            IPreferencesService preferencesService,
            IHardwareInfoService hardwareInfoService)
        {
            _apiService = apiService;
            _preferencesService = preferencesService;
            _hardwareInfoService = hardwareInfoService;
        }

        [RelayCommand]
        private void ClearSearch()
        {
            if (IsLoading) return;

            VinSearchText = string.Empty;
            InvoiceNumberSearchText = string.Empty;
            // Dates are cleared to null rather than reset to their defaults, so the next search
            // needs at least one criterion entered by the user.
            StartDate = null;
            EndDate = null;
            StatusMessage = string.Empty;
            Invoices.Clear();
            SelectedInvoice = null;
        }

        [RelayCommand]
        private async Task SearchAsync()
        {
            if (IsLoading) return;

            StatusMessage = string.Empty;

            // Trimming and coalescing makes null and whitespace-only input count as empty in the
            // checks below.
            string vin = VinSearchText?.Trim() ?? string.Empty;
            string invoiceNumStr = InvoiceNumberSearchText?.Trim() ?? string.Empty;

            long? invoiceNumber = null;
            // The invoice number is optional, but if given it must parse as a long. "00123"
            // becomes 123, while "12a" shows a warning and no search is sent.
            if (!string.IsNullOrWhiteSpace(invoiceNumStr))
            {
                if (!long.TryParse(invoiceNumStr, out long parsedNum))
                {
                    MessageBox.Show(Loc.Get("ms_invoice_num_number", "Invoice number must be a number"), Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                invoiceNumber = parsedNum;
            }

            // Rejects a search with no VIN, no dates and no invoice number.
            if (string.IsNullOrWhiteSpace(vin) && !StartDate.HasValue && !EndDate.HasValue && !invoiceNumber.HasValue)
            {
                MessageBox.Show(Loc.Get("ms_at_least_one_search", "Please enter at least one search criteria"), Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only checked when both dates are set; equal dates pass.
            if (StartDate.HasValue && EndDate.HasValue && EndDate.Value < StartDate.Value)
            {
                MessageBox.Show(Loc.Get("ms_end_after_start", "End date must not be before start date"), Loc.Get("tt_validation_error", "Validation Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Old results and the selection are cleared before the await, so stale rows are never
            // shown next to a pending search. Setting the selection to null also resets ReturnQty
            // through OnSelectedInvoiceChanged.
            IsLoading = true;
            Invoices.Clear();
            SelectedInvoice = null;

            try
            {
                // Missing preferences fall back to empty strings and are still sent.
                string clientId = _preferencesService.GetString("CLIENT", "");
                string stationName = _preferencesService.GetString("STATION", "");
                string machineId = _hardwareInfoService.GetMachineId();

                // Dates are sent as year-month-day with the time dropped. A blank VIN goes as an
                // empty string, and a missing invoice number as null.
                var request = new InvoiceSearchRequest
                {
                    Vin = vin,
                    StartDate = StartDate?.ToString("yyyy-MM-dd"),
                    EndDate = EndDate?.ToString("yyyy-MM-dd"),
                    InvoiceNumber = invoiceNumber
                };

                var result = await _apiService.SearchInvoicesAsync(clientId, stationName, machineId, request);
                // A null result is handled the same as an empty list.
                if (result == null || result.Count == 0)
                {
                    StatusMessage = Loc.Get("ms_no_invoices_found", "No invoices found");
                    MessageBox.Show(Loc.Get("ms_no_invoices_found", "No invoices found"), Loc.Get("tt_search_results", "Search Results"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                foreach (var inv in result)
                {
                    Invoices.Add(inv);
                }

                // The first result is auto-selected, which enables void and print right away and
                // sets ReturnQty from that invoice.
                SelectedInvoice = Invoices[0];
                StatusMessage = Loc.Format("ms_found_invoices", "Found {0} invoice(s).", Invoices.Count);
            }
            catch (Exception ex)
            {
                // The list stays empty here because it was cleared before the request.
                StatusMessage = Loc.Format("ms_search_error_prefix", "Search error: {0}", ex.Message);
                MessageBox.Show(Loc.Format("ms_error_occurred_search", "An error occurred while searching invoices:\n{0}", ex.Message), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Also runs on the early return for no results, so the screen is always
                // re-enabled.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task VoidInvoiceAsync()
        {
            if (IsLoading || SelectedInvoice == null || SelectedInvoice.IsVoided) return;
            // The invoice and the return flag are captured before the confirmation dialog and the
            // await. Later changes to the selection or checkbox then cannot change what is sent.
            var invoiceToVoid = SelectedInvoice;
            var doReturn = ReturnQty;

            if (MessageBox.Show(Loc.Get("ms_confirm_void_invoice", "Are you sure you want to void this invoice ") + invoiceToVoid.InvoiceNumber + "?", Loc.Get("tt_void_invoice", "Void Invoice"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            IsLoading = true;
            try
            {
                string clientId = _preferencesService.GetString("CLIENT", "");
                string stationName = _preferencesService.GetString("STATION", "");
                string machineId = _hardwareInfoService.GetMachineId();

                // The request carries the invoice's ReducedQty as the quantity to return, along
                // with the user's ReturnQty choice.
                var voidRequest = new InvoiceVoidRequest
                {
                    Id = invoiceToVoid.Id,
                    InvoiceNumber = invoiceToVoid.InvoiceNumber,
                    ReturnQty = doReturn,
                    InventoryId = invoiceToVoid.InventoryId,
                    Qty = invoiceToVoid.ReducedQty
                };

                var outcome = await _apiService.VoidInvoiceAsync(clientId, stationName, machineId, voidRequest);

                // Both Voided and VoidedReturnFailed mark the invoice voided locally. Any other
                // outcome leaves it unchanged and reports failure.
                if (outcome == InvoiceVoidOutcome.Voided)
                {
                    ApplyVoidOutcome(invoiceToVoid, outcome);
                    MessageBox.Show(Loc.Get("ms_invoice_void_succ", "Invoice voided successfully"), Loc.Get("tt_success", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (outcome == InvoiceVoidOutcome.VoidedReturnFailed)
                {
                    ApplyVoidOutcome(invoiceToVoid, outcome);
                    MessageBox.Show(Loc.Get("ms_invoice_void_succ_no_return", "Invoice voided, but failed to return inventory"), Loc.Get("tt_void_invoice", "Void Invoice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Loc.Get("ms_invoice_void_failed", "Failed to void invoice."), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.Format("ms_error_occurred_void", "An error occurred while voiding invoice:\n{0}", ex.Message), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task PrintInvoiceAsync()
        {
            // An invoice without an Id is refused here. This check is what FetchInvoicePdfAsync
            // relies on when it reads Id!.Value.
            if (IsLoading || SelectedInvoice == null || SelectedInvoice.Id == null)
            {
                MessageBox.Show(Loc.Get("ms_select_invoice_print", "Please select an invoice to print"), Loc.Get("tt_print_invoice", "Print Invoice"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var invoice = SelectedInvoice;

            IsLoading = true;
            try
            {
                var bytes = await FetchInvoicePdfAsync(invoice);

                if (bytes != null && bytes.Length > 0)
                {
                    // The file name joins the invoice number with the local time to the second.
                    // For example, invoice 1042 gives Invoice_1042_ followed by that stamp, so
                    // repeated prints write separate files.
                    string tempPath = Path.Combine(Path.GetTempPath(), $"Invoice_{invoice.InvoiceNumber}_{DateTime.Now:yyyyMMddHHmmss}.pdf");
                    await File.WriteAllBytesAsync(tempPath, bytes);

                    // With UseShellExecute, the PDF opens in whatever application the system
                    // associates with PDFs; printing from there is left to the user.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tempPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    // A null or zero-length response counts as a failed retrieval.
                    MessageBox.Show(Loc.Get("ms_pdf_retrieve_failed", "Could not retrieve invoice PDF document from server."), Loc.Get("tt_print_error", "Print Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.Format("ms_error_occurred_print", "An error occurred while printing invoice:\n{0}", ex.Message), Loc.Get("tt_error", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The caller must ensure invoice.Id is set. The PDF language comes from
        /// LanguagePreference.PdfLanguage, and the same identity values as the other calls are
        /// sent.
        /// </summary>
        internal Task<byte[]?> FetchInvoicePdfAsync(Invoice invoice)
        {
            string clientId = _preferencesService.GetString("CLIENT", "");
            string stationName = _preferencesService.GetString("STATION", "");
            string machineId = _hardwareInfoService.GetMachineId();

            return _apiService.GetInvoicePdfAsync(
                clientId,
                stationName,
                machineId,
                invoice.Id!.Value,
                LanguagePreference.PdfLanguage());
        }

        /// <summary>
        /// Any outcome other than the two voided ones is ignored. Otherwise the invoice is marked
        /// voided and ReturnQty is cleared. IsVoidEnabled is raised by hand because it is computed
        /// on this view model and the selection itself did not change.
        /// </summary>
        internal void ApplyVoidOutcome(Invoice invoice, InvoiceVoidOutcome outcome)
        {
            if (outcome != InvoiceVoidOutcome.Voided && outcome != InvoiceVoidOutcome.VoidedReturnFailed)
                return;

            invoice.IsVoided = true;
            ReturnQty = false;
            OnPropertyChanged(nameof(IsVoidEnabled));
        }
    }
}
