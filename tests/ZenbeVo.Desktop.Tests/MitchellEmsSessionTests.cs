/*
 * Runs one MitchellEmsSession end to end against TestServer. The PDF is submitted and the job is
 * polled. The zip named by downloadUrl is then fetched and unpacked into the PDF export folder,
 * and the estimate loader is called with the unpacked .ENV path. A temporary folder per test
 * instance holds the PDF and the unpacked files.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class MitchellEmsSessionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zv-pdf-").FullName;

    /// <summary>
    /// The recursive delete also clears the files the session unpacks into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task ASucceededJobIsInstalledInThePdfFolderAndItsEstimateLoaded()
    {
        // The job already reports succeeded, so one status request is enough, and the submit and
        // status routes can share the same reply.
        var job = $$"""{"jobId":"{{Guid.NewGuid()}}","status":"succeeded","downloadUrl":"/api/ems-zip?clientId=C1&workstation=WS&machineId=M"}""";
        // Any unexpected route throws, so an extra or misnamed request fails the test.
        var server = new TestServer((route, _) => route switch
        {
            "submit-mitchell-ems" or "get-mitchell-ems" => TestServer.Json(job),
            "ems-zip" => new HttpResponseMessage { Content = new ByteArrayContent(ZenbeVoApiServiceTests.EmsZip("AB12")) },
            _ => throw new InvalidOperationException(route),
        });
        var pdf = Path.Combine(_folder, "estimate.pdf");
        File.WriteAllText(pdf, "%PDF");
        // ClientId, Workstation and MachineId match the query in downloadUrl. PdfEmsExportPath is
        // where the zip gets installed.
        var state = new GlobalState { ClientId = "C1", Workstation = "WS", MachineId = "M", PdfEmsExportPath = _folder };
        string? reloaded = null, ready = null;
        // The loader records the envelope path it is given, and the ready callback records the
        // file it receives.
        var session = new MitchellEmsSession(server.Api(), state,
            envelope => Task.FromResult<Estimation?>(new Estimation { FileName = reloaded = envelope }),
            CancellationToken.None, file => ready = file);

        var entry = await session.SubmitAsync(pdf, Guid.NewGuid(), CancellationToken.None);
        // SubmitAsync returns once the entry exists. Completion must be awaited before the
        // download and the load are known to have happened.
        await entry.Completion;

        Assert.Equal(Path.Combine(_folder, "AB12.ENV"), reloaded);
        // After success ShowInPendingList is false, and the ready callback gets the PDF's file
        // name, not its full path.
        Assert.Equal((_folder, "estimate.pdf", false), (entry.SavedFolder, ready, entry.ShowInPendingList));
        Assert.Equal(["submit-mitchell-ems", "get-mitchell-ems", "ems-zip"], server.Requests.Select(request => request.Route));
    }
}
