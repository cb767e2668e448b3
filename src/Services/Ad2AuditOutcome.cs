namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The outcome of an AD2 audit upload.
/// </summary>
public enum Ad2AuditOutcome
{
    Success,
    Forbidden,
    /// <summary>Any other failure: the shop is not authorized, and the network message is shown.</summary>
    Failed,
}
