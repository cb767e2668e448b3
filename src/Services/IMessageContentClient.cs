namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Fetches the HTML of a promotional message.
/// </summary>
public interface IMessageContentClient
{
    Task<string> GetHtmlAsync(Uri sourceUri, CancellationToken cancellationToken);
}
