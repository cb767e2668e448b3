/*
 * Endpoint settings with defaults: a localhost server address, a portal address and an Ad1 remove
 * list taken from GlobalState. MitchellEmsServerUrl stays null unless configured.
 */
namespace ZenbeVo.Desktop.Models;

public class ZenbeVoApiOptions
{
    public string ServerUrl { get; set; } = "http://localhost:8080";
    public string PortalUrl { get; set; } = "https://portal.vendor.example";
    public string Ad1RemoveList { get; set; } = GlobalState.DefaultAd1RemoveList;
    public string? MitchellEmsServerUrl { get; set; }
}
