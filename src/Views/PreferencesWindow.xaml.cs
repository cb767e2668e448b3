/*
 * Hosts the preferences view model and saves and restores the window bounds. It lets the view
 * model end the dialog with a result that says whether the settings were saved.
 */
using System.Windows;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class PreferencesWindow : Window
{
    private readonly IPreferencesService _prefsService;

    public PreferencesWindow(PreferencesViewModel viewModel, IPreferencesService prefsService)
    {
        InitializeComponent();
        _prefsService = prefsService;
        DataContext = viewModel;
        viewModel.CloseAction = (saved) =>
        {
            // Setting DialogResult closes a window shown with ShowDialog, so no Close call
            // follows.
            DialogResult = saved;
        };
        WindowBoundsManager.Bind(this, _prefsService);
    }
}
