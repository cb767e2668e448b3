using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The typed HttpClient that fetches a promotional message's HTML from its source address.
/// </summary>
public sealed class MessageContentClient : IMessageContentClient
{
    private readonly HttpClient _httpClient;

    public MessageContentClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// True only for an absolute http or https address.
    /// </summary>
    public static bool TryGetHttpUri([NotNullWhen(true)] string? value, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return true;
        }

        uri = null;
        return false;
    }

    /// <summary>Throws HttpRequestException when the server does not answer with success.</summary>
    public async Task<string> GetHtmlAsync(Uri sourceUri, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(sourceUri, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }
}
