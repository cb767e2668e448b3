/*
 * Flat estimate record whose settable fields feed read-only display strings: prefixed RO and claim
 * labels, vehicle and owner text, and a file date. The date text goes through FormatJavaFileDate,
 * which swaps the calendar year for a week-based year that GetWeekYearStart derives from the
 * current culture's week settings.
 */
using System.Globalization;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Models;

public class Estimation
{
    public string Vin { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public string EstimateId { get; set; } = string.Empty;
    public string InsuranceCompany { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime? FileDate { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string RoId { get; set; } = string.Empty;
    public string ClaimNum { get; set; } = string.Empty;
    public string ClaimCity { get; set; } = string.Empty;
    public string ClaimCountry { get; set; } = string.Empty;
    public string OwnerFirstName { get; set; } = string.Empty;
    public string OwnerLastName { get; set; } = string.Empty;
    public string NewRoId { get; set; } = string.Empty;
    public string NewFileId { get; set; } = string.Empty;
    public string ShopName { get; set; } = string.Empty;
    public bool IsFromPdfSource { get; set; }
    public bool IsAdjusted { get; set; }

    /// <summary>
    /// A blank or whitespace RoId yields an empty label rather than a bare prefix;
    /// ClaimNumWithPrefix below follows the same rule.
    /// </summary>
    public string RoIdWithPrefix =>
        string.IsNullOrWhiteSpace(RoId) ? string.Empty : Loc.Format("lb_ro_prefix", "RO# {0}", RoId);

    public string ClaimNumWithPrefix =>
        string.IsNullOrWhiteSpace(ClaimNum) ? string.Empty : Loc.Format("lb_claim_prefix", "CLM# {0}", ClaimNum);

    /// <summary>
    /// Trim removes the padding left when Year or Model is empty.
    /// </summary>
    public string FormattedVehicle => $"{Year} {Make} {Model}".Trim();
    public string FormattedOwner => (OwnerFirstName + " " + OwnerLastName).Trim();
    /// <summary>
    /// A null FileDate gives an empty string; otherwise the current culture decides where week
    /// years begin.
    /// </summary>
    public string FormattedDate =>
        FileDate is { } fileDate ? FormatJavaFileDate(fileDate, CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>
    /// Keeps the month, day and time but replaces the year with the week-based year. A date before
    /// its own year's first-week start belongs to the previous year, and one on or after next
    /// year's first-week start belongs to the next year. With Sunday weeks and the first-day rule,
    /// a late-December date in the week holding January 1 prints the following year.
    /// </summary>
    internal static string FormatJavaFileDate(DateTime value, CultureInfo culture)
    {
        var weekYear = value.Year;
        if (value.Date < GetWeekYearStart(value.Year, culture))
            weekYear--;
        else if (value.Date >= GetWeekYearStart(value.Year + 1, culture))
            weekYear++;

        // The quoted separators keep '/' and ':' fixed for every culture, the year is zero-padded
        // to four digits, and HH gives a 24-hour clock.
        return $"{value.ToString("MM'/'dd", culture)}/{weekYear:0000} {value.ToString("HH':'mm':'ss", culture)}";
    }

    /// <summary>
    /// Backs up from January 1 to the culture's first day of week. It keeps that week only if its
    /// days inside the new year (7 - offset) meet the rule's minimum. Example: January 1 on a
    /// Wednesday (3) with Sunday (0) weeks gives offset 3 and 4 days, enough for FirstFourDayWeek.
    /// On a Thursday, offset 4 leaves 3 days, so week one starts seven days later.
    /// </summary>
    private static DateTime GetWeekYearStart(int year, CultureInfo culture)
    {
        var januaryFirst = new DateTime(year, 1, 1);
        var offset = (7 + (int)januaryFirst.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek) % 7;
        var weekStart = januaryFirst.AddDays(-offset);
        var minimalDays = culture.DateTimeFormat.CalendarWeekRule switch
        {
            CalendarWeekRule.FirstFullWeek => 7,
            CalendarWeekRule.FirstFourDayWeek => 4,
            _ => 1
        };

        return 7 - offset >= minimalDays ? weekStart : weekStart.AddDays(7);
    }
}
