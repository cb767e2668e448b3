using System.Reflection;
using System.Windows;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Views;

/// <summary>
/// Splash screen window shown during application startup
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        // Set version from assembly
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.6";
        VersionTextBlock.Text = Loc.Format("lb_version", "Version {0}", version);
    }

    /// <summary>
    /// Update the status message shown on the splash screen
    /// </summary>
    public void SetStatus(string status)
    {
        // Invoke makes this callable from startup code on other threads. It blocks until the UI
        // thread has applied the text.
        Dispatcher.Invoke(() => StatusTextBlock.Text = status);
    }
}
