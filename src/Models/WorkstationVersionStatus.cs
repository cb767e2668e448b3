/*
 * Versions and the cut-off are kept as unparsed strings. Each flag is a nullable bool, so a field
 * that is missing from the response reads as null, which is distinct from false.
 */
namespace ZenbeVo.Desktop.Models;

/// <summary>Workstation version / hard-update policy.</summary>
public class WorkstationVersionStatus
{
    public string? CurrentVersion { get; set; }
    public string? MinimumVersion { get; set; }
    public string? LatestVersion { get; set; }
    public bool? UpdateRequired { get; set; }
    public bool? HardUpdateRequired { get; set; }
    public bool? PolicyHardUpdateRequired { get; set; }
    public bool? SkipHardUpgrade { get; set; }
    public string? CutOff { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Message { get; set; }
}
