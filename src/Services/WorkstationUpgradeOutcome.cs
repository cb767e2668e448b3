/*
 * Three results an upgrade check reports: continue, hard stop or installing.
 */
namespace ZenbeVo.Desktop.Services;

public enum WorkstationUpgradeOutcome
{
    Continue,
    HardStop,
    Installing
}
