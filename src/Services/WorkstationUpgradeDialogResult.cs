/*
 * Three ways a workstation upgrade dialog can end: later, exit or install started.
 */
using System.Windows;

namespace ZenbeVo.Desktop.Services;

public enum WorkstationUpgradeDialogResult
{
    Later,
    Exit,
    InstallStarted
}
