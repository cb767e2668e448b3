using System.Globalization;
using System.Windows;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

/// <summary>
/// Keeps a window's position and size in preferences, under a key named after the window's type,
/// as "left,top,width,height" in WPF units.
/// </summary>
public static class WindowBoundsManager
{
    private const string KeyPrefix = "WINDOW_BOUNDS_";

    public static void Bind(Window window, IPreferencesService preferences)
    {
        var key = KeyPrefix + window.GetType().Name;
        // SourceInitialized comes after WPF has placed the window by its startup location and
        // before it is shown, so the saved bounds win and the window does not jump.
        window.SourceInitialized += (_, _) => Restore(window, preferences.GetString(key, null));
        window.Closing += (_, _) => Save(window, preferences, key);
    }

    /// <summary>
    /// A saved position that lies on no monitor is not used. A window that sizes to its content
    /// or can't be resized keeps its own size.
    /// </summary>
    private static void Restore(Window window, string? saved)
    {
        var parts = saved?.Split(',');
        if (parts is not { Length: 4 })
        {
            return;
        }

        var values = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || !double.IsFinite(values[i]))
            {
                return;
            }
        }

        if (values[2] <= 0 || values[3] <= 0)
        {
            return;
        }

        var bounds = new Rect(values[0], values[1], values[2], values[3]);
        if (!WindowMonitorBounds.IsOnScreen(window, bounds))
        {
            return;
        }

        window.Left = bounds.Left;
        window.Top = bounds.Top;
        if (window.SizeToContent == SizeToContent.Manual
            && window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
        {
            window.Width = bounds.Width;
            window.Height = bounds.Height;
        }
    }

    private static void Save(Window window, IPreferencesService preferences, string key)
    {
        // A maximized or minimized window keeps its normal bounds in RestoreBounds.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (bounds.IsEmpty)
        {
            return;
        }

        preferences.SetString(key, string.Join(',',
            new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }
                .Select(value => value.ToString("R", CultureInfo.InvariantCulture))));
    }
}
