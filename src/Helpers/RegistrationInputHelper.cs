using System.Windows;

namespace ZenbeVo.Desktop.Helpers;

public static class RegistrationInputHelper
{
    /// <summary>
    /// Returns the clipboard's text when it is a UUID (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx), else
    /// an empty string. It never throws, since another program may hold the clipboard.
    /// </summary>
    public static string GetUuidFromClipboard()
    {
        try
        {
            var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : string.Empty;
            return Guid.TryParseExact(text, "D", out _) ? text : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
