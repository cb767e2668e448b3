/*
 * Tests AutoPushProgressStore against an in-memory TestPreferences. The checkpoint is stored under
 * CheckpointKey as invariant-culture text and never moves backwards, and Clear writes "0". A
 * failed write throws and leaves both the stored text and the in-memory value as they were. Saved
 * text that is unusable reads back as zero. RecordUploadCompletion stamps LAST_UPLOADED_AT with
 * the current Unix seconds unless a later value is already saved.
 */
using System.Globalization;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class AutoPushProgressStoreTests
{
    private const string CheckpointKey = "AUTO_PUSH_LAST_ESTIMATE_FILE_TIME";
    private readonly TestPreferences _preferences = new();

    [Fact]
    public void Complete_SavesTheCheckpoint_WhichNeverMovesBack_AndClearResetsIt()
    {
        var store = new AutoPushProgressStore(_preferences);

        store.Complete(500);
        // 300 is lower than the saved 500, so this call must leave the checkpoint at 500.
        store.Complete(300);

        Assert.Equal("500", _preferences.Values[CheckpointKey]);
        // A new store over the same preferences reads 500 back, which shows the checkpoint is
        // persisted and not only kept in memory.
        Assert.Equal(500, new AutoPushProgressStore(_preferences).LastFileTimeUtcTicks);

        store.Clear();

        Assert.Equal((0L, "0"), (store.LastFileTimeUtcTicks, _preferences.Values[CheckpointKey]));
    }

    [Fact]
    public void FailedSaves_Throw_AndLeaveTheCheckpointAsItWas()
    {
        _preferences.Values[CheckpointKey] = "500";
        var store = new AutoPushProgressStore(_preferences);
        // This is set after construction so the store first loads 500; every write after this
        // point fails.
        _preferences.FailWrites = true;

        Assert.Throws<IOException>(() => store.Complete(900));
        Assert.Throws<IOException>(store.Clear);
        Assert.Throws<IOException>(store.RecordUploadCompletion);

        // Both the stored text and the store's ticks are still 500, so the in-memory value changes
        // only after a write succeeds.
        Assert.Equal((500L, "500"), (store.LastFileTimeUtcTicks, _preferences.Values[CheckpointKey]));
    }

    [Theory]
    [InlineData("abc")]
    [InlineData("-5")]
    [InlineData("9223372036854775807")]
    public void LastFileTime_ReadsAnUnusableSavedValueAsZero(string saved)
    {
        _preferences.Values[CheckpointKey] = saved;

        // Non-numeric text, a negative number and long.MaxValue all give 0.
        Assert.Equal(0, new AutoPushProgressStore(_preferences).LastFileTimeUtcTicks);
    }

    [Theory]
    [InlineData(0L, false)]
    [InlineData(99_999_999_999L, true)]
    public void RecordUploadCompletion_SavesTheUploadTime_WithoutGoingBack(long previous, bool keepsPrevious)
    {
        _preferences.Values["LAST_UPLOADED_AT"] = previous.ToString(CultureInfo.InvariantCulture);
        // This is read before the call so the saved time can be bounded on both sides.
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        new AutoPushProgressStore(_preferences).RecordUploadCompletion();

        var saved = long.Parse(_preferences.Values["LAST_UPLOADED_AT"], CultureInfo.InvariantCulture);
        if (keepsPrevious) Assert.Equal(previous, saved);
        else Assert.InRange(saved, before, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
}
