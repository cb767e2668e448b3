/*
 * Checks that a push writes the estimate's DBF files from the export folder into the trader
 * folder. Lines are rewritten by their action, the ENV ids are replaced, and the AD1 privacy
 * fields are cleared. The estimate is then marked adjusted and listed in the push activity. A
 * second test checks that a failed install leaves every target folder as it was. Each test gets
 * its own temp folder, which Dispose deletes.
 */
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class AdjustmentPushServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps parallel test runs out of each other's folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "push-" + Guid.NewGuid().ToString("N"));
    private readonly string _export;
    private readonly string _trader;
    private readonly GlobalState _state;
    private readonly PushActivity _activity = new();
    private readonly AdjustmentPushService _service;

    public AdjustmentPushServiceTests()
    {
        _export = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
        _trader = Directory.CreateDirectory(Path.Combine(_root, "trader")).FullName;
        _state = new GlobalState { EmsSources = [new EmsSource { Name = "Shop", ExportPath = _export, TraderPath = _trader }] };
        _service = new AdjustmentPushService(_state, activity: _activity);
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E001.ENV"), ["ESTFILE_ID", "RO_ID", "UNQFILE_ID"], ["OLD-ID", "OLD-RO", "U1"]);
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E001.AD1"), ["INS_CO_NM", "OWNR_FN"], ["ACME INSURANCE", "ANN"]);
        // Three lines priced 250, 80 and 400, each with part number P-n, give the push a base to
        // rewrite.
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E001.LIN"), EmsTestFiles.LinFields,
            ["1", "", "BUMPER", "PAN", "N", "P-1", "", "250", "1"],
            ["2", "", "GRILLE", "PAN", "N", "P-2", "", "80", "1"],
            ["3", "", "HOOD", "PAN", "N", "P-3", "", "400", "1"]);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task PushRewritesTheLinesByAction_TheEnvIds_AndTheAd1Privacy_ThenListsTheEstimate()
    {
        _state.IfRemovePrivacy = true;
        // E0010 begins with E001 but is another estimate, so its files must not travel with E001.
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E0010.LIN"), EmsTestFiles.LinFields, ["1", "", "OTHER", "PAN", "N", "X", "", "5", "1"]);
        var estimation = new Estimation { Source = "Shop", FileName = "E001.ENV", RoId = "OLD-RO" };
        LineItemModel[] items =
        [
            new() { LineNum = 1, PartsTypeCode = "PAA", Description = "BUMPER ALT", PartsNum = "A-1", AltPartsNum = "P-1", AmtAfterDisc = 199.5, Qty = 2 },
            new() { LineNum = 2, Action = ProcessType.Not_To_Order, PartsTypeCode = "PAA", AmtAfterDisc = 1 },
            new() { LineNum = 3, Action = ProcessType.Not_To_Change, PartsTypeCode = "PAA", AmtAfterDisc = 1 },
        ];

        var result = await _service.PushAsync(estimation, items, "RO9", "EST9");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(_trader, "E0010.LIN")));
        Assert.Equal(
            [("PAA", "BUMPER ALT", "A-1", "P-1", "199.5", "2"), ("PAE", "GRILLE", "P-2", "", "80", "1"), ("PAN", "HOOD", "P-3", "", "400", "1")],
            DbfReader.ReadAllRecords(Path.Combine(_trader, "E001.LIN")).Select(line =>
                (line["PART_TYPE"], line["LINE_DESC"], line["OEM_PARTNO"], line["ALT_PARTNO"], line["ACT_PRICE"], line["PART_QTY"])));
        var env = DbfReader.ReadFirstRecord(Path.Combine(_trader, "E001.ENV"));
        // The new RO and estimate ids replace the old ones, while UNQFILE_ID keeps its exported
        // value.
        Assert.Equal(("RO9", "EST9", "U1"), (env["RO_ID"], env["ESTFILE_ID"], env["UNQFILE_ID"]));
        var ad1 = DbfReader.ReadFirstRecord(Path.Combine(_trader, "E001.AD1"));
        // With privacy removal on, the insurer name is blanked and the owner's first name stays.
        Assert.Equal(("", "ANN"), (ad1["INS_CO_NM"], ad1["OWNR_FN"]));
        // The push writes only to the trader folder, so the exported ENV keeps its old RO id.
        Assert.Equal("OLD-RO", DbfReader.ReadFirstRecord(Path.Combine(_export, "E001.ENV"))["RO_ID"]);
        Assert.True(estimation.IsAdjusted);
        Assert.Equal("E001.ENV", Assert.Single(_activity.Latest).FileName);
    }

    [Fact]
    public async Task AFailedInstallRollsEveryTargetBack()
    {
        var second = Directory.CreateDirectory(Path.Combine(_root, "second")).FullName;
        File.WriteAllText(Path.Combine(_trader, "E001.LIN"), "earlier push");
        // A folder where the second target's ENV must go makes its install fail.
        Directory.CreateDirectory(Path.Combine(second, "E001.ENV"));
        var estimation = new Estimation { Source = "Shop", FileName = "E001.ENV" };

        var result = await _service.PushAsync(estimation, [], "RO9", "EST9", [_trader, second]);

        Assert.False(result.Success);
        Assert.StartsWith("Failed to commit files", result.ErrorMessage);
        // Rollback leaves only the earlier file, with its contents restored, and removes every new
        // file.
        Assert.Equal(["E001.LIN"], Directory.GetFileSystemEntries(_trader).Select(Path.GetFileName));
        Assert.Equal("earlier push", File.ReadAllText(Path.Combine(_trader, "E001.LIN")));
        Assert.Equal(["E001.ENV"], Directory.GetFileSystemEntries(second).Select(Path.GetFileName));
        // On failure the estimate is not marked adjusted and nothing is listed.
        Assert.False(estimation.IsAdjusted);
        Assert.Empty(_activity.Latest);
    }
}
