/*
 * Checks MessageSchedulePlanner.Plan, which takes the current local time, the server's
 * MessageSettings and a skip flag. It returns a MessageScheduleDecision holding whether to stop,
 * whether to check now, whether to check after a delay, and that delay. Each decision is compared
 * as a whole record, so every flag and the delay must match at once.
 */
using System.Text.Json;
using Xunit;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Tests;

public class MessageSchedulePlannerTests
{
    [Fact]
    public void ServerSettingsWithoutATimeScheduleTheCheckAt13OnTheCampaignDays()
    {
        // With no scheduled hour the default time of 13:00 applies. At 12:00 on the only campaign
        // day the check is therefore one hour away.
        var settings = JsonSerializer.Deserialize<MessageSettings>(
            """{"startDate":"2024-03-15","endDate":"2024-03-15","scheduledHour":null}""", JsonSerializerOptions.Web)!;

        var decision = MessageSchedulePlanner.Plan(new DateTime(2024, 3, 15, 12, 0, 0), settings, false);

        Assert.Equal(new MessageScheduleDecision(false, false, true, TimeSpan.FromHours(1)), decision);
    }

    [Theory]
    [InlineData("10:00:00", false, false, true, true, "23:30:00")]
    [InlineData("10:00:00", true, false, false, true, "23:30:00")]
    [InlineData("09:30:00", false, false, false, true, "00:00:00")]
    public void PassedTimeChecksNowUnlessSkippedAndPlansTomorrow(
        string time, bool skip, bool stop, bool checkNow, bool checkAfterDelay, string delay)
    {
        var settings = new MessageSettings { ScheduledHour = 9, ScheduledMinute = 30 };
        var now = new DateTime(2024, 3, 15).Add(TimeSpan.Parse(time));

        Assert.Equal(
            new MessageScheduleDecision(stop, checkNow, checkAfterDelay, TimeSpan.Parse(delay)),
            MessageSchedulePlanner.Plan(now, settings, skip));
    }

    [Theory]
    [InlineData("2024-03-16", null, 13, 0, 0, false, 24)]
    [InlineData(null, "2024-03-14", 13, 0, 0, true, 0)]
    [InlineData(null, null, 24, 0, 0, true, 0)]
    [InlineData(null, null, 13, 60, 0, true, 0)]
    [InlineData(null, null, 13, 0, -1, true, 0)]
    public void DatesOutsideTheCampaignOrABadTimeCheckNothing(
        string? startDate, string? endDate, int hour, int minute, int second, bool stop, int delayHours)
    {
        var settings = new MessageSettings
        {
            StartDate = startDate,
            EndDate = endDate,
            ScheduledHour = hour,
            ScheduledMinute = minute,
            ScheduledSecond = second,
        };

        Assert.Equal(
            new MessageScheduleDecision(stop, false, false, TimeSpan.FromHours(delayHours)),
            MessageSchedulePlanner.Plan(new DateTime(2024, 3, 15, 10, 0, 0), settings, false));
    }
}
