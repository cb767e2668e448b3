using System.Diagnostics;
using System.Net.Http;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The typed HttpClient that downloads the workstation installer.
/// </summary>
public sealed class InstallerUpdateService : IInstallerUpdateService
{
    private const int BufferSize = 81920;

    private readonly HttpClient _httpClient;

    public InstallerUpdateService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Progress is reported as the share of Content-Length received; without a length only the
    /// final 100 is reported.
    /// </summary>
    public async Task DownloadAsync(Uri downloadUri, string destinationPath, IProgress<double> progress, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);

        var buffer = new byte[BufferSize];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            if (total is > 0)
            {
                progress.Report(received * 100d / total.Value);
            }
        }

        if (total is not > 0)
        {
            progress.Report(100);
        }
    }

    /// <summary>
    /// The installer gets the installation folder as /DIR, so it updates this installation in place.
    /// </summary>
    public void Start(string installerPath, string appDirectory)
    {
        var directory = Path.TrimEndingDirectorySeparator(appDirectory);
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = $"/DIR=\"{directory}\"",
            UseShellExecute = true
        });
    }
}
