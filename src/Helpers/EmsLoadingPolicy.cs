/*
 * Turns settings indices into load limits: a date window and a file count. Unknown indices fall
 * back to 10 days and 50 files.
 */
using System;

namespace ZenbeVo.Desktop.Helpers;

internal static class EmsLoadingPolicy
{
    /// <summary>
    /// A negative local value counts as unset: (true, 2, -1) gives 2, (true, 2, 4) gives 4, and
    /// (false, 2, 4) gives 2.
    /// </summary>
    internal static int GetEffectiveIndex(
        bool allowLocalOverride,
        int serverDefault,
        int localValue)=>
        !allowLocalOverride||localValue<0?serverDefault:localValue;

    internal static DateTime GetCutoffDate(int loadPeriod, DateTime now)
    {
        return loadPeriod switch
        {
            0 => now.AddDays(-3),
            1 => now.AddDays(-10),
            2 => now.AddDays(-30),
            3 => now.AddDays(-90),
            4 => now.AddDays(-180),
            5 => now.AddYears(-1),
            6 => now.AddYears(-10),
            _ => now.AddDays(-10)
        };
    }

    internal static int GetMaxFiles(int loadNumber)
    {
        return loadNumber switch
        {
            0 => 50,
            1 => 100,
            2 => 150,
            3 => 200,
            4 => 500,
            5 => 1000,
            6 => 9999,
            _ => 50
        };
    }
}
