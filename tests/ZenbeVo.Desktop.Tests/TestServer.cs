using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

/// <summary>
/// Answers the real ZenbeVoApiService's requests: each route goes to the test's answer, which gets
/// the request body, and every request is recorded as (route, body).
/// </summary>
internal sealed class TestServer(Func<string, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public ConcurrentQueue<(string Route, string Body)> Requests { get; } = new();

    public ZenbeVoApiService Api() =>
        new(new HttpClient(this), Options.Create(new ZenbeVoApiOptions { ServerUrl = "http://zv.test" }));

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Assert.StartsWith("?clientId=C1&workstation=WS&machineId=M", request.RequestUri!.Query);
        var route = request.RequestUri.AbsolutePath["/api/".Length..];
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        Requests.Enqueue((route, body));
        return answer(route, body);
    }
}
