/*
 * Four tray activity states; the enum itself carries no behavior.
 */
using System.Windows;

namespace ZenbeVo.Desktop.Services;

public enum TrayActivityState
{
    Idle,
    History,
    Processing,
    Blocked
}
