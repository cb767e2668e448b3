/*
 * Opens a URI through the shell, so the system's default handler for its scheme opens it; the
 * Process handle is disposed at once.
 */
using System.Diagnostics;

namespace ZenbeVo.Desktop.Services;

public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public void Open(Uri uri)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
    }
}
