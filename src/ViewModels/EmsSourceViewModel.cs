/*
 * Holds one named source's export and trader folder paths plus validity flags, and offers one
 * command per path that picks a folder through a dialog. A picked folder replaces the path only on
 * confirmation; if the dialog throws, the failure is logged with the current path and source name,
 * then rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Services;
using System;
using System.IO;

namespace ZenbeVo.Desktop.ViewModels;

public partial class EmsSourceViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _exportPath = string.Empty;

    [ObservableProperty]
    private string _traderPath = string.Empty;

    /// <summary>
    /// Both validity flags start true and nothing in this class assigns them.
    /// </summary>
    [ObservableProperty]
    private bool _isExportPathValid = true;

    [ObservableProperty]
    private bool _isTraderPathValid = true;

    [RelayCommand]
    private void BrowseExportPath()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Format("ms_select_export_path", "Select Export Path for {0}", Name)
        };

        try
        {
            // ShowDialog returns a nullable bool, so a cancel (false) or a null result leaves
            // ExportPath unchanged.
            if (dialog.ShowDialog() == true)
            {
                ExportPath = dialog.FolderName;
            }
        }
        catch (Exception ex)
        {
            EmsPathAccess.LogFailure("browse estimate path", ExportPath, $"Source='{Name}'.", ex);
            // A bare throw rethrows the same exception with its stack trace after the log entry.
            throw;
        }
    }

    [RelayCommand]
    private void BrowseTraderPath()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Format("ms_select_trader_path", "Select Trader Path for {0}", Name)
        };

        try
        {
            if (dialog.ShowDialog() == true)
            {
                TraderPath = dialog.FolderName;
            }
        }
        catch (Exception ex)
        {
            EmsPathAccess.LogFailure("browse trader path", TraderPath, $"Source='{Name}'.", ex);
            throw;
        }
    }
}
