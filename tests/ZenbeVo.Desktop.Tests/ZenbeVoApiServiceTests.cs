using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Options;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public class ZenbeVoApiServiceTests
{
    /// <summary>
    /// The query that every id-bearing call must send. 'C 1' is percent-encoded as C%201, so the
    /// tests also check escaping.
    /// </summary>
    private const string Ids = "clientId=C%201&workstation=WS&machineId=M";

    [Fact]
    public async Task RegistrationKeepsTheHttpStatusBesideTheServerReply()
    {
        // The body is read with await inside the handler, which is why this lambda is async.
        var api = Api(async request =>
        {
            Assert.Equal(HttpMethod.Post, request.Method);
            Assert.Equal($"http://zv.test/api/register-with-key?{Ids}", request.RequestUri!.AbsoluteUri);
            Assert.Equal("""{"installKey":"K-1"}""", await request.Content!.ReadAsStringAsync());
            // A 403 with a JSON body is not thrown. The HTTP status 403 and the server's own
            // statusCode of -1 are both kept on the response.
            return Json("""{"statusCode":-1,"message":"Licence revoked"}""", HttpStatusCode.Forbidden);
        });

        var response = await api.RegisterWithKeyAsync("C 1", "WS", "K-1", "M");

        Assert.Equal((403, -1, "Licence revoked"), (response.HttpStatusCode, response.StatusCode, response.Message));
    }

    [Fact]
    public async Task RegistrationCompaniesAreAskedByGroupAloneAndNamelessOnesShowTheirOid()
    {
        var api = Api(request =>
        {
            // Only clientGroupId is sent; the client, workstation and machine ids do not appear.
            Assert.Equal("http://zv.test/api/get-registration-clients?clientGroupId=7", request.RequestUri!.AbsoluteUri);
            return Task.FromResult(Json("""[{"oid":"A-1","name":"Shop A"},{"oid":"B-2","name":""}]"""));
        });

        var clients = await api.GetRegistrationClientsAsync("7");

        // DisplayName falls back to the oid when the name is empty, so B-2 shows instead of a
        // blank row.
        Assert.Equal(["Shop A", "B-2"], clients.Select(client => client.DisplayName));
    }

    [Fact]
    public async Task UnreachableServerGivesStatusMinus99WithTheErrorText()
    {
        // A transport failure becomes StatusCode -99 with the exception's message and no HTTP
        // status, rather than an exception.
        var api = Api(_ => throw new HttpRequestException("No route to host"));

        var response = await api.ValidateStatusAsync("C 1", "WS", "M");

        Assert.Equal((null, -99, "No route to host"), (response.HttpStatusCode, response.StatusCode, response.Message));
    }

    [Fact]
    public async Task MainWindowStartReadsTheConfigAndARefusalThrowsWithItsStatus()
    {
        // Every path other than /api/get-config answers 500 without a body.
        var api = Api(request => Task.FromResult(request.RequestUri!.AbsolutePath == "/api/get-config"
            ? Json("""{"wsId":7,"priceThreshold":250,"provinces":["ON"]}""")
            : new HttpResponseMessage(HttpStatusCode.InternalServerError)));

        var config = await api.GetConfigAsync("C 1", "WS", "M");
        // Unlike the registration and status calls, GetTaxesAsync throws on a 500, and the
        // exception carries that status.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetTaxesAsync("C 1", "WS", "M"));

        Assert.Equal((7, 250, "ON"), (config!.WsId, config.PriceThreshold, config.Provinces.Single()));
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
    }

    [Fact]
    public async Task PreferencesSendTheFolderListsInTheShapeThatTheStartReadsBack()
    {
        var api = Api(async request =>
        {
            Assert.Equal($"http://zv.test/api/update-ems-folder-config?{Ids}", request.RequestUri!.AbsoluteUri);
            // The folder lists are sent as source and target string arrays, with the backslashes
            // escaped in the JSON.
            Assert.Equal("""{"source":["C:\\ems"],"target":["D:\\out"]}""", await request.Content!.ReadAsStringAsync());
            return new HttpResponseMessage(HttpStatusCode.OK);
        });

        await api.UpdateEmsFolderConfigAsync("C 1", "WS", "M", [@"C:\ems"], [@"D:\out"]);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, Ad2AuditOutcome.Success, "shop")]
    [InlineData(HttpStatusCode.Forbidden, Ad2AuditOutcome.Forbidden, "shop")]
    [InlineData(HttpStatusCode.BadGateway, Ad2AuditOutcome.Failed, "shop")]
    [InlineData((HttpStatusCode)0, Ad2AuditOutcome.Failed, "offline")]
    public async Task Ad2AuditOutcomeFollowsTheReply(HttpStatusCode status, Ad2AuditOutcome expected, string message)
    {
        var api = Api(async request =>
        {
            Assert.Contains("\"rfCoNm\":\"Shop\"", await request.Content!.ReadAsStringAsync());
            if (status == 0) throw new HttpRequestException("offline");
            return new HttpResponseMessage(status) { Content = new StringContent("shop") };
        });

        var result = await api.SaveAd2AuditAsync("C 1", "WS", "M", new ClientAd2AuditDto { RfCoNm = "Shop" });

        // The expected HTTP status is null for the transport case and the numeric status
        // otherwise.
        Assert.Equal((expected, message, status == 0 ? null : (int)status), (result.Outcome, result.Message, result.HttpStatusCode));
    }

    [Fact]
    public async Task CollectPartsThrowsWhenTheReplySaysNoPartsAreEligible()
    {
        var api = Api(_ =>
        {
            var reply = new HttpResponseMessage(HttpStatusCode.OK);
            // A 200 that carries this header is turned into NoEligiblePartsException, so callers
            // cannot rely on the status alone.
            reply.Headers.Add(NoEligiblePartsException.ResponseHeader, NoEligiblePartsException.ResponseCode);
            return Task.FromResult(reply);
        });

        await Assert.ThrowsAsync<NoEligiblePartsException>(() => api.CollectPartsAsync("C 1", "WS", "M", new EmsVehicleDto()));
    }

    [Fact]
    public async Task ApplyAdjustmentSendsTheMappedRowsAndReadsTheResult()
    {
        var api = Api(async request =>
        {
            var body = await request.Content!.ReadAsStringAsync();
            // The discount goes into the body as shopDiscount, and each line item is sent with its
            // lineNum and an Include action.
            Assert.Contains("\"shopDiscount\":12.5", body);
            Assert.Contains("\"lineNum\":3,\"action\":\"Include\"", body);
            return Json("""{"success":true,"rows":[{"lineNum":3,"amtAfterDisc":87.5}]}""");
        });

        var result = await api.ApplyAdjustmentAsync("C 1", "WS", "M", [new LineItemModel { LineNum = 3, Amount = 100 }], 12.5, null, "FORD");

        // HttpStatusCode comes from the reply itself, 200 here, since the JSON body has no such
        // field.
        Assert.Equal((true, 200, 87.5), (result!.Success, result.HttpStatusCode, result.Rows.Single().AmtAfterDisc));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "\"VoidedReturnFailed\"", InvoiceVoidOutcome.VoidedReturnFailed)]
    [InlineData(HttpStatusCode.Conflict, "\"Voided\"", InvoiceVoidOutcome.Failed)]
    public async Task VoidInvoiceReadsTheOutcome(HttpStatusCode status, string reply, InvoiceVoidOutcome expected)
    {
        var api = Api(async request =>
        {
            Assert.Equal($"http://zv.test/api/void-invoice?{Ids}", request.RequestUri!.AbsoluteUri);
            // returnQty follows invoiceNumber in the body, under camelCase names.
            Assert.Contains("\"invoiceNumber\":42,\"returnQty\":true", await request.Content!.ReadAsStringAsync());
            return Json(reply, status);
        });

        var outcome = await api.VoidInvoiceAsync("C 1", "WS", "M", new InvoiceVoidRequest { InvoiceNumber = 42, ReturnQty = true });

        Assert.Equal(expected, outcome);
    }

    [Fact]
    public async Task PdfToEmsRunsOnItsOwnServerAndInstallsTheZip()
    {
        var jobId = Guid.NewGuid();
        var temp = Directory.CreateTempSubdirectory("zv-api-").FullName;
        try
        {
            var pdf = Path.Combine(temp, "estimate.pdf");
            await File.WriteAllTextAsync(pdf, "%PDF");
            // Only two kinds of request are served: the zip path on the EMS server and the submit
            // call. Any other address fails the StartsWith assertion.
            var api = Api(async request =>
            {
                var uri = request.RequestUri!.AbsoluteUri;
                if (uri == "http://ems.test/files/job.zip") return new HttpResponseMessage { Content = new ByteArrayContent(EmsZip("AB12")) };
                // The submit goes to the EMS server, not ServerUrl, with the ids plus a requestId
                // in the query.
                Assert.StartsWith($"http://ems.test/api/submit-mitchell-ems?{Ids}&requestId=", uri);
                Assert.Contains("%PDF", await request.Content!.ReadAsStringAsync());
                return Json($$"""{"jobId":"{{jobId}}","status":"queued"}""");
            }, mitchellUrl: "http://ems.test/");

            var job = await api.SubmitMitchellEmsAsync("C 1", "WS", "M", pdf, Guid.NewGuid(), default);
            // The relative download path is resolved against the EMS server address, the zip is
            // unpacked into temp, and the .ENV path is returned.
            var env = await api.SaveMitchellEmsAsync("/files/job.zip", temp, jobId, default);

            Assert.Equal((jobId, "queued"), (job.JobId, job.Status));
            Assert.Equal(Path.Combine(temp, "AB12.ENV"), env);
            // Every entry is extracted, not just the envelope; the vehicle file AB12V.VEH is
            // checked as a sample.
            Assert.True(File.Exists(Path.Combine(temp, "AB12V.VEH")));
        }
        finally
        {
            Directory.Delete(temp, recursive: true);
        }
    }

    /// <summary>
    /// mitchellUrl defaults to null, so tests that do not set it run with no separate EMS server
    /// configured.
    /// </summary>
    private static ZenbeVoApiService Api(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer, string? mitchellUrl = null) =>
        new(new HttpClient(new Server(answer)),
            Options.Create(new ZenbeVoApiOptions { ServerUrl = "http://zv.test", MitchellEmsServerUrl = mitchellUrl }));

    /// <summary>
    /// Sets the JSON content type so the reply can be read as JSON.
    /// </summary>
    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Builds an in-memory zip with one entry per suffix, each named stem plus suffix and holding
    /// its own suffix as text. For example, stem AB12 gives AB12.ENV and AB12V.VEH.
    /// </summary>
    internal static byte[] EmsZip(string stem)
    {
        using var stream = new MemoryStream();
        // The archive is disposed in its own block before ToArray, because ZipArchive writes the
        // zip's central directory only on dispose. Reading the stream earlier would give an
        // incomplete archive.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var suffix in new[] { ".ENV", ".LIN", ".PFH", ".PFL", ".PFM", ".PFO", ".PFP", ".PFT", ".STL", ".TTL",
                         "A.AD1", "A.dbt", "B.AD2", "B.dbt", "V.VEH", "V.dbt" })
            {
                // Each entry's writer is disposed within its iteration, because ZipArchive in
                // Create mode allows only one open entry stream at a time.
                using var entry = new StreamWriter(zip.CreateEntry(stem + suffix).Open());
                entry.Write(suffix);
            }
        }
        return stream.ToArray();
    }

    /// <summary>The test's server: each request goes to the test's answer, which checks it.</summary>
    private sealed class Server(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => answer(request);
    }
}
