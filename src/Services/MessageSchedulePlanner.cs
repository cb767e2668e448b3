/*
 * Decides the next step of a once-a-day message check from the current time, the settings' date
 * window and the scheduled time of day. Dates are compared as yyyy-MM-dd strings in ordinal order.
 */
using System.Globalization;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

internal sealed record MessageScheduleDecision(
    bool Stop,
    bool CheckNow,
    bool CheckAfterDelay,
    TimeSpan Delay);

internal static class MessageSchedulePlanner
{
    internal static MessageScheduleDecision Plan(
        DateTime now,
        MessageSettings settings,
        bool skipImmediateCheck)
    {
        var currentDate = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Any day after EndDate returns Stop. EndDate itself still runs, since equal strings
        // compare as 0.
        if (!string.IsNullOrWhiteSpace(settings.EndDate)
            && string.CompareOrdinal(currentDate, settings.EndDate) > 0)
        {
            return new MessageScheduleDecision(true, false, false, TimeSpan.Zero);
        }

        if (!string.IsNullOrWhiteSpace(settings.StartDate)
            && string.CompareOrdinal(currentDate, settings.StartDate) < 0)
        {
            // Before StartDate neither check flag is set, and the delay is 24 hours.
            return new MessageScheduleDecision(
                false,
                false,
                false,
                TimeSpan.FromHours(24));
        }

        if (settings.EffectiveScheduledHour is < 0 or > 23
            || settings.EffectiveScheduledMinute is < 0 or > 59
            || settings.EffectiveScheduledSecond is < 0 or > 59)
        {
            return new MessageScheduleDecision(true, false, false, TimeSpan.Zero);
        }

        var scheduled = now.Date
            .AddHours(settings.EffectiveScheduledHour)
            .AddMinutes(settings.EffectiveScheduledMinute)
            .AddSeconds(settings.EffectiveScheduledSecond);

        // Example: at 14:00 with a 09:30 time, the check runs now unless skipImmediateCheck is
        // set, and the next one waits 19h30m. At 08:00 it waits 1h30m.
        if (now > scheduled)
        {
            return new MessageScheduleDecision(
                false,
                !skipImmediateCheck,
                true,
                scheduled.AddDays(1) - now);
        }

        return new MessageScheduleDecision(false, false, true, scheduled - now);
    }
}
