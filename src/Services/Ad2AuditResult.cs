#nullable enable
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services
{
    /// <summary>
    /// Describes the outcome of an AD2 upload attempt and optionally carries error details.
    /// </summary>
    public sealed record Ad2AuditResult(Ad2AuditOutcome Outcome, string Message = "", int? HttpStatusCode = null);
}
