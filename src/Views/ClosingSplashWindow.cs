/*
 * A splash window shown while the application closes. It refuses every close attempt until
 * Complete is called, and binds its window bounds to preferences.
 */
using System.ComponentModel;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

public sealed class ClosingSplashWindow : SplashWindow
{
    private bool _complete;

    public ClosingSplashWindow(IPreferencesService preferences)
    {
        Title = Loc.Get("ms_application_closing", "Application is closing...");
        SetStatus(Title);
        WindowBoundsManager.Bind(this, preferences);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The base handlers run first; the close is then cancelled unless Complete has set the
        // flag before calling Close.
        if (!_complete)
        {
            e.Cancel = true;
        }
    }

    public void Complete()
    {
        _complete = true;
        Close();
    }
}
