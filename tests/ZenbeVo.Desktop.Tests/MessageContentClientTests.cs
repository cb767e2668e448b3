/*
 * Checks MessageContentClient, which fetches a message page with a GET and returns its body as
 * text. Each test builds an HttpClient over a stub handler, so no network is touched. A reply that
 * is not a success must surface as HttpRequestException rather than returning the error page's
 * HTML. TryGetHttpUri filters addresses before any fetch.
 */
using System.Net;
using System.Net.Http;
using Xunit;
using ZenbeVo.Desktop.Services;

namespace ZenbeVo.Desktop.Tests;

public sealed class MessageContentClientTests
{
    /// <summary>
    /// This address is only compared with request.RequestUri; the host is never resolved, because
    /// Handler answers every request.
    /// </summary>
    private static readonly Uri SourceUri = new("https://messages.example.test/promo.html");

    [Fact]
    public async Task GetHtmlAsync_ReturnsTheSourcePage()
    {
        const string html = "<html><head><meta name=\"pk-timestamp\" content=\"2024-05-01 09:00:00 +0000\"></head></html>";
        // The handler asserts the method and the exact address, so a request built from a
        // different URI fails inside SendAsync.
        var client = new MessageContentClient(new HttpClient(new Handler(request =>
        {
            Assert.Equal(HttpMethod.Get, request.Method);
            Assert.Equal(SourceUri, request.RequestUri);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(html) };
        })));

        Assert.Equal(html, await client.GetHtmlAsync(SourceUri, CancellationToken.None));
    }

    [Fact]
    public async Task GetHtmlAsync_Throws_WhenServerAnswersWithError()
    {
        // The 500 reply carries HTML on purpose, so the test fails if the body is returned instead
        // of an exception being thrown.
        var client = new MessageContentClient(new HttpClient(new Handler(_ =>
            new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("<html>error</html>") })));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetHtmlAsync(SourceUri, CancellationToken.None));
    }

    [Theory]
    [InlineData("https://messages.example.test/a.html", true)]
    [InlineData("http://messages.example.test/a.html", true)]
    [InlineData("ftp://messages.example.test/a.html", false)]
    [InlineData("file:///C:/promo.html", false)]
    [InlineData("/promo.html", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void TryGetHttpUri_AcceptsOnlyAbsoluteHttpAddresses(string? value, bool expected)
    {
        Assert.Equal(expected, MessageContentClient.TryGetHttpUri(value, out var uri));
        Assert.Equal(expected, uri is not null);
    }

    /// <summary>
    /// Wraps the synchronous lambda in a completed task; the cancellation token is ignored.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }
}
