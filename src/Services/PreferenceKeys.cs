namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Preference names built from an EMS source's name, such as "CCC_EXPORT_PATH", in the style of
/// fixed names like "PDF_EMS_EXPORT_PATH".
/// </summary>
public static class PreferenceKeys
{
    public static string ExportPath(string? sourceName) => SourcePrefix(sourceName) + "_EXPORT_PATH";

    public static string TraderPath(string? sourceName) => SourcePrefix(sourceName) + "_TRADER_PATH";

    private static string SourcePrefix(string? sourceName) =>
        (sourceName ?? string.Empty).Trim().Replace(' ', '_').ToUpperInvariant();
}
