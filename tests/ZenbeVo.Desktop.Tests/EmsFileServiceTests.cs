/*
 * Drives EmsFileService over a temp root with an export folder and a trader folder, registered as
 * one EmsSource named "Shop" in a GlobalState the tests also change. LoadEstimationsAsync finds
 * .ENV files in the export folder, joins each with its same-named VEH and AD1 files, and caches
 * the parsed estimates until one of an estimate's files changes. It also deletes old estimate
 * files from the trader folder when given a day count. LoadLineItemsAsync reads one estimate's
 * LIN, ENV and AD2 files from the export folder, or from the trader folder when the estimate is
 * adjusted. EmsTestFiles writes the DBF files and full estimate sets.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class EmsFileServiceTests : IDisposable
{
    /// <summary>
    /// A random name gives each test instance its own root, which Dispose deletes.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ems-" + Guid.NewGuid().ToString("N"));
    private readonly string _export;
    private readonly string _trader;
    private readonly GlobalState _state;
    private readonly EmsFileService _service;

    public EmsFileServiceTests()
    {
        _export = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
        _trader = Directory.CreateDirectory(Path.Combine(_root, "trader")).FullName;
        // Tests that call LoadLineItemsAsync pass Source = "Shop" to reach these folders.
        _state = new GlobalState { EmsSources = [new EmsSource { Name = "Shop", ExportPath = _export, TraderPath = _trader }] };
        _service = new EmsFileService(_state);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task LoadEstimations_BuildsEachEstimateFromItsFiles_AndSkipsAZeroByteEnv()
    {
        // The lower-case e001.env is reported as E001.ENV, and its upper-case VEH and AD1 files
        // are still joined to it.
        EmsTestFiles.WriteDbf(Path.Combine(_export, "e001.env"), ["ESTFILE_ID", "RO_ID"], ["EST1", "RO5"]);
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E001.VEH"), ["V_MODEL_YR", "V_MAKEDESC", "V_MODEL", "V_VIN"], ["2020", "HONDA", "CIVIC", "VIN1"]);
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E001.AD1"), ["OWNR_FN", "OWNR_LN", "CLM_NO", "INS_CO_NM"], ["ANN", "LEE", "C-1", "ACME"]);
        // A zero-byte ENV is skipped rather than turned into an empty estimate, so only E001 comes
        // back.
        File.WriteAllBytes(Path.Combine(_export, "E002.ENV"), []);

        // A second argument of 0 deletes nothing from the trader folder, as the purge test below
        // shows.
        var estimate = Assert.Single(await _service.LoadEstimationsAsync(0, 0));

        Assert.Equal(("E001.ENV", "EST1", "RO5", "Shop"), (estimate.FileName, estimate.FileId, estimate.RoId, estimate.Source));
        Assert.Equal(("2020", "HONDA", "CIVIC", "VIN1"), (estimate.Year, estimate.Make, estimate.Model, estimate.Vin));
        // FormattedOwner joins the first and last names with one space.
        Assert.Equal(("ANN LEE", "C-1", "ACME"), (estimate.FormattedOwner, estimate.ClaimNum, estimate.InsuranceCompany));
    }

    [Fact]
    public async Task LoadEstimations_KeepsTheNewestFilesWithinThePeriod_UpToTheCap()
    {
        _state.LoadPeriod = 0; // 3 days
        _state.LoadNumber = 0; // 50 files
        var now = DateTime.Now;
        // E001 is dated 5 days back, outside the 3-day period; E002 to E052 are dated 98 down to
        // 48 minutes ago, so E052 is the newest.
        for (var index = 1; index <= 52; index++)
        {
            var path = Path.Combine(_export, $"E{index:000}.ENV");
            EmsTestFiles.WriteDbf(path, ["ESTFILE_ID"], [$"EST{index}"]);
            File.SetLastWriteTime(path, index == 1 ? now.AddDays(-5) : now.AddMinutes(index - 100));
        }

        var names = (await _service.LoadEstimationsAsync(0, 0)).Select(estimate => estimate.FileName).ToList();

        // Of the 51 files inside the period, the cap of 50 drops the oldest, E002, and the rest
        // come newest first: E052 down to E003.
        Assert.Equal(Enumerable.Range(3, 50).Reverse().Select(index => $"E{index:000}.ENV"), names);
    }

    [Fact]
    public async Task LoadEstimations_ReusesTheCacheUntilAFileChanges_AndKeepsItWhileTheEnvIsRewritten()
    {
        var env = Path.Combine(_export, "E001.ENV");
        var veh = Path.Combine(_export, "E001.VEH");
        EmsTestFiles.WriteDbf(env, ["ESTFILE_ID"], ["EST1"]);
        EmsTestFiles.WriteDbf(veh, ["V_MODEL"], ["CIVIC"]);
        // An hour back keeps both files inside the period and leaves room for later writes to
        // carry newer times.
        SetTimes(DateTime.Now.AddHours(-1), env, veh);

        var first = Assert.Single(await _service.LoadEstimationsAsync(0, 0));
        // These flags are set on the cached object so the later checks can show whether a reparse
        // carries them over.
        first.IsAdjusted = true;
        first.NewRoId = "NEW-RO";
        // Nothing changed on disk, so the same cached instance comes back.
        Assert.Same(first, Assert.Single(await _service.LoadEstimationsAsync(0, 0)));

        EmsTestFiles.WriteDbf(veh, ["V_MODEL"], ["ACCORD"]);
        // The newer VEH time invalidates the entry; the reparsed estimate shows ACCORD but keeps
        // IsAdjusted and NewRoId from the old one.
        SetTimes(DateTime.Now.AddMinutes(-30), veh);
        var reparsed = Assert.Single(await _service.LoadEstimationsAsync(0, 0));
        Assert.NotSame(first, reparsed);
        Assert.Equal(("ACCORD", true, "NEW-RO"), (reparsed.Model, reparsed.IsAdjusted, reparsed.NewRoId));

        // An emptied ENV stands for a rewrite in progress, and the list keeps the last parsed
        // estimate instead of dropping it.
        File.WriteAllBytes(env, []);
        SetTimes(DateTime.Now.AddMinutes(-10), env);
        Assert.Same(reparsed, Assert.Single(await _service.LoadEstimationsAsync(0, 0)));

        // An export folder that can't be reached keeps its cached estimates in the list.
        Directory.Move(_export, _export + "-offline");
        Assert.Same(reparsed, Assert.Single(await _service.LoadEstimationsAsync(0, 0)));
    }

    [Fact]
    public async Task LoadEstimations_DeletesAdjustedFilesOlderThanTheTraderDays_AndNoneAtZero()
    {
        // OLD1 is three days old, while NEW1 and OLD10 get current times, which shows the purge
        // goes by write time and not by name.
        EmsTestFiles.WriteEstimate(_trader, "OLD1", writeTimeUtc: DateTime.UtcNow.AddDays(-3));
        EmsTestFiles.WriteEstimate(_trader, "NEW1");
        EmsTestFiles.WriteEstimate(_trader, "OLD10");

        await _service.LoadEstimationsAsync(0, 0);
        // With 0 trader days nothing is removed: 3 estimates of 5 files each make 15.
        Assert.Equal(15, Directory.GetFiles(_trader).Length);

        // With 2 days, only OLD1's five files, written 3 days ago, are deleted.
        await _service.LoadEstimationsAsync(0, 2);
        Assert.Equal(["NEW1.AD1", "NEW1.AD2", "NEW1.ENV", "NEW1.LIN", "NEW1.VEH", "OLD10.AD1", "OLD10.AD2", "OLD10.ENV", "OLD10.LIN", "OLD10.VEH"],
            Directory.GetFiles(_trader).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LoadLineItems_ReadsTheLinRows_ShopAndIds_FromTheExportOrTraderFolder(bool adjusted)
    {
        var folder = adjusted ? _trader : _export;
        EmsTestFiles.WriteDbf(Path.Combine(folder, "E001.ENV"), ["ESTFILE_ID", "UNQFILE_ID", "RO_ID"], ["EST1", "U1", "RO5"]);
        EmsTestFiles.WriteDbf(Path.Combine(folder, "E001.AD2"), ["RF_CO_NM", "RF_ADDR1"], ["BODY SHOP", "1 MAIN"]);
        // The third row reuses line number 1, and it does not appear in the result.
        EmsTestFiles.WriteDbf(Path.Combine(folder, "E001.LIN"), EmsTestFiles.LinFields,
            ["1", "", "FRONT BUMPER", "PAN", "N", "52119-1", "", "250.5", "1"],
            ["2", "S01", "WINDSHIELD", "PAG", "Y", "GL-2", "ALT-2", "400", "2"],
            ["1", "", "DUPLICATE", "PAN", "N", "X", "", "1", "1"]);

        // IsAdjusted decides whether all three files are read from the trader folder or the export
        // folder.
        var result = await _service.LoadLineItemsAsync(new Estimation { Source = "Shop", FileName = "E001.ENV", IsAdjusted = adjusted });

        Assert.Equal(("BODY SHOP", "1 MAIN", "RO5", "EST1", "U1"),
            (result.ShopName, result.Ad2Audit.RfAddr1, result.RoId, result.EstimateId, result.FileId));
        // EmsFullPath points at the ENV in whichever folder was read.
        Assert.Equal(Path.Combine(folder, "E001.ENV"), result.EmsFullPath);
        Assert.Equal(
            [(1, "", "FRONT BUMPER", "PAN", "52119-1", "", false, 250.5, 1), (2, "S01", "WINDSHIELD", "PAG", "GL-2", "ALT-2", true, 400.0, 2)],
            result.Items.Select(item => (item.LineNum, item.LineInd, item.Description, item.PartsTypeCode, item.PartsNum,
                item.AltPartsNum, item.IsGlass, item.AmtAfterDisc, item.Qty)));
    }

    [Fact]
    public async Task LoadLineItems_StopsAtTheFirstBadRow()
    {
        // The second row's amount "N/A" can't be parsed; reading ends there, so row 3 is lost too,
        // and no error message is set.
        EmsTestFiles.WriteDbf(Path.Combine(_export, "E001.LIN"), EmsTestFiles.LinFields,
            ["1", "", "BUMPER", "PAN", "N", "P1", "", "10", "1"],
            ["2", "", "GRILLE", "PAN", "N", "P2", "", "N/A", "1"],
            ["3", "", "HOOD", "PAN", "N", "P3", "", "30", "1"]);

        // Only the LIN file exists here, and the missing ENV and AD2 produce no error message
        // either.
        var result = await _service.LoadLineItemsAsync(new Estimation { Source = "Shop", FileName = "E001.ENV" });

        Assert.Equal([1], result.Items.Select(item => item.LineNum));
        Assert.Empty(result.ErrorMessage);
    }

    [Fact]
    public async Task LoadLineItems_ReportsAnEmptyLinFile()
    {
        // Unlike a bad row, a zero-byte LIN gives no items and an error message naming the file.
        File.WriteAllBytes(Path.Combine(_export, "E001.LIN"), []);

        var result = await _service.LoadLineItemsAsync(new Estimation { Source = "Shop", FileName = "E001.ENV" });

        Assert.Empty(result.Items);
        Assert.Contains("E001.LIN", result.ErrorMessage);
    }

    private static void SetTimes(DateTime time, params string[] paths)
    {
        // These are local times, matching the DateTime.Now values the tests pass.
        foreach (var path in paths) File.SetLastWriteTime(path, time);
    }
}
