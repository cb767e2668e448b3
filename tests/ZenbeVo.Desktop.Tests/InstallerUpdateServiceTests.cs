/*
 * Tests InstallerUpdateService.DownloadAsync through an HttpClient whose Handler answers in memory
 * and checks each request. With a 163,840-byte body, progress is reported at 50 and 100 percent
 * when Content-Length is known, and only as a final 100 when it is not. ListProgress records every
 * report and can run an action inside Report, which the cancellation test uses to cancel after the
 * first report. An error status must throw HttpRequestException and leave no file at the
 * destination.
 */
using System.Net;
using System.Net.Http;
using Xunit;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Tests;

public sealed class InstallerUpdateServiceTests : IDisposable
{
    /// <summary>
    /// The handler answers every request, so this address is never reached on the network.
    /// </summary>
    private static readonly Uri DownloadUri = new("https://downloads.example.test/setup.exe");

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ZenbeVoTests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A test that fails early may never create the folder, hence the existence check.
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Theory]
    [InlineData(true, new[] { 50d, 100d })]
    [InlineData(false, new[] { 100d })]
    public async Task DownloadAsync_WritesInstallerAndReportsPercent(bool sendLength, double[] expected)
    {
        // The bytes follow i modulo 256, so a block written out of place or twice would fail the
        // byte comparison.
        var bytes = Enumerable.Range(0, 163840).Select(i => (byte)i).ToArray();
        var service = new InstallerUpdateService(new HttpClient(new Handler(request =>
        {
            Assert.Equal(HttpMethod.Get, request.Method);
            Assert.Equal(DownloadUri, request.RequestUri);
            var content = new ByteArrayContent(bytes);
            if (!sendLength)
            {
                // Without a Content-Length the service has no total to turn into percentages.
                content.Headers.ContentLength = null;
            }

            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        })));
        // "sub" does not exist beforehand, so the download has to create the missing directory.
        var destination = Path.Combine(_folder, "sub", "setup.exe");
        var progress = new ListProgress();

        await service.DownloadAsync(DownloadUri, destination, progress, CancellationToken.None);

        Assert.Equal(bytes, await File.ReadAllBytesAsync(destination));
        Assert.Equal(expected, progress.Values);
    }

    [Fact]
    public async Task DownloadAsync_ThrowsOperationCanceled_WhenCancelledMidway()
    {
        using var cts = new CancellationTokenSource();
        var service = new InstallerUpdateService(new HttpClient(new Handler(_ =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[163840]) })));
        // The first Report cancels the token, so reading stops before any 100 percent report.
        var progress = new ListProgress(cts.Cancel);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.DownloadAsync(DownloadUri, Path.Combine(_folder, "setup.exe"), progress, cts.Token));
        // A single report of 50 shows the cancellation was observed before the download finished.
        Assert.Equal(new[] { 50d }, progress.Values);
    }

    [Fact]
    public async Task DownloadAsync_Throws_WhenServerAnswersWithError()
    {
        var service = new InstallerUpdateService(new HttpClient(new Handler(_ =>
            new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("<html>not found</html>") })));
        var destination = Path.Combine(_folder, "setup.exe");

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            service.DownloadAsync(DownloadUri, destination, new ListProgress(), CancellationToken.None));
        Assert.False(File.Exists(destination));
    }

    private sealed class ListProgress(Action? onReport = null) : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value)
        {
            Values.Add(value);
            // The action runs after the value is recorded, so the value is kept even when the
            // action cancels.
            onReport?.Invoke();
        }
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// The response is built synchronously and the token is ignored, so any cancellation has to
        /// come from the service itself.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }
}
