/*
 * Picks a retry delay from a per-attempt step table, scales it by 0.8 + 0.4 × randomValue, and
 * caps it at 300 seconds.
 */
using System;

namespace ZenbeVo.Desktop.Services;

internal static class AutoPushServerRetryPolicy
{
    internal static TimeSpan GetDelay(int attempt, double randomValue)
    {
        int baseSeconds = attempt switch
        {
            <= 1 => 5,
            2 => 15,
            3 => 30,
            4 => 60,
            5 => 120,
            _ => 300,
        };

        // Attempt 3 with randomValue 0.5 gives 30 × 1.0 = 30 seconds.
        return TimeSpan.FromSeconds(Math.Min(300d, baseSeconds * (0.8 + 0.4 * randomValue)));
    }
}
