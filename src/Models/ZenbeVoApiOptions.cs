namespace ZenbeVo.Desktop.Models;

public class ZenbeVoApiOptions
{
    public string ServerUrl { get; set; } = "http://localhost:8080";
    public string PortalUrl { get; set; } = "https://portal.vendor.example";
    /// <summary>
    /// Comma-separated list of field names.
    /// </summary>
    public string Ad1RemoveList { get; set; } = "INS_CO_ID,INS_CO_NM,CLM_OFC_ID,CLM_OFC_NM";
    /// <summary>
    /// Null when no separate server URL is configured.
    /// </summary>
    public string? MitchellEmsServerUrl { get; set; }
}
