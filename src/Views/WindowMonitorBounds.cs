/*
 * Finds the Win32 monitor under a WPF window and returns that monitor's work area in WPF units, or
 * checks whether a rectangle in WPF units overlaps any monitor. Get looks the monitor up by the
 * window handle when one exists. Before then it converts the window's position and size to device
 * pixels with the window's DPI scale and looks the monitor up by that rectangle. Both lookups
 * share ToDevice and the user32 imports. If no monitor or monitor info comes back, Get falls back
 * to the system work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ZenbeVo.Desktop.Views;

/// <summary>
/// Finds the monitor that a window is on, by its handle, or by its position when it has no handle
/// yet.
/// </summary>
public static class WindowMonitorBounds
{
    /// <summary>
    /// With the null flag, MonitorFromRect returns zero when the rectangle touches no monitor,
    /// which is what IsOnScreen tests. With the nearest flag, a monitor is always picked.
    /// </summary>
    private const uint MonitorDefaultToNull = 0;
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>The work area, in WPF units, of the monitor that the window is on.</summary>
    public static Rect Get(Window window)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        var handle = new WindowInteropHelper(window).Handle;
        IntPtr monitor;
        if (handle != IntPtr.Zero)
        {
            monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
        }
        else
        {
            // A window that has not been shown yet has no handle, so its requested Left, Top,
            // Width and Height stand in for it.
            var rect = ToDevice(window.Left, window.Top, window.Width, window.Height, dpi);
            monitor = MonitorFromRect(ref rect, MonitorDefaultToNearest);
        }

        // Size has to hold the struct's byte size before the call, because GetMonitorInfo reads it
        // to know which struct it was given.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return SystemParameters.WorkArea;
        }

        // Device pixels are divided by the scale to get WPF units. For example, a 2880-pixel-wide
        // work area at scale 1.5 gives a width of 1920.
        return new Rect(
            info.Work.Left / dpi.DpiScaleX,
            info.Work.Top / dpi.DpiScaleY,
            (info.Work.Right - info.Work.Left) / dpi.DpiScaleX,
            (info.Work.Bottom - info.Work.Top) / dpi.DpiScaleY);
    }

    /// <summary>Whether the bounds, in the window's WPF units, overlap any monitor.</summary>
    internal static bool IsOnScreen(Window window, Rect bounds)
    {
        var rect = ToDevice(bounds.Left, bounds.Top, bounds.Width, bounds.Height, VisualTreeHelper.GetDpi(window));
        return MonitorFromRect(ref rect, MonitorDefaultToNull) != IntPtr.Zero;
    }

    /// <summary>An unset (NaN) coordinate or size counts as 0.</summary>
    private static NativeRect ToDevice(double left, double top, double width, double height, DpiScale dpi)
    {
        // Unset values on a window not yet laid out are NaN, which would otherwise make every
        // coordinate NaN.
        static double OrZero(double value) => double.IsNaN(value) ? 0 : value;

        // Right and Bottom are computed from the unrounded x and y, so rounding error does not add
        // up. For example, left 100, width 200 at scale 1.5 gives Left 150 and Right 450.
        var x = OrZero(left) * dpi.DpiScaleX;
        var y = OrZero(top) * dpi.DpiScaleY;
        return new NativeRect
        {
            Left = (int)Math.Round(x),
            Top = (int)Math.Round(y),
            Right = (int)Math.Round(x + OrZero(width) * dpi.DpiScaleX),
            Bottom = (int)Math.Round(y + OrZero(height) * dpi.DpiScaleY),
        };
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref NativeRect rect, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The field order and types must match the native MONITORINFO layout, because the struct is
    /// passed by reference to GetMonitorInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }
}
