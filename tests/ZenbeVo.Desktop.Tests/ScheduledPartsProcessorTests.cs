/*
 * Runs ScheduledPartsProcessor as a background service over one EMS source folder and a
 * TestServer. It checks that each run sends every new estimate exactly once and leaves unchanged
 * ones alone. Each estimate produces three requests in order: collect-parts, full-upload and
 * save-ad2-audit. A zero start delay, a zero request delay and a 30 ms interval keep the runs
 * fast.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class ScheduledPartsProcessorTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps parallel runs from sharing export files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "scheduled-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task EachRunUploadsNewEstimatesAndDoesNotResendUnchangedOnes()
    {
        var export = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
        var state = new GlobalState
        {
            ClientId = "C1",
            Workstation = "WS",
            MachineId = "M",
            EmsSources = [new EmsSource { Name = "Shop", ExportPath = export, TraderPath = "" }],
        };
        // collect-parts needs a JSON body to parse; every other route gets an empty 200.
        var server = new TestServer((route, _) => route == "collect-parts" ? TestServer.Json("{}") : new HttpResponseMessage(HttpStatusCode.OK));
        var processor = new ScheduledPartsProcessor(state, new EmsFileService(state), server.Api(),
            NullLogger<ScheduledPartsProcessor>.Instance,
            new PartsParameters { StartDelayInMilSecs = 0, IntervalInMilSecs = 30, RequestIntervalInMilSecs = 0 });
        EmsTestFiles.WriteEstimate(export, "E001");

        await processor.StartAsync(CancellationToken.None);
        // The test waits on the request count rather than a fixed delay. The second estimate is
        // written only after the first one's three requests, so their order is deterministic.
        await EmsTestFiles.WaitUntilAsync(() => server.Requests.Count == 3, "the first estimate is sent");
        EmsTestFiles.WriteEstimate(export, "E002");
        await EmsTestFiles.WaitUntilAsync(() => server.Requests.Count == 6, "the second estimate is sent");
        // Later runs find nothing new.
        await Task.Delay(100);
        // Stopping before the comparison ensures no further run adds requests while the assertions
        // read the list.
        await processor.StopAsync();

        // Each request is labelled by the estimate its body names, so a seventh request or a
        // resent E001 would break the exact sequence.
        Assert.Equal(
            [("collect-parts", "E001"), ("full-upload", "E001"), ("save-ad2-audit", "E001"),
             ("collect-parts", "E002"), ("full-upload", "E002"), ("save-ad2-audit", "E002")],
            server.Requests.Select(request => (request.Route, request.Body.Contains("E001") ? "E001" : "E002")));
        // Requests started by the scheduled task carry fromTask set to true.
        Assert.Contains("\"fromTask\":true", server.Requests.First().Body);
    }
}
