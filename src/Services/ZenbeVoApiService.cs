/*
 * Wraps every call the desktop program makes to its server, sharing one injected HttpClient and
 * the configured server address. Each public method builds its URL through Url or BuildUrl, sends
 * through SendAsync and reads the reply with a helper. The helpers differ on refusal: PostAsync,
 * ReadAsync and ReadBytesAsync throw, TryReadAsync and TryPostAsync give a default or false, and a
 * few methods map the reply themselves. The PDF-to-EMS calls go to their own server address when
 * one is configured.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The typed HttpClient of the ZenbeVo server. Each method makes one request to
/// {ServerUrl}/api/{its name in kebab case}: GET for reads, POST for the rest. The client,
/// workstation and machine ID go in the query; bodies and replies are JSON (README, "Server routes").
/// </summary>
public sealed class ZenbeVoApiService : IZenbeVoApiService
{
    private readonly HttpClient _httpClient;
    private readonly IOptions<ZenbeVoApiOptions> _options;

    public ZenbeVoApiService(HttpClient httpClient, IOptions<ZenbeVoApiOptions> options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    // Startup and registration

    public Task<RegistrationResponse> ValidateStatusAsync(string client, string station, string machineId) =>
        RegistrationAsync(HttpMethod.Get, Url("validate-status", client, station, machineId), null);

    /// <summary>
    /// The workstation is null, so it is left out of the query. A null reply gives an empty list.
    /// </summary>
    public async Task<List<string>> GetSameNetworkClientsAsync(string currentClientId, string machineId) =>
        await ReadAsync<List<string>>(HttpMethod.Get, Url("get-same-network-clients", currentClientId, null, machineId)) ?? [];

    /// <summary>
    /// Only clientGroupId goes in the query, because the three usual IDs are all null here.
    /// </summary>
    public async Task<List<RegistrationClientOption>> GetRegistrationClientsAsync(string clientGroupId) =>
        await ReadAsync<List<RegistrationClientOption>>(HttpMethod.Get,
            Url("get-registration-clients", null, null, null, ("clientGroupId", clientGroupId))) ?? [];

    /// <summary>
    /// The install key travels in the JSON body, not in the query.
    /// </summary>
    public Task<RegistrationResponse> RegisterWithKeyAsync(string client, string station, string installKey, string machineId) =>
        RegistrationAsync(HttpMethod.Post, Url("register-with-key", client, station, machineId), new { installKey });

    public Task<WorkstationVersionStatus?> GetWorkstationVersionStatusAsync(string client, string station, string machineId) =>
        ReadAsync<WorkstationVersionStatus>(HttpMethod.Get, Url("get-workstation-version-status", client, station, machineId));

    // Main window start and exit

    public Task UpdateNetworkAsync(string client, string station, string machineId) =>
        PostAsync(Url("update-network", client, station, machineId), null);

    /// <summary>
    /// A refusal throws HttpRequestException instead of reading as false.
    /// </summary>
    public Task<bool> GetIfRemovePrivacyAsync(string client, string station, string machineId) =>
        ReadAsync<bool>(HttpMethod.Get, Url("get-if-remove-privacy", client, station, machineId));

    public Task<ClientConfig?> GetConfigAsync(string client, string station, string machineId) =>
        ReadAsync<ClientConfig>(HttpMethod.Get, Url("get-config", client, station, machineId));

    public Task<PartsConfig?> GetPartsConfigAsync(string client, string station, string machineId) =>
        ReadAsync<PartsConfig>(HttpMethod.Get, Url("get-parts-config", client, station, machineId));

    public Task<ClientV3?> GetClientInfoAsync(string client, string station, string machineId) =>
        ReadAsync<ClientV3>(HttpMethod.Get, Url("get-client-info", client, station, machineId));

    /// <summary>
    /// A null reply gives an empty dictionary.
    /// </summary>
    public async Task<Dictionary<string, object>> GetGlobalConfigAsync(string client, string station, string machineId) =>
        await ReadAsync<Dictionary<string, object>>(HttpMethod.Get, Url("get-global-config", client, station, machineId)) ?? [];

    public Task<InvoicePreferenceV2?> GetInvoicePreferenceAsync(string client, string station, string machineId) =>
        ReadAsync<InvoicePreferenceV2>(HttpMethod.Get, Url("get-invoice-preference", client, station, machineId));

    public Task<List<Tax>?> GetTaxesAsync(string client, string station, string machineId) =>
        ReadAsync<List<Tax>>(HttpMethod.Get, Url("get-taxes", client, station, machineId));

    public Task<ClientEmsFolderDto?> GetEmsFolderConfigAsync(string client, string station, string machineId) =>
        ReadAsync<ClientEmsFolderDto>(HttpMethod.Get, Url("get-ems-folder-config", client, station, machineId));

    /// <summary>
    /// A refusal throws; the auto push catches this after a push and only logs it.
    /// </summary>
    public Task AuditAsync(string? client, string? station, string? machineId, string action, string detail) =>
        PostAsync(Url("audit", client, station, machineId), new { action, detail });

    // Preferences

    public Task UpdateApbOptionalMakesAsync(string client, string station, string? machineId, List<string> makes) =>
        PostAsync(Url("update-apb-optional-makes", client, station, machineId), makes);

    /// <summary>
    /// The body is a bare JSON array of the IDs.
    /// </summary>
    public Task UpdatePartsPrefAsync(string client, string station, string? machineId, List<int> keepTypeIds) =>
        PostAsync(Url("update-parts-pref", client, station, machineId), keepTypeIds);

    /// <summary>The body has the shape of ClientEmsFolderDto, which GetEmsFolderConfigAsync reads back.</summary>
    public Task UpdateEmsFolderConfigAsync(string client, string station, string? machineId, List<string> exportPaths, List<string> traderPaths) =>
        PostAsync(Url("update-ems-folder-config", client, station, machineId), new { source = exportPaths, target = traderPaths });

    /// <summary>
    /// The body is a bare JSON number.
    /// </summary>
    public Task SavePriceThresholdAsync(string client, string station, string? machineId, int threshold) =>
        PostAsync(Url("save-price-threshold", client, station, machineId), threshold);

    // Adjustment

    /// <summary>An unreachable server is a failure too, which the caller shows as a network error.</summary>
    public async Task<Ad2AuditResult> SaveAd2AuditAsync(string? client, string? station, string? machineId, ClientAd2AuditDto audit)
    {
        try
        {
            // Maps the status: any 2xx is Success, 403 is Forbidden, and everything else is
            // Failed. The reply text and the numeric status are kept either way. Example: a 500
            // gives Failed with status 500.
            using var response = await SendAsync(HttpMethod.Post, Url("save-ad2-audit", client, station, machineId), audit);
            var outcome = response.IsSuccessStatusCode ? Ad2AuditOutcome.Success
                : response.StatusCode == HttpStatusCode.Forbidden ? Ad2AuditOutcome.Forbidden : Ad2AuditOutcome.Failed;
            return new Ad2AuditResult(outcome, await response.Content.ReadAsStringAsync(), (int)response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            // No status is set, and callers read that as an unreachable server. A timeout's
            // TaskCanceledException is not caught here.
            return new Ad2AuditResult(Ad2AuditOutcome.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Null on refusal or failure. A null shopName is left out of the query.
    /// </summary>
    public Task<TrespassPendingStatus?> GetTrespassPendingAsync(string? client, string? station, string? machineId, string? shopName) =>
        TryReadAsync<TrespassPendingStatus>(HttpMethod.Get, Url("get-trespass-pending", client, station, machineId, ("shopName", shopName)));

    public Task<TrespassLocationOptions?> GetTrespassLocationOptionsAsync(string? client, string? station, string? machineId) =>
        TryReadAsync<TrespassLocationOptions>(HttpMethod.Get, Url("get-trespass-location-options", client, station, machineId));

    /// <summary>
    /// False on refusal or when the server can't be reached.
    /// </summary>
    public Task<bool> SubmitTrespassRequestAsync(string? client, string? station, string? machineId, TrespassRequestPayload payload) =>
        TryPostAsync(Url("submit-trespass-request", client, station, machineId), payload);

    public async Task<EmsPartsMatchDto?> CollectPartsAsync(string? client, string? station, string? machineId, EmsVehicleDto request)
    {
        using var response = await SendAsync(HttpMethod.Post, Url("collect-parts", client, station, machineId), request);
        // The header is checked before the status, so a reply carrying the no-eligible-parts code
        // throws NoEligiblePartsException even when its status is an error.
        if (response.Headers.TryGetValues(NoEligiblePartsException.ResponseHeader, out var codes) &&
            codes.Contains(NoEligiblePartsException.ResponseCode))
            throw new NoEligiblePartsException();
        // Any other refusal throws HttpRequestException, and a JSON null body gives null.
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<EmsPartsMatchDto>();
    }

    /// <summary>
    /// A refusal throws HttpRequestException.
    /// </summary>
    public Task FullUploadAsync(string? client, string? station, string? machineId, EmsInfo fullUpload) =>
        PostAsync(Url("full-upload", client, station, machineId), fullUpload);

    /// <summary>
    /// The reply is read whatever its status, so a refusal shows the server's ErrorMessage; a reply
    /// that is not the expected JSON is marked InvalidServerResponse.
    /// </summary>
    public async Task<AdjustmentApplyResponse?> ApplyAdjustmentAsync(string? client, string? station, string? machineId,
        IEnumerable<LineItemModel> items, double shopDiscount, EmsPartsMatchDto? partsMatch, string? make)
    {
        // Only a failure to send throws from here; a refused reply is still read below.
        using var response = await SendAsync(HttpMethod.Post, Url("apply-adjustment", client, station, machineId),
            AdjustmentApplyMapper.ToRequest(items, shopDiscount, partsMatch, make));
        AdjustmentApplyResponse? result;
        // Only a JsonException is caught; a body that is not JSON leaves result null.
        try { result = await response.Content.ReadFromJsonAsync<AdjustmentApplyResponse>(); }
        catch (JsonException) { result = null; }
        // A null or unreadable reply becomes a response marked InvalidServerResponse.
        result ??= new AdjustmentApplyResponse { InvalidServerResponse = true };
        // The status is set on every result, so callers can tell a 5xx from a refusal.
        result.HttpStatusCode = (int)response.StatusCode;
        return result;
    }

    /// <summary>
    /// The PDF goes as multipart form data. A null reply gives an empty dictionary.
    /// </summary>
    public async Task<Dictionary<int, EmsPdfData>> UploadEmsPdfAsync(string? client, string? station, string? machineId, string fileName, byte[] pdf) =>
        await ReadAsync<Dictionary<int, EmsPdfData>>(HttpMethod.Post, Url("upload-ems-pdf", client, station, machineId), PdfContent(pdf, fileName)) ?? [];

    /// <summary>
    /// The language goes in the query and the request in the JSON body. The reply is the raw bytes.
    /// </summary>
    public Task<byte[]> GetLineItemPdfAsync(string? client, string? station, string? machineId, LineItemReportRequest request, string language) =>
        ReadBytesAsync(HttpMethod.Post, Url("get-line-item-pdf", client, station, machineId, ("language", language)), request);

    // Invoices

    public async Task<NewInvoiceResponse> GetInvoiceHistoryByPnAsync(string? client, string? station, string? machineId, InvoiceHistoryByPnRequest request) =>
        await ReadAsync<NewInvoiceResponse>(HttpMethod.Post, Url("get-invoice-history-by-pn", client, station, machineId), request) ?? new();

    public Task<byte[]> PreviewInvoiceAsync(string? client, string? station, string? machineId, Invoice invoice, string language) =>
        ReadBytesAsync(HttpMethod.Post, Url("preview-invoice", client, station, machineId, ("language", language)), invoice);

    public async Task<IssueInvoiceResponse> IssueInvoiceAsync(string? client, string? station, string? machineId, IssueInvoiceRequest request) =>
        await ReadAsync<IssueInvoiceResponse>(HttpMethod.Post, Url("issue-invoice", client, station, machineId), request) ?? new();

    /// <summary>
    /// A GET with the invoice ID and language in the query and no body.
    /// </summary>
    public async Task<byte[]?> GetInvoicePdfAsync(string? client, string? station, string? machineId, long invoiceId, string language) =>
        await ReadBytesAsync(HttpMethod.Get, Url("get-invoice-pdf", client, station, machineId, ("invoiceId", invoiceId), ("language", language)), null);

    /// <summary>
    /// Null when the server sends a JSON null.
    /// </summary>
    public Task<List<Invoice>?> SearchInvoicesAsync(string client, string station, string machineId, InvoiceSearchRequest request) =>
        ReadAsync<List<Invoice>>(HttpMethod.Post, Url("search-invoices", client, station, machineId), request);

    /// <summary>The reply is the outcome's name as a JSON string; anything else, or a refusal, is Failed.</summary>
    public async Task<InvoiceVoidOutcome> VoidInvoiceAsync(string client, string station, string machineId, InvoiceVoidRequest request) =>
        Enum.TryParse(await TryReadAsync<string>(HttpMethod.Post, Url("void-invoice", client, station, machineId), request),
            out InvoiceVoidOutcome outcome) ? outcome : InvoiceVoidOutcome.Failed;

    /// <summary>
    /// The server's number on success, or null on refusal or failure.
    /// </summary>
    public Task<long?> SaveSupplierAsync(string client, string station, string? machineId, InvoicePreferenceSupplier supplier) =>
        TryReadAsync<long?>(HttpMethod.Post, Url("save-supplier", client, station, machineId), supplier);

    /// <summary>
    /// The ID goes in the query and the POST has no body.
    /// </summary>
    public Task<bool> DeleteSupplierAsync(string client, string station, string? machineId, long supplierId) =>
        TryPostAsync(Url("delete-supplier", client, station, machineId, ("supplierId", supplierId)), null);

    public Task<long?> SaveInvoicePreferenceClientAsync(string client, string station, string? machineId, InvoicePreferenceClient preference) =>
        TryReadAsync<long?>(HttpMethod.Post, Url("save-invoice-preference-client", client, station, machineId), preference);

    // PDF to EMS, on MitchellEmsServerUrl when it is set

    public async Task<MitchellEmsJob> SubmitMitchellEmsAsync(string? client, string? station, string? machineId, string pdfPath, Guid requestId, CancellationToken token) =>
        await ReadAsync<MitchellEmsJob>(HttpMethod.Post,
            BuildUrl(MitchellServer, "submit-mitchell-ems", client, station, machineId, ("requestId", requestId)),
            PdfContent(await File.ReadAllBytesAsync(pdfPath, token), Path.GetFileName(pdfPath)), token) ?? throw EmptyReply();

    /// <summary>
    /// Polls the job by ID; an empty reply throws just as it does on submit.
    /// </summary>
    public async Task<MitchellEmsJob> GetMitchellEmsAsync(string? client, string? station, string? machineId, Guid jobId, CancellationToken token) =>
        await ReadAsync<MitchellEmsJob>(HttpMethod.Get,
            BuildUrl(MitchellServer, "get-mitchell-ems", client, station, machineId, ("jobId", jobId)), null, token) ?? throw EmptyReply();

    /// <summary>The download URL is the job's, absolute or relative to the PDF-to-EMS server.</summary>
    public async Task<string> SaveMitchellEmsAsync(string downloadUrl, string destination, Guid jobId, CancellationToken token)
    {
        // An absolute download URL replaces the server address. A relative one is resolved against
        // it by the usual URI rules, so a path starting with / keeps only the host, and other
        // paths drop the base's last segment unless that segment ends with a slash.
        using var response = await SendAsync(HttpMethod.Get, new Uri(new Uri(MitchellServer), downloadUrl).AbsoluteUri, null, token);
        // A refusal throws before any file is written.
        await using var zip = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(token);
        // The helper writes the downloaded archive under the destination and gives back its path
        // as text.
        return await MitchellEmsFiles.SaveAsync(zip, destination, token);
    }

    // Helpers

    private string MitchellServer => string.IsNullOrWhiteSpace(_options.Value.MitchellEmsServerUrl)
        ? _options.Value.ServerUrl
        : _options.Value.MitchellEmsServerUrl;

    /// <summary>
    /// Every route except the PDF-to-EMS ones uses ServerUrl.
    /// </summary>
    private string Url(string route, string? client, string? station, string? machineId, params (string Name, object? Value)[] query) =>
        BuildUrl(_options.Value.ServerUrl, route, client, station, machineId, query);

    /// <summary>Null values are left out of the query.</summary>
    private static string BuildUrl(string server, string route, string? client, string? station, string? machineId, params (string Name, object? Value)[] query)
    {
        // The three standard IDs come first, then the extra pairs. Null values are dropped, and
        // the rest are formatted with the invariant culture and escaped. Example: client "C1", no
        // station and machine "M 2" give clientId=C1&machineId=M%202.
        var pairs = new (string Name, object? Value)[] { ("clientId", client), ("workstation", station), ("machineId", machineId) }
            .Concat(query)
            .Where(pair => pair.Value is not null)
            .Select(pair => pair.Name + "=" + Uri.EscapeDataString(Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? ""));
        // Trailing slashes on the server address are trimmed so the path never has //. With every
        // value null the URL ends in a bare ?.
        return $"{server.TrimEnd('/')}/api/{route}?{string.Join('&', pairs)}";
    }

    /// <summary>An HttpContent body is sent as it is; any other body as JSON.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body, CancellationToken token = default)
    {
        // A multipart body is sent as it is, and a null body sends no content. Any other object is
        // serialized as JSON by its runtime type, so properties of a derived type are included.
        using var request = new HttpRequestMessage(method, url)
        {
            Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body, body.GetType()))
        };
        // The response goes to the caller, who must dispose it; every helper here does so with
        // using.
        return await _httpClient.SendAsync(request, token);
    }

    /// <summary>Throws HttpRequestException with the status when the server refuses.</summary>
    private async Task PostAsync(string url, object? body)
    {
        using var response = await SendAsync(HttpMethod.Post, url, body);
        // Any non-2xx status throws, and the body is never read.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Throws HttpRequestException with the status when the server refuses.</summary>
    private async Task<T?> ReadAsync<T>(HttpMethod method, string url, object? body = null, CancellationToken token = default)
    {
        using var response = await SendAsync(method, url, body, token);
        // A JSON null body gives default(T).
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(token);
    }

    /// <summary>Throws HttpRequestException with the status when the server refuses.</summary>
    private async Task<byte[]> ReadBytesAsync(HttpMethod method, string url, object? body)
    {
        using var response = await SendAsync(method, url, body);
        return await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
    }

    /// <summary>Gives the default when the server refuses or can't be reached.</summary>
    private async Task<T?> TryReadAsync<T>(HttpMethod method, string url, object? body = null)
    {
        try
        {
            using var response = await SendAsync(method, url, body);
            // A refusal gives default without reading the body. Only HttpRequestException is
            // caught, so a timeout or a body that is not valid JSON still throws.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>() : default;
        }
        catch (HttpRequestException)
        {
            return default;
        }
    }

    /// <summary>False when the server refuses or can't be reached.</summary>
    private async Task<bool> TryPostAsync(string url, object? body)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, url, body);
            // The body of the reply is never read; only its status counts.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the reply's HTTP status beside the server's StatusCode and Message; a server that
    /// can't be reached gives StatusCode -99 with the error's text.
    /// </summary>
    private async Task<RegistrationResponse> RegistrationAsync(HttpMethod method, string url, object? body)
    {
        try
        {
            using var response = await SendAsync(method, url, body);
            // The body is read whatever the status, so the server's own StatusCode and Message
            // survive a refusal. A JSON null becomes an empty response.
            var result = await response.Content.ReadFromJsonAsync<RegistrationResponse>() ?? new RegistrationResponse();
            result.HttpStatusCode = (int)response.StatusCode;
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A timeout ends here as well as a connection failure.
            return new RegistrationResponse { StatusCode = -99, Message = ex.Message };
        }
    }

    /// <summary>
    /// The PDF is sent as the form field "file", with its file name and an application/pdf content
    /// type.
    /// </summary>
    private static MultipartFormDataContent PdfContent(byte[] pdf, string fileName)
    {
        var file = new ByteArrayContent(pdf);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        return new MultipartFormDataContent { { file, "file", fileName } };
    }

    /// <summary>
    /// Thrown by the PDF-to-EMS calls when the server replies with JSON null.
    /// </summary>
    private static JsonException EmptyReply() => new("The server sent an empty reply.");
}
