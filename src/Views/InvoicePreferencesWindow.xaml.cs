/*
 * Hosts the invoice preferences view model and saves and restores the window bounds. It gives the
 * view model a close action that reports success. SelectTab lets a caller open the window on a
 * chosen tab.
 */
using System.Windows;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class InvoicePreferencesWindow : Window
{
    private readonly IPreferencesService _prefsService;

    public InvoicePreferencesWindow(InvoicePreferencesViewModel viewModel, IPreferencesService prefsService)
    {
        InitializeComponent();
        _prefsService = prefsService;
        DataContext = viewModel;
        // The view model calls this when it finishes, so the caller of ShowDialog sees true.
        viewModel.CloseAction = () =>
        {
            DialogResult = true;
            Close();
        };
        WindowBoundsManager.Bind(this, _prefsService);
    }

    /// <summary>
    /// Selects a preferences tab by index.
    /// Out-of-range indices are ignored.
    /// </summary>
    public void SelectTab(int index)
    {
        // The index is checked against the tab count. With three tabs, index 3 or -1 leaves the
        // current selection unchanged.
        if (index < 0 || index >= PreferencesTabs.Items.Count)
        {
            return;
        }

        PreferencesTabs.SelectedIndex = index;
    }
}
