using System.Net;
using System.Net.Http;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The primary handler of the typed HttpClients: a plain HttpClientHandler that decompresses replies.
/// </summary>
public static class ZenbeVoHttpClientHandler
{
    public static HttpMessageHandler Create() =>
        new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
}
