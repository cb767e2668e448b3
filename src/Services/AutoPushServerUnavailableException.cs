/*
 * IOException for a failed required server stage, keeping the stage and HTTP status; a null status
 * appears as "unavailable" in the message.
 */
using System.IO;

namespace ZenbeVo.Desktop.Services;

public sealed class AutoPushServerUnavailableException : IOException
{
    public AutoPushServerUnavailableException(string stage, int? statusCode)
        : base($"Required {stage} failed; server unavailable (HTTP status {statusCode?.ToString() ?? "unavailable"}).")
    {
        Stage = stage;
        StatusCode = statusCode;
    }

    public string Stage { get; }

    public int? StatusCode { get; }
}
