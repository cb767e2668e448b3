/*
 * Tests one Estimation field, chosen by sort index, for a case-insensitive substring. Blank search
 * text never matches.
 */
using System;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Helpers;

internal static class EstimationSearch
{
    /// <summary>
    /// Index 1 with "smi" matches OwnerLastName "Smith". Unknown indices search FileDate, as 0
    /// does, and null fields become "", which matches nothing.
    /// </summary>
    internal static bool Matches(Estimation estimation,int orderBy,string searchFor)
    {
        if(string.IsNullOrWhiteSpace(searchFor))
            return false;
        string value=orderBy switch
        {
            0 => estimation.FileDate?.ToString()??string.Empty,
            1 => estimation.OwnerLastName??string.Empty,
            2 => estimation.OwnerFirstName??string.Empty,
            3 => estimation.ClaimNum??string.Empty,
            4 => estimation.Vin??string.Empty,
            5 => estimation.Make??string.Empty,
            6 => estimation.Model??string.Empty,
            7 => estimation.RoIdWithPrefix??string.Empty,
            8 => estimation.FileName??string.Empty,
            _ => estimation.FileDate?.ToString()??string.Empty
        };
        return value.Contains(searchFor,StringComparison.OrdinalIgnoreCase);
    }
}
