/*
 * Runs the auto push monitor against a fake server that answers by route and records every
 * request. Each test writes estimate files into a temp export folder, starts the monitor, and
 * waits on the shared PushActivity, the recorded requests or the progress store. The tests cover
 * the request order of one push and the skip on a forbidden audit. They also cover oldest-first
 * order with retries and a checkpoint that moves only past finished estimates, and which files
 * make up one estimate.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

/// <summary>
/// Auto push as the program joins it: the monitor with its detector, the processor, the EMS file
/// service, the line-item rules, the push service and the server client, over estimates written
/// into a temp export folder.
/// </summary>
public sealed class AutoPushMonitorTests : IAsyncDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "autopush-" + Guid.NewGuid().ToString("N"));
    private readonly string _export;
    private readonly string _trader;
    /// <summary>
    /// The processor and progress store read their settings from these preference values.
    /// </summary>
    private readonly TestPreferences _preferences = new();
    private readonly PushActivity _activity = new();
    private readonly GlobalState _state;
    private AutoPushMonitor? _monitor;

    public AutoPushMonitorTests()
    {
        _export = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
        _trader = Directory.CreateDirectory(Path.Combine(_root, "trader")).FullName;
        _state = new GlobalState
        {
            ClientId = "C1",
            Workstation = "WS",
            MachineId = "M",
            EmsSources = [new EmsSource { Name = "Shop", ExportPath = _export, TraderPath = _trader }],
            PartsTypes = [new PartsType { Type = "PAN", Desc = "New" }],
        };
    }

    public async ValueTask DisposeAsync()
    {
        // The monitor is stopped first, so it no longer touches the folder when the folder is
        // deleted.
        if (_monitor is not null) await _monitor.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task AnEstimateThatLandsInTheExportFolderIsAdjustedPushedAndListed()
    {
        var traderB = Directory.CreateDirectory(Path.Combine(_root, "traderB")).FullName;
        // A second source shows that one export is pushed into every source's trader folder.
        _state.EmsSources.Add(new EmsSource
            { Name = "Shop B", ExportPath = Directory.CreateDirectory(Path.Combine(_root, "exportB")).FullName, TraderPath = traderB });
        // The emails are split on the semicolon and trimmed, as the collect-parts body shows.
        _preferences.Values["AUTO_PUSH_NOTIFICATION_EMAILS"] = "a@shop.test; b@shop.test";
        var server = new TestServer((route, body) => route switch
        {
            "collect-parts" => TestServer.Json("{}"),
            "apply-adjustment" => TestServer.Json("""{"success":true,"rows":[{"lineNum":1,"amtAfterDisc":212.5,"partsNum":"52119-1"}]}"""),
            _ => new HttpResponseMessage(HttpStatusCode.OK),
        });
        await StartAsync(server);

        EmsTestFiles.WriteEstimate(_export, "E001");
        // The audit is the last request of a push, so waiting for it waits for the whole push.
        await EmsTestFiles.WaitUntilAsync(() => server.Requests.Any(request => request.Route == "audit"), "the push is audited");

        var pushed = _activity.Latest.Single();
        Assert.Equal(("E001.ENV", "ANN LEE", "2020 HONDA CIVIC", "VIN-E001", "CLM-E001", "RO-E001"),
            (pushed.FileName, pushed.Owner, pushed.Vehicle, pushed.Vin, pushed.ClaimNum, pushed.RoId));
        foreach (var trader in new[] { _trader, traderB })
        {
            Assert.Equal(new[] { "E001.AD1", "E001.AD2", "E001.ENV", "E001.LIN", "E001.VEH" },
                Directory.GetFiles(trader).Select(Path.GetFileName).Order());
            var line = Assert.Single(DbfReader.ReadAllRecords(Path.Combine(trader, "E001.LIN")));
            Assert.Equal("212.5", line["ACT_PRICE"]);
        }
        Assert.Equal(["save-ad2-audit", "collect-parts", "full-upload", "apply-adjustment", "audit"],
            server.Requests.Select(request => request.Route));
        Assert.Contains("\"notificationEmails\":[\"a@shop.test\",\"b@shop.test\"]",
            server.Requests.Single(request => request.Route == "collect-parts").Body);
        Assert.Equal((AutoPushStage.Pushed, "E001.ENV"), (_activity.AutoStatus!.Stage, _activity.AutoStatus.FileName));
    }

    [Fact]
    public async Task AForbiddenAuditSkipsTheEstimateWithItsReason()
    {
        var server = new TestServer((route, _) => route switch
        {
            "save-ad2-audit" => new HttpResponseMessage(HttpStatusCode.Forbidden),
            "get-trespass-pending" => TestServer.Json("""{"pendingRegister":false,"exemptionForShop":false}"""),
            _ => throw new InvalidOperationException("Unexpected request " + route),
        });
        await StartAsync(server);

        // An estimate from another shop with a forbidden AD2 audit is skipped, and the reason
        // names that shop.
        EmsTestFiles.WriteEstimate(_export, "E001", shop: "OTHER SHOP");
        await EmsTestFiles.WaitUntilAsync(() => _activity.LatestSkipped.Count == 1, "the estimate is skipped");

        var skipped = _activity.LatestSkipped.Single();
        Assert.Equal("E001.ENV", skipped.FileName);
        Assert.Contains("OTHER SHOP", skipped.Reason);
        Assert.Empty(Directory.GetFileSystemEntries(_trader));
        Assert.Empty(_activity.Latest);
    }

    [Fact]
    public async Task GroupsGoInFileTimeOrder_AServerFailureBlocksAndRetries_AndTheCheckpointPassesOnlyFinishedGroups()
    {
        var now = DateTime.UtcNow;
        // The saved checkpoint is one hour ago. D001, two hours old, is older than it, so it is
        // never pushed.
        var checkpoint = now.AddHours(-1).Ticks;
        _preferences.Values["AUTO_PUSH_LAST_ESTIMATE_FILE_TIME"] = checkpoint.ToString();
        // Names out of time order: C001 is the oldest, then A001, then B001. D001 is older than the
        // saved checkpoint and was handled before.
        EmsTestFiles.WriteEstimate(_export, "B001", writeTimeUtc: now.AddMinutes(-10));
        EmsTestFiles.WriteEstimate(_export, "C001", writeTimeUtc: now.AddMinutes(-30));
        EmsTestFiles.WriteEstimate(_export, "A001", writeTimeUtc: now.AddMinutes(-20));
        EmsTestFiles.WriteEstimate(_export, "D001", writeTimeUtc: now.AddHours(-2));
        var serverUp = false;
        var server = new TestServer((route, body) => route switch
        {
            "save-ad2-audit" when body.Contains("A001") && !Volatile.Read(ref serverUp) => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
            "collect-parts" => TestServer.Json("{}"),
            "apply-adjustment" => TestServer.Json("""{"success":true}"""),
            _ => new HttpResponseMessage(HttpStatusCode.OK),
        });
        var progress = new AutoPushProgressStore(_preferences);
        await StartAsync(server, progress);

        await EmsTestFiles.WaitUntilAsync(() => _activity.State == TrayActivityState.Blocked, "the monitor blocks");
        Assert.Contains("AD2 audit", _activity.Issue!.Display);
        // Only C001, the oldest at -30 minutes, finished before the block, so the checkpoint stops
        // at C001's time and B001 waits behind A001.
        Assert.Equal(now.AddMinutes(-30).Ticks, progress.LastFileTimeUtcTicks);
        Assert.Equal(["C001.ENV"], _activity.Latest.Select(entry => entry.FileName));

        Volatile.Write(ref serverUp, true);
        await EmsTestFiles.WaitUntilAsync(() => _activity.Latest.Count == 3, "every estimate is pushed");
        await EmsTestFiles.WaitUntilAsync(() => progress.LastFileTimeUtcTicks == now.AddMinutes(-10).Ticks, "the checkpoint moves");

        // Latest lists the newest push first, so the file-time order C, A, B reads in reverse.
        Assert.Equal(["B001.ENV", "A001.ENV", "C001.ENV"], _activity.Latest.Select(entry => entry.FileName));
        Assert.Null(_activity.Issue);
        var audited = server.Requests.Where(request => request.Route == "save-ad2-audit")
            .Select(request => JsonDocument.Parse(request.Body).RootElement.GetProperty("estimate").GetString()).ToList();
        Assert.Equal(["C001.ENV", "A001.ENV", "B001.ENV"], audited.Distinct());
        Assert.True(audited.Count(estimate => estimate == "A001.ENV") > 1);
        // A001 was audited more than once, and B001's first audit comes right after A001's last
        // attempt, so nothing passed the blocked estimate.
        Assert.Equal(audited.LastIndexOf("A001.ENV") + 1, audited.IndexOf("B001.ENV"));
    }

    [Fact]
    public void AGroupTakesItsOwnLetteredFilesButNoneOfAnotherEstimateWhoseNameItStarts()
    {
        // E001A.AD1 belongs to E001 through a letter suffix. E0010.* continues with a digit, so it
        // is another estimate, and E001 has no VEH or AD2 file of its own.
        var group = AutoPushMonitor.FindGroup(Path.Combine(_export, "E001"),
            ["E001.ENV", "E001.LIN", "E001A.AD1", "E0010.ENV", "E0010.LIN", "E0010.VEH", "E0010B.AD2"]);

        Assert.Equal(("E001.ENV", null, "E001A.AD1", null),
            (group!.EnvFile, group.VehFile, group.Ad1File, group.Ad2File));
    }

    /// <summary>
    /// Real services are wired as the program joins them, with only the server, preferences and
    /// timing replaced.
    /// </summary>
    private async Task StartAsync(TestServer server, IAutoPushProgressStore? progress = null)
    {
        var api = server.Api();
        var processor = new AutoPushEstimateProcessor(api, _preferences, _state, new EmsFileService(_state),
            new AdjustmentLineItemRules(_state), new AdjustmentPushService(_state, activity: _activity), new PartsMatchState(),
            NullLogger<AutoPushEstimateProcessor>.Instance);
        var timing = new AutoPushMonitorTiming(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(300))
        {
            ServerRetryDelay = _ => TimeSpan.FromMilliseconds(50),
        };
        _monitor = new AutoPushMonitor(processor, NullLogger<AutoPushMonitor>.Instance, timing, progress, _activity);
        // The monitor is enabled on the export folder only after construction, and files written
        // later are picked up.
        await _monitor.ConfigureAsync(true, [_export], CancellationToken.None);
    }
}
