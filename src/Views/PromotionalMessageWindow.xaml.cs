/*
 * Shows a promotional message in a WPF window that hosts WebView2, in one of two layouts. When
 * TryGetHttpUri accepts NormalWindowSourceUrl, the window is half the monitor's size and centered;
 * otherwise it is a sidebar placed directly to the right of the owner, with the two centered as a
 * pair. The constructor sizes and places the window, and on Loaded it checks the placement again
 * before loading the supplied HTML, or an error page, through a browser environment shared by all
 * popups. Navigations after the first one, and new-window requests, go to the system browser, but
 * only for http and https links. Caller callbacks report the action button, suppression and
 * closing.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Views;

public partial class PromotionalMessageWindow : Window
{
    /// <summary>
    /// One WebView2 environment is created lazily and shared by every popup, so later windows reuse
    /// the same browser process and user data folder instead of creating a new one each time. A
    /// creation that fails is dropped, so the next popup tries again.
    /// </summary>
    private static readonly Func<Task<CoreWebView2Environment>> CreateBrowserEnvironment =
        () => CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenbeVo", "Desktop", "WebView2"));

    /// <summary>
    /// Not readonly because the catch in Window_Loaded replaces it with a new Lazy after a failed
    /// or faulted creation.
    /// </summary>
    private static Lazy<Task<CoreWebView2Environment>> BrowserEnvironment = new(CreateBrowserEnvironment);

    /// <summary>
    /// Sidebar width used when the settings give no Width; 200 is the floor when the sidebar has to
    /// shrink to fit beside the owner.
    /// </summary>
    private const double DefaultWidth = 400;
    private const double MinimumMessageWidth = 200;

    private readonly Window _owner;
    private readonly MessageSettings _settings;
    private readonly string _displayUrl;
    private readonly string _targetUrl;
    private readonly string? _html;
    private readonly Func<Task> _onAction;
    private readonly Action _onSuppress;
    private readonly Action _onClosed;
    /// <summary>
    /// True only from the NavigateToString call until its first NavigationStarting event, so that
    /// one navigation stays inside the popup.
    /// </summary>
    private bool _initialNavigationPending;

    public PromotionalMessageWindow(
        Window owner,
        MessageSettings settings,
        string displayUrl,
        string targetUrl,
        string? html,
        Func<Task> onAction,
        Action onSuppress,
        Action onClosed)
    {
        InitializeComponent();

        _owner = owner;
        _settings = settings;
        _displayUrl = displayUrl;
        _targetUrl = targetUrl;
        _html = html;
        _onAction = onAction;
        _onSuppress = onSuppress;
        _onClosed = onClosed;
        Owner = owner;
        Title = settings.Name ?? Loc.Get("tt_pk_message", "ZenbeVo Message");
        // The button is hidden when the settings carry no TargetUrl, while the click handler opens
        // the targetUrl argument.
        ActionButton.Visibility = settings.TargetUrl is null ? Visibility.Collapsed : Visibility.Visible;
        ActionButton.Content = string.IsNullOrWhiteSpace(settings.ActionName)
            ? Loc.Get("bt_msg_goto", "More Info")
            : settings.ActionName;
        // Runs before the window is shown, so ActualWidth and ActualHeight are still 0 and the
        // size comes from the settings, the defaults or the owner's height.
        ConfigurePosition();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Console.WriteLine(
            $"[PK-POSITION] Popup loaded/restored mode={GetWindowMode()} " +
            $"popup=({Left:F2},{Top:F2},{ActualWidth:F2},{ActualHeight:F2}) " +
            $"ownerBeforeAlign=({_owner.Left:F2},{_owner.Top:F2},{_owner.ActualWidth:F2},{_owner.ActualHeight:F2})");
        // The placement is checked again here, once the window has its real size and before the
        // browser starts loading.
        AlignOwnerWithRestoredPopup();
        Console.WriteLine(
            $"[PK-POSITION] Popup final popup=({Left:F2},{Top:F2},{ActualWidth:F2},{ActualHeight:F2}) " +
            $"owner=({_owner.Left:F2},{_owner.Top:F2},{_owner.ActualWidth:F2},{_owner.ActualHeight:F2})");

        // With no HTML, an error page is shown instead; the display URL is HTML-encoded so it
        // appears as text rather than markup.
        var content = _html ??
            $"<html><body style='font-family:Arial;padding:20px'><h2 style='color:#D32F2F'>Loading Error</h2>" +
            $"<p>Failed to load: <code>{WebUtility.HtmlEncode(_displayUrl)}</code></p></body></html>";

        try
        {
            // The first popup starts creating the shared environment and later popups await the
            // same task.
            var environment = await BrowserEnvironment.Value;
            await MessageBrowser.EnsureCoreWebView2Async(environment);
            MessageBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Links that would open a new window are routed to the system browser.
            MessageBrowser.CoreWebView2.NewWindowRequested += MessageBrowser_NewWindowRequested;
            _initialNavigationPending = true;
            MessageBrowser.NavigateToString(content);
        }
        catch (Exception ex)
        {
            BrowserErrorText.Text = Loc.Format(
                "ms_browser_error",
                "Unable to initialize the promotion browser.\n\n{0}",
                ex.Message);
            BrowserErrorPanel.Visibility = Visibility.Visible;
            Console.WriteLine($"[DEBUG] WebView2 initialization failed: {ex}");
            // Only a missing or faulted environment is replaced; if the environment exists and
            // only EnsureCoreWebView2Async failed, the next popup reuses that environment.
            if (!BrowserEnvironment.IsValueCreated || BrowserEnvironment.Value.IsFaulted)
            {
                BrowserEnvironment = new(CreateBrowserEnvironment);
            }
        }
    }

    private void AlignOwnerWithRestoredPopup()
    {
        var monitor = WindowMonitorBounds.Get(_owner);
        // Before layout, ActualWidth and ActualHeight are 0, so the requested Width and Height are
        // used instead.
        var popupWidth = ActualWidth > 0 ? ActualWidth : Width;
        var popupHeight = ActualHeight > 0 ? ActualHeight : Height;
        var hasNormalWindow = MessageContentClient.TryGetHttpUri(
            _settings.NormalWindowSourceUrl,
            out _);

        if (hasNormalWindow)
        {
            // In normal mode the popup alone must lie fully inside the owner's monitor; if it does
            // not, it is centered again at its current size.
            var fits =
                Left >= monitor.Left &&
                Top >= monitor.Top &&
                Left + popupWidth <= monitor.Left + monitor.Width &&
                Top + popupHeight <= monitor.Top + monitor.Height;
            Console.WriteLine($"[PK-POSITION] Restored normal popup validation fits={fits}");
            if (!fits)
            {
                ConfigurePosition(preserveCurrentSize: true);
            }

            return;
        }

        // In sidebar mode the pair is the owner to the left of the popup, top-aligned and as tall
        // as the taller window; for example, a popup at Left 1160 with an 800-wide owner gives
        // ownerStart 360, which must not be left of the monitor.
        var ownerStart = Left - _owner.ActualWidth;
        var totalRight = Left + popupWidth;
        var totalBottom = Top + Math.Max(_owner.ActualHeight, popupHeight);
        var pairFits =
            ownerStart >= monitor.Left &&
            Top >= monitor.Top &&
            totalRight <= monitor.Left + monitor.Width &&
            totalBottom <= monitor.Top + monitor.Height;
        Console.WriteLine(
            $"[PK-POSITION] Restored pair validation fits={pairFits} " +
            $"pair=({ownerStart:F2},{Top:F2},{totalRight:F2},{totalBottom:F2}) " +
            $"monitor=({monitor.Left:F2},{monitor.Top:F2},{monitor.Left + monitor.Width:F2},{monitor.Top + monitor.Height:F2})");
        if (!pairFits)
        {
            ConfigurePosition(preserveCurrentSize: true);
            return;
        }

        // When the pair fits, the owner moves flush against the popup's left edge at the same top.
        _owner.Left = Left - _owner.ActualWidth;
        _owner.Top = Top;
    }

    private void ConfigurePosition(bool preserveCurrentSize = false)
    {
        var monitor = WindowMonitorBounds.Get(_owner);
        var normalMode =
            MessageContentClient.TryGetHttpUri(
                _settings.NormalWindowSourceUrl,
                out _);

        Console.WriteLine(
            $"[PK-POSITION] Calculate mode={(normalMode ? "normal" : "sidebar")} " +
            $"monitorDip=({monitor.Left:F2},{monitor.Top:F2},{monitor.Width:F2},{monitor.Height:F2}) " +
            $"ownerInitial=({_owner.Left:F2},{_owner.Top:F2},{_owner.ActualWidth:F2},{_owner.ActualHeight:F2}) " +
            $"configuredSize=({_settings.Width?.ToString() ?? "default"},{_settings.Height?.ToString() ?? "owner"})");

        if (normalMode)
        {
            // Normal mode uses half the monitor in each dimension unless the current size is kept,
            // then centers the window; a 1920x1080 monitor at (0,0) gives 960x540 at (480,270).
            Width = preserveCurrentSize && ActualWidth > 0
                ? ActualWidth
                : monitor.Width / 2;
            Height = preserveCurrentSize && ActualHeight > 0
                ? ActualHeight
                : monitor.Height / 2;
            Left = monitor.Left + (monitor.Width - Width) / 2;
            Top = monitor.Top + (monitor.Height - Height) / 2;
            Console.WriteLine(
                $"[PK-POSITION] Calculated normal popup=({Left:F2},{Top:F2},{Width:F2},{Height:F2})");
            return;
        }

        var ownerWidth = _owner.ActualWidth;
        var messageWidth = preserveCurrentSize && ActualWidth > 0
            ? ActualWidth
            : _settings.Width ?? DefaultWidth;

        // If owner plus sidebar is wider than the monitor, the sidebar shrinks to leave a 50
        // margin but stays at least 200 wide; a 1280 monitor with a 1000-wide owner gives max(200,
        // 230) = 230.
        if (ownerWidth + messageWidth > monitor.Width)
        {
            messageWidth = Math.Max(MinimumMessageWidth, monitor.Width - ownerWidth - 50);
        }

        var totalWidth = ownerWidth + messageWidth;
        // The pair is centered horizontally and the owner vertically; a 1920 monitor with an 800
        // owner and a 400 sidebar gives start 360 and a popup Left of 1160.
        var start = monitor.Left + ((monitor.Width - totalWidth) / 2);
        var top = monitor.Top + ((monitor.Height - _owner.ActualHeight) / 2);
        _owner.Left = start;
        _owner.Top = top;
        Width = messageWidth;
        // Without a configured or kept height, the sidebar takes the owner's height.
        Height = preserveCurrentSize && ActualHeight > 0
            ? ActualHeight
            : _settings.Height ?? _owner.ActualHeight;
        Left = start + ownerWidth;
        Top = top;
        Console.WriteLine(
            $"[PK-POSITION] Calculated sidebar totalWidth={totalWidth:F2} start=({start:F2},{top:F2}) " +
            $"owner=({_owner.Left:F2},{_owner.Top:F2},{ownerWidth:F2},{_owner.ActualHeight:F2}) " +
            $"popup=({Left:F2},{Top:F2},{Width:F2},{Height:F2})");
    }

    /// <summary>
    /// Uses the same mode test as ConfigurePosition, but only to label log output.
    /// </summary>
    private string GetWindowMode() =>
        MessageContentClient.TryGetHttpUri(
            _settings.NormalWindowSourceUrl,
            out _)
            ? "normal"
            : "sidebar";

    private void MessageBrowser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The first navigation is the NavigateToString content and must not be cancelled.
        if (_initialNavigationPending)
        {
            _initialNavigationPending = false;
            return;
        }

        // Unparsable or relative URIs and about:blank are left to the browser; every other
        // navigation is cancelled and passed to OpenExternal, so clicked links open outside the
        // popup.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            uri.AbsoluteUri == "about:blank")
        {
            return;
        }

        e.Cancel = true;
        OpenExternal(uri);
    }

    private void MessageBrowser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marked handled even when the URI cannot be parsed, so WebView2 does not open a window of
        // its own.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            OpenExternal(uri);
        }
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the action throws, the error is logged and the target URL is not opened.
            await _onAction();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Promotion action failed: {ex}");
            return;
        }
        if (Uri.TryCreate(_targetUrl, UriKind.Absolute, out var uri))
        {
            OpenExternal(uri);
        }
    }

    private void DoNotShowButton_Click(object sender, RoutedEventArgs e)
    {
        // Close raises Window_Closed, so _onSuppress runs first and _onClosed after it.
        _onSuppress();
        Close();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // CoreWebView2 is null when initialization failed, so there is then no handler to remove.
        if (MessageBrowser.CoreWebView2 is not null)
        {
            MessageBrowser.CoreWebView2.NewWindowRequested -= MessageBrowser_NewWindowRequested;
        }

        // The browser is disposed before the caller is told that the window closed.
        MessageBrowser.Dispose();
        _onClosed();
    }

    private static void OpenExternal(Uri uri)
    {
        // Only http and https URIs go to the shell; any other scheme is ignored without a message.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        try
        {
            // UseShellExecute lets the OS open the URL in the default browser; a failure is shown
            // in a message box instead of propagating.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Loc.Format("ms_open_browser_error", "Error opening browser: {0}", ex.Message),
                Loc.Get("tt_error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
