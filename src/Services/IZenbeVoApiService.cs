using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The ZenbeVo server. Every call sends the client, workstation and machine ID that it is given.
/// Methods that return null, false or a failure outcome do so when the server refuses; the
/// others throw <see cref="HttpRequestException"/> with the reply's status.
/// </summary>
public interface IZenbeVoApiService
{
    // Startup and registration

    /// <summary>An unreachable server gives StatusCode -99 with the error's text.</summary>
    Task<RegistrationResponse> ValidateStatusAsync(string client, string station, string machineId);
    Task<List<string>> GetSameNetworkClientsAsync(string currentClientId, string machineId);
    Task<List<RegistrationClientOption>> GetRegistrationClientsAsync(string clientGroupId);
    /// <summary>An unreachable server gives StatusCode -99 with the error's text.</summary>
    Task<RegistrationResponse> RegisterWithKeyAsync(string client, string station, string installKey, string machineId);
    Task<WorkstationVersionStatus?> GetWorkstationVersionStatusAsync(string client, string station, string machineId);

    // Main window start and exit

    Task UpdateNetworkAsync(string client, string station, string machineId);
    Task<bool> GetIfRemovePrivacyAsync(string client, string station, string machineId);
    Task<ClientConfig?> GetConfigAsync(string client, string station, string machineId);
    Task<PartsConfig?> GetPartsConfigAsync(string client, string station, string machineId);
    Task<ClientV3?> GetClientInfoAsync(string client, string station, string machineId);
    Task<Dictionary<string, object>> GetGlobalConfigAsync(string client, string station, string machineId);
    Task<InvoicePreferenceV2?> GetInvoicePreferenceAsync(string client, string station, string machineId);
    Task<List<Tax>?> GetTaxesAsync(string client, string station, string machineId);
    Task<ClientEmsFolderDto?> GetEmsFolderConfigAsync(string client, string station, string machineId);
    Task AuditAsync(string? client, string? station, string? machineId, string action, string detail);

    // Preferences

    Task UpdateApbOptionalMakesAsync(string client, string station, string? machineId, List<string> makes);
    Task UpdatePartsPrefAsync(string client, string station, string? machineId, List<int> keepTypeIds);
    Task UpdateEmsFolderConfigAsync(string client, string station, string? machineId, List<string> exportPaths, List<string> traderPaths);
    Task SavePriceThresholdAsync(string client, string station, string? machineId, int threshold);

    // Adjustment

    Task<Ad2AuditResult> SaveAd2AuditAsync(string? client, string? station, string? machineId, ClientAd2AuditDto audit);
    Task<TrespassPendingStatus?> GetTrespassPendingAsync(string? client, string? station, string? machineId, string? shopName);
    Task<TrespassLocationOptions?> GetTrespassLocationOptionsAsync(string? client, string? station, string? machineId);
    Task<bool> SubmitTrespassRequestAsync(string? client, string? station, string? machineId, TrespassRequestPayload payload);
    /// <summary>Throws <see cref="NoEligiblePartsException"/> when the server filtered out every part.</summary>
    Task<EmsPartsMatchDto?> CollectPartsAsync(string? client, string? station, string? machineId, EmsVehicleDto request);
    Task FullUploadAsync(string? client, string? station, string? machineId, EmsInfo fullUpload);
    Task<AdjustmentApplyResponse?> ApplyAdjustmentAsync(string? client, string? station, string? machineId,
        IEnumerable<LineItemModel> items, double shopDiscount, EmsPartsMatchDto? partsMatch, string? make);
    /// <summary>The lines read from the PDF, by line number.</summary>
    Task<Dictionary<int, EmsPdfData>> UploadEmsPdfAsync(string? client, string? station, string? machineId, string fileName, byte[] pdf);
    Task<byte[]> GetLineItemPdfAsync(string? client, string? station, string? machineId, LineItemReportRequest request, string language);

    // Invoices

    Task<NewInvoiceResponse> GetInvoiceHistoryByPnAsync(string? client, string? station, string? machineId, InvoiceHistoryByPnRequest request);
    Task<byte[]> PreviewInvoiceAsync(string? client, string? station, string? machineId, Invoice invoice, string language);
    Task<IssueInvoiceResponse> IssueInvoiceAsync(string? client, string? station, string? machineId, IssueInvoiceRequest request);
    Task<byte[]?> GetInvoicePdfAsync(string? client, string? station, string? machineId, long invoiceId, string language);
    Task<List<Invoice>?> SearchInvoicesAsync(string client, string station, string machineId, InvoiceSearchRequest request);
    Task<InvoiceVoidOutcome> VoidInvoiceAsync(string client, string station, string machineId, InvoiceVoidRequest request);
    /// <summary>Returns the supplier's ID, or null when the server refuses.</summary>
    Task<long?> SaveSupplierAsync(string client, string station, string? machineId, InvoicePreferenceSupplier supplier);
    Task<bool> DeleteSupplierAsync(string client, string station, string? machineId, long supplierId);
    /// <summary>Returns the preference's ID, or null when the server refuses.</summary>
    Task<long?> SaveInvoicePreferenceClientAsync(string client, string station, string? machineId, InvoicePreferenceClient preference);

    // PDF to EMS

    Task<MitchellEmsJob> SubmitMitchellEmsAsync(string? client, string? station, string? machineId, string pdfPath, Guid requestId, CancellationToken token);
    Task<MitchellEmsJob> GetMitchellEmsAsync(string? client, string? station, string? machineId, Guid jobId, CancellationToken token);
    /// <summary>Downloads the job's ZIP, installs it into the destination, and returns the ENV file's path.</summary>
    Task<string> SaveMitchellEmsAsync(string downloadUrl, string destination, Guid jobId, CancellationToken token);
}
