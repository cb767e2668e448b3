namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Downloads the workstation installer and starts it.
/// </summary>
public interface IInstallerUpdateService
{
    /// <summary>Streams the installer to the file, reporting progress in percent (0 to 100).</summary>
    Task DownloadAsync(Uri downloadUri, string destinationPath, IProgress<double> progress, CancellationToken cancellationToken);

    /// <summary>Starts the installer for the installation in <paramref name="appDirectory"/>; throws when it can't.</summary>
    void Start(string installerPath, string appDirectory);
}
