/*
 * Two boolean flags that default to false when they are missing from JSON.
 */
namespace ZenbeVo.Desktop.Models;

public sealed class TrespassPendingStatus
{
    public bool PendingRegister { get; set; }
    public bool ExemptionForShop { get; set; }
}
