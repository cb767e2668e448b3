/*
 * Tests EstimateFileDetector built with two short timings so its events arrive quickly. One
 * handler collects FileChanged paths under a lock and another counts Settled events, and the temp
 * folder is deleted only after the detector is disposed. The tests show that only estimate files
 * are reported and that a burst of writes ends in a single Settled. They also show that a scan
 * finds files in a folder that did not exist when watching was configured.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class EstimateFileDetectorTests : IAsyncDisposable
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "detector-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<string> _changed = [];
    /// <summary>
    /// Settled handlers update this through Interlocked and the tests read it with Volatile.Read,
    /// so it stays a plain int field.
    /// </summary>
    private int _settled;
    private readonly EstimateFileDetector _detector;

    public EstimateFileDetectorTests()
    {
        _detector = new EstimateFileDetector(NullLogger<EstimateFileDetector>.Instance, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200));
        // Events can arrive on other threads, so the list is only touched under its own lock.
        _detector.FileChanged += (_, e) => { lock (_changed) _changed.Add(e.FullPath); };
        _detector.Settled += (_, _) => Interlocked.Increment(ref _settled);
    }

    public async ValueTask DisposeAsync()
    {
        // The detector is disposed first so it stops reacting to the folder before the folder is
        // deleted.
        await _detector.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task EstimateFilesRaiseFileChanged_AndOneSettledFollowsOnceTheFolderIsQuiet()
    {
        // The list repeats the root, once with a trailing separator, and also holds a null, yet
        // only one Settled is expected.
        await _detector.ConfigureAsync([_root + Path.DirectorySeparatorChar, null, _root], CancellationToken.None);

        // notes.txt is not an estimate file and must not appear among the changed paths.
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "not an estimate");
        EmsTestFiles.WriteEstimate(_root, "E001");
        await EmsTestFiles.WaitUntilAsync(() => Volatile.Read(ref _settled) == 1, "the folder settles");
        // The extra wait, longer than both timings, checks that no second Settled follows.
        await Task.Delay(300);

        Assert.Equal(1, Volatile.Read(ref _settled));
        lock (_changed)
            Assert.Equal(new[] { "E001.AD1", "E001.AD2", "E001.ENV", "E001.LIN", "E001.VEH" },
                _changed.Select(Path.GetFileName).Distinct().Order());
    }

    [Fact]
    public async Task TheScanReportsChangesThatNoWatcherSaw()
    {
        // The folder does not exist yet, so it cannot be watched; only the scan can find its files.
        var later = Path.Combine(_root, "later");
        await _detector.ConfigureAsync([later], CancellationToken.None);

        Directory.CreateDirectory(later);
        EmsTestFiles.WriteDbf(Path.Combine(later, "E001.ENV"), ["ESTFILE_ID"], ["E001"]);
        await EmsTestFiles.WaitUntilAsync(() => { lock (_changed) return _changed.Count > 0; }, "the scan reports the file");

        // The file is reported by its full path, and only once at the moment this check runs.
        lock (_changed) Assert.Equal([Path.Combine(later, "E001.ENV")], _changed);
    }
}
