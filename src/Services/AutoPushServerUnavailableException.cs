using System.IO;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Stage and StatusCode describe the failure; StatusCode may be null.
/// </summary>
public sealed class AutoPushServerUnavailableException : IOException
{
    public string Stage { get; }

    public int? StatusCode { get; }
}
