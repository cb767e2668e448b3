namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Opens an address in the default browser.
/// </summary>
public interface IBrowserLauncher
{
    void Open(Uri uri);
}
