/*
 * Code-behind for the inventory-match window. It binds the view model as data context and saves
 * and restores the window bounds through the preferences service. A double-click on a row opens
 * the selected match's invoice through the view model. A photo button opens the portal's
 * parts-photo page for that row's inventory ID through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Options;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class InventoryMatchWindow : Window
{
    private readonly string _portalUrl;

    public InventoryMatchWindow(InventoryMatchViewModel viewModel,
        IPreferencesService preferencesService,
        IOptions<ZenbeVoApiOptions> options)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        _portalUrl = options.Value.PortalUrl?.TrimEnd('/') ?? "https://portal.example";
        WindowBoundsManager.Bind(this, preferencesService);
    }

    /// <summary>
    /// The matches window view model.
    /// </summary>
    public InventoryMatchViewModel ViewModel { get; }

    /// <summary>
    /// Opens the invoice for the double-clicked match row.
    /// </summary>
    private async void MatchesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel.SelectedMatch is { } row)
        {
            await ViewModel.OpenInvoiceAsync(row, this);
        }
    }

    /// <summary>
    /// Opens the matched part's photos page in the web portal.
    /// </summary>
    private void PhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // The click does anything only when the button's Tag is a match row with a non-null
        // InventoryId.
        if (sender is Button { Tag: InventoryMatchRow { InventoryId: { } inventoryId } })
        {
            var url = $"{_portalUrl}/parts-photo?inventoryId={inventoryId}";
            try
            {
                // UseShellExecute hands the URL to the shell's registered handler. A failed launch
                // is shown in an error box, not thrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Loc.Get("tt_photo", "Photo"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
