using System.Windows;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

/// <summary>
/// Notice shown when closing the main window in auto-push mode only hides it to the tray.
/// </summary>
public partial class StealthModeSplashWindow : Window
{
    private readonly IPreferencesService _preferences;

    public StealthModeSplashWindow(IPreferencesService preferences)
    {
        _preferences = preferences;
        InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The "don't show again" choice is saved however the notice closes, so MainWindow stops
    /// showing it.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        if (DontShowAgainCheckBox.IsChecked == true)
        {
            _preferences.SetBoolean("SHOW_STEALTH_CLOSE_NOTICE", false);
        }
    }
}
