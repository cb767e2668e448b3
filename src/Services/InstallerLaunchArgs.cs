namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Where the workstation installer is downloaded before it is started.
/// </summary>
public static class InstallerLaunchArgs
{
    public static string DestinationPath() =>
        Path.Combine(Path.GetTempPath(), "ZenbeVo", "ZenbeVoDesktopSetup.exe");
}
